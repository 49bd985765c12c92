/*
 * Takes raw image bytes and returns a computed Size for them.
 */
namespace Privaro.Channels.Agent.Alerts.Core.Models
{
    public interface IFitToImage
    {
        Size FitToImage(byte[] bytes);
    }
}
