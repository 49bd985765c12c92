/*
 * COM contract for the shell's desktop wallpaper object: reading and setting wallpaper per
 * monitor, listing monitors and their bounds, background color, fit position and slideshow
 * control. Because the interface derives from IUnknown, the runtime binds calls by slot order, so
 * declaration order matters.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Privaro.Channels.Agent.Compat
{
    // Implementation based on https://www.pinvoke.net/default.aspx/Interfaces.IDesktopWallpaper
    [ComImport]
    [Guid("B92B56A9-8B55-4E14-9A89-0199BBB6F93B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IDesktopWallpaper
    {
        /// <summary>
        /// Monitor ids come from GetMonitorDevicePathAt.
        /// </summary>
        void SetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID, [MarshalAs(UnmanagedType.LPWStr)] string wallpaper);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetWallpaper([MarshalAs(UnmanagedType.LPWStr)] string monitorID);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetMonitorDevicePathAt(uint monitorIndex);
        [return: MarshalAs(UnmanagedType.U4)]
        uint GetMonitorDevicePathCount();
        [return: MarshalAs(UnmanagedType.Struct)]
        Rect GetMonitorRECT([MarshalAs(UnmanagedType.LPWStr)] string monitorID);
        void SetBackgroundColor([MarshalAs(UnmanagedType.U4)] uint color);
        [return: MarshalAs(UnmanagedType.U4)]
        uint GetBackgroundColor();
        void SetPosition([MarshalAs(UnmanagedType.I4)] DesktopWallpaperPosition position);
        [return: MarshalAs(UnmanagedType.I4)]
        DesktopWallpaperPosition GetPosition();
        /// <summary>
        /// The slideshow item collection crosses as a raw native pointer, not a managed object.
        /// </summary>
        void SetSlideshow(IntPtr items);
        IntPtr GetSlideshow();
        void SetSlideshowOptions(DesktopSlideshowOptions options, uint slideshowTick);
        /// <summary>
        /// PreserveSig makes this call return its HRESULT instead of throwing on failure, so
        /// callers must check it.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)]
        uint GetSlideshowOptions(out DesktopSlideshowOptions options, out uint slideshowTick);
        /// <summary>
        /// Other methods turn a failing HRESULT into an exception.
        /// </summary>
        void AdvanceSlideshow([MarshalAs(UnmanagedType.LPWStr)] string monitorID, [MarshalAs(UnmanagedType.I4)] DesktopSlideshowDirection direction);
        DesktopSlideshowState GetStatus();
        void Enable([MarshalAs(UnmanagedType.Bool)] bool enable);
    }
}
