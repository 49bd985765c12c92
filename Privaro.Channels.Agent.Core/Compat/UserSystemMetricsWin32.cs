namespace Privaro.Channels.Agent.Core.Compat
{
    /// <summary>
    /// Width and height of the primary display in pixels, read on each call.
    /// </summary>
    public class UserSystemMetricsWin32 : IUserSystemMetricsWin32
    {
        private const int SM_CXSCREEN = 0;
        private const int SM_CYSCREEN = 1;

        public int GetScreenWidth()
        {
            return Win32Api.GetSystemMetrics(SM_CXSCREEN);
        }

        public int GetScreenHeight()
        {
            return Win32Api.GetSystemMetrics(SM_CYSCREEN);
        }
    }
}
