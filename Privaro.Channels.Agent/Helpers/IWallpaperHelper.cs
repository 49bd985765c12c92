/*
 * Shows a message as wallpaper and reads or sets the current wallpaper file.
 */
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Helpers
{
    public interface IWallpaperHelper
    {
        Task DisplayWallpaperAsync(string serverConnectionId, IMessage message);

        string GetCurrentWallpaperPath();

        void SetWallpaper(string filePath);
    }
}
