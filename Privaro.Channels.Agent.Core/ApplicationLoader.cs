using System.Diagnostics;

namespace Privaro.Channels.Agent.Core
{
    /// <summary>
    /// Starts a program in the caller's own session.
    /// </summary>
    public static class ApplicationLoader
    {
        public static void Start(string applicationPath, string arguments)
        {
            using var process = Process.Start(new ProcessStartInfo(applicationPath, arguments) { UseShellExecute = false });
        }
    }
}
