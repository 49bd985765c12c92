/*
 * A single-method contract to open a URI passed as a plain string.
 */
namespace Privaro.Channels.Agent.Alerts.Core.Models
{
    public interface IOpenUri
    {
        void Open(string uri);
    }
}
