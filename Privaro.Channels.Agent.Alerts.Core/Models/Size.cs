/*
 * A mutable pair of double width and height, returned by FitToImage.
 */
namespace Privaro.Channels.Agent.Alerts.Core.Models
{
    public class Size
    {
        public double Width { get; set; }
        public double Height { get; set; }
    }
}
