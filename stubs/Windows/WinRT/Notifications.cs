// Stand-in for the Windows toast APIs: Windows.UI.Notifications.ToastNotification, and
// ToastNotificationManagerCompat (Microsoft.Toolkit.Uwp.Notifications names; the served package has
// no such type off Windows). Show writes the toast's XML to Toasts/<tag>.xml in the stand-in
// folder; a file Toasts/<name>.activate whose text is an activation argument is the user's click:
// it raises OnActivated with that argument, then is removed.
using global::System;
using global::System.IO;
using global::System.Threading;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content;
        }

        public XmlDocument Content { get; }
        public string Tag { get; set; }
        public string Group { get; set; }
    }
}

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public class ToastArguments
    {
    }

    public class ToastNotificationActivatedEventArgsCompat
    {
        public string Argument { get; internal set; }
    }

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public class ToastNotifierCompat
    {
        public void Show(Windows.UI.Notifications.ToastNotification notification)
        {
            var name = string.IsNullOrEmpty(notification.Tag) ? Guid.NewGuid().ToString() : notification.Tag;
            File.WriteAllText(Path.Combine(ToastNotificationManagerCompat.ToastsFolder, name + ".xml"), notification.Content.GetXml());
        }
    }

    public static class ToastNotificationManagerCompat
    {
        private static readonly object sync = new object();
        private static OnActivated onActivated;
        private static Timer watcher;

        internal static string ToastsFolder => WindowsStandIn.StandInFolder.Folder("Toasts");

        public static ToastNotifierCompat CreateToastNotifier() => new ToastNotifierCompat();

        /// <summary>
        /// Raised when the user clicks a toast or one of its buttons; subscribing starts watching
        /// for clicks.
        /// </summary>
        public static event OnActivated OnActivated
        {
            add
            {
                lock (sync)
                {
                    onActivated += value;
                    watcher ??= new Timer(_ => DeliverClicks(), null, TimeSpan.Zero, TimeSpan.FromMilliseconds(250));
                }
            }
            remove
            {
                lock (sync)
                {
                    onActivated -= value;
                }
            }
        }

        private static void DeliverClicks()
        {
            if (!Monitor.TryEnter(sync))
            {
                return;
            }

            try
            {
                foreach (var file in Directory.GetFiles(ToastsFolder, "*.activate"))
                {
                    string argument;
                    try
                    {
                        argument = File.ReadAllText(file).TrimEnd('\r', '\n');
                        File.Delete(file);
                    }
                    catch (IOException)
                    {
                        continue;
                    }

                    onActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat { Argument = argument });
                }
            }
            finally
            {
                Monitor.Exit(sync);
            }
        }
    }
}
