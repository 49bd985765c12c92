/*
 * Placement modes for a wallpaper image on a monitor.
 */
using System;

namespace Privaro.Channels.Agent.Compat;

public enum DesktopWallpaperPosition
{
    Center,
    Tile,
    Stretch,
    Fit,
    Fill,
    Span
}
