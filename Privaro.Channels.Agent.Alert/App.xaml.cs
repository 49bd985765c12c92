/*
 * Reads command-line arguments as flag and value pairs, then opens the main window on the file
 * named after --xml.
 */
using System.Collections.Generic;
using NLog;

namespace Privaro.Channels.Agent.Alert
{
    public partial class App
    {
        private void Application_Startup(object sender, System.Windows.StartupEventArgs e)
        {
            var args = new Dictionary<string, string>();

            // Pairs are read two at a time, so an odd count, a repeated flag or a missing --xml
            // throws before any window opens.
            for (int i = 0; i < e.Args.Length; i += 2)
            {
                args.Add(e.Args[i], e.Args[i + 1]);
            }

            MainWindow wnd = new MainWindow(args["--xml"]);

            wnd.Show();
        }
    }
}
