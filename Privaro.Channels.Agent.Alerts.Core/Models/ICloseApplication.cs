/*
 * A single-method contract whose implementer closes the running application.
 */
namespace Privaro.Channels.Agent.Alerts.Core.Models
{
    public interface ICloseApplication
    {
        void CloseApplication();
    }
}
