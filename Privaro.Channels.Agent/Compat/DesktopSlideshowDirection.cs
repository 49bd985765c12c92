/*
 * Named directions for moving through a desktop slideshow's images.
 */
namespace Privaro.Channels.Agent.Compat;

public enum DesktopSlideshowDirection
{
    Forward,
    Backward
}
