/*
 * Passes screen height and width requests straight to the injected IUserSystemMetricsWin32 and
 * returns its values unchanged.
 */
using Privaro.Channels.Agent.Core.Compat;

namespace Privaro.Channels.Agent.Core.Helpers
{
    public class UserSystemMetrics : IUserSystemMetrics
    {
        private readonly IUserSystemMetricsWin32 systemUserMetrics;

        public UserSystemMetrics(IUserSystemMetricsWin32 systemUserMetrics)
        {
            this.systemUserMetrics = systemUserMetrics;
        }

        public int GetScreenHeight()
        {
            return systemUserMetrics.GetScreenHeight();
        }

        public int GetScreenWidth()
        {
            return systemUserMetrics.GetScreenWidth();
        }
    }
}
