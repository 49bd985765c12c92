/*
 * One slideshow option, ShuffleImages, with the value 0x01.
 */
namespace Privaro.Channels.Agent.Compat;

public enum DesktopSlideshowOptions
{
    ShuffleImages = 0x01,
}
