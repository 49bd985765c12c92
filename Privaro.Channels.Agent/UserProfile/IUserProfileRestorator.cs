/*
 * Backs up and restores the user's wallpaper and lock screen settings; the Has…Backup methods tell
 * whether a saved copy exists to restore from.
 */
using System.Threading.Tasks;

namespace Privaro.Channels.Agent.UserProfile
{
    public interface IUserProfileRestorator
    {
        public bool SaveCurrentWallpaperConfig();

        public Task<bool> SaveCurrentLockscreenConfigAsync();

        public Task RestoreLockscreenConfigAsync();

        public void RestoreWallpaperConfig();

        public  bool HasLockscreenBackup();

        public  bool HasWallpaperBackup();
    }
}
