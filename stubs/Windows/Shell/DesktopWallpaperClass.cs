// Stand-in for the Windows shell's desktop wallpaper object (the DesktopWallpaper COM class), linked
// into the agent: two monitors, whose wallpapers and the common position are kept in desktop.json
// in the stand-in folder. Members that nothing calls throw NotSupportedException.
using System;
using System.Collections.Generic;

namespace Privaro.Channels.Agent.Compat
{
    public class DesktopWallpaperClass : IDesktopWallpaper
    {
        private static readonly string[] Monitors = { @"\\?\DISPLAY#STANDIN#1", @"\\?\DISPLAY#STANDIN#2" };

        private sealed class DesktopState
        {
            public Dictionary<string, string> Wallpapers { get; set; } = new Dictionary<string, string>();
            public DesktopWallpaperPosition Position { get; set; } = DesktopWallpaperPosition.Fill;
        }

        private static T Use<T>(bool write, Func<DesktopState, T> action) => WindowsStandIn.StandInFolder.UseJson("desktop.json", write, action);

        private static void CheckMonitor(string monitorID)
        {
            if (Array.IndexOf(Monitors, monitorID) < 0)
            {
                throw new ArgumentException("Unknown monitor", nameof(monitorID));
            }
        }

        public uint GetMonitorDevicePathCount() => (uint)Monitors.Length;

        public string GetMonitorDevicePathAt(uint monitorIndex) => Monitors[monitorIndex];

        public void SetWallpaper(string monitorID, string wallpaper)
        {
            // A null monitorID throws here, whereas the shell's SetWallpaper applies the image to
            // every monitor.
            CheckMonitor(monitorID);
            Use(true, state => state.Wallpapers[monitorID] = wallpaper);
        }

        public string GetWallpaper(string monitorID)
        {
            CheckMonitor(monitorID);
            return Use(false, state => state.Wallpapers.TryGetValue(monitorID, out var path) ? path : string.Empty);
        }

        public void SetPosition(DesktopWallpaperPosition position) => Use(true, state => state.Position = position);

        public DesktopWallpaperPosition GetPosition() => Use(false, state => state.Position);

        public Rect GetMonitorRECT(string monitorID) => throw new NotSupportedException();
        public void SetBackgroundColor(uint color) => throw new NotSupportedException();
        public uint GetBackgroundColor() => throw new NotSupportedException();
        public void SetSlideshow(IntPtr items) => throw new NotSupportedException();
        public IntPtr GetSlideshow() => throw new NotSupportedException();
        public void SetSlideshowOptions(DesktopSlideshowOptions options, uint slideshowTick) => throw new NotSupportedException();
        public uint GetSlideshowOptions(out DesktopSlideshowOptions options, out uint slideshowTick) => throw new NotSupportedException();
        public void AdvanceSlideshow(string monitorID, DesktopSlideshowDirection direction) => throw new NotSupportedException();
        public DesktopSlideshowState GetStatus() => throw new NotSupportedException();
        public void Enable(bool enable) => throw new NotSupportedException();
    }
}
