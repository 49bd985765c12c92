/*
 * Screen size contract giving the width and height as integers.
 */
namespace Privaro.Channels.Agent.Core.Helpers
{
    public interface IUserSystemMetrics
    {
        int GetScreenWidth();
        int GetScreenHeight();
    }
}
