/*
 * Contract reporting the screen's width and height as integers.
 */
namespace Privaro.Channels.Agent.Core.Compat
{
    public interface IUserSystemMetricsWin32
    {
        int GetScreenWidth();
        int GetScreenHeight();
    }
}
