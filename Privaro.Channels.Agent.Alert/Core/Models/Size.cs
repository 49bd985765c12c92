/*
 * Mutable width and height pair holding a fitted image size.
 */
namespace Privaro.Channels.Agent.Alert.Core.Models
{
    public class Size
    {
        public Size()
        {
        }

        public double Width { get; set; }

        public double Height { get; set; }
    }
}
