/*
 * Slideshow state values, each a distinct bit: 1, 2 and 4.
 */
namespace Privaro.Channels.Agent.Compat;

public enum DesktopSlideshowState
{
    Enabled = 1,
    Slideshow = 2,
    DisabledByRemoteSession = 4,
}
