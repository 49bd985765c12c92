/*
 * Backs up and restores the desktop wallpaper and lock screen image. A save captures the current
 * setting into a JSON UserProfile file under the backup folder. For the lock screen, the image
 * itself is first copied to a backup image path, and that copy's path is what gets stored. A
 * restore reads the JSON back, applies the stored path, and then deletes the backup files whether
 * or not applying worked. The Has methods report whether a backup JSON file exists, so they return
 * false after any restore attempt whose delete succeeded.
 */
namespace Privaro.Channels.Agent.UserProfile
{
    using Compat;
    using Helpers;
    using Microsoft.Extensions.Logging;
    using Newtonsoft.Json;
    using System;
    using System.Text;
    using System.Threading.Tasks;
    using Privaro.Channels.Agent.Core.Helpers;

    public class UserProfileRestorator : IUserProfileRestorator
    {
        private readonly ILogger<UserProfileRestorator> logger;
        private readonly IPathsHelper pathsHelper;
        private readonly IUserProfileWrapper userProfileWrapper;
        private readonly IWallpaperHelper wallpaperHelper;
        private readonly ILockscreenHelper lockscreenHelper;
        private readonly ISharedFileHelper fileHelper;
        private readonly IJsonHelper jsonHelper;

        public UserProfileRestorator(ILogger<UserProfileRestorator> logger, IPathsHelper pathsHelper, IUserProfileWrapper userProfileWrapper,
            IWallpaperHelper wallpaperHelper, ILockscreenHelper lockscreenHelper, ISharedFileHelper fileHelper, IJsonHelper jsonHelper)
        {
            this.logger = logger;
            this.pathsHelper = pathsHelper;
            this.userProfileWrapper = userProfileWrapper;
            this.wallpaperHelper = wallpaperHelper;
            this.lockscreenHelper = lockscreenHelper;
            this.fileHelper = fileHelper;
            this.jsonHelper = jsonHelper;
        }


        /// <summary>
        /// Returns false when the image copy fails or the JSON write fails. A successful save
        /// overwrites any earlier lock screen backup.
        /// </summary>
        public async Task<bool> SaveCurrentLockscreenConfigAsync()
        {
            var lockscreenProfile = await GetCurrentLockscreenConfig();

            if (lockscreenProfile == null)
            {
                logger.LogWarning("Could not save the current lockscreen configuration");

                return false;
            }

            return SaveBackupConfig(lockscreenProfile, pathsHelper.LockscreenBackupFilePath());
        }

        /// <summary>
        /// Returns false when no current wallpaper path is found or the write fails. A successful
        /// save overwrites any earlier wallpaper backup.
        /// </summary>
        public bool SaveCurrentWallpaperConfig()
        {
            var wallpaperProfile = GetCurrentWallpaperConfig();

            if (wallpaperProfile == null)
            {
                logger.LogWarning("Could not save the current wallpaper configuration");

                return false;
            }

            return SaveBackupConfig(wallpaperProfile, pathsHelper.WallpaperBackupFilePath());
        }

        public async Task RestoreLockscreenConfigAsync()
        {
            // A missing or unreadable backup leads to the warning branch. The cleanup below still
            // runs.
            var lockscreenProfile = jsonHelper.ReadJsonFile<UserProfile>(pathsHelper.LockscreenBackupFilePath());
            if (lockscreenProfile == null)
            {
                logger.LogWarning("No Lockscreen profile could be read from backup file");
            }
            else
            {
                if (await RestoreLockscreenImageAsync(lockscreenProfile))
                {
                    logger.LogInformation("Lockscreen restoration ended with success");
                }
                else
                {
                    logger.LogWarning("Could not restore lockscreen configuration.");
                }
            }

            // Runs after success, failure and unreadable backups alike, removing both the JSON
            // file and the copied image.
            DeleteLockScreenBackupFile();
        }

        public void RestoreWallpaperConfig()
        {
            // The stored path points at the wallpaper file that was live at save time, not at a
            // copy.
            var wallpaperProfile = jsonHelper.ReadJsonFile<UserProfile>(pathsHelper.WallpaperBackupFilePath());

            if (wallpaperProfile == null)
            {
                logger.LogWarning("No Lockscreen profile could be read from backup file");
            }
            else
            {
                if (RestoreImageWallpaper(wallpaperProfile))
                {
                    logger.LogInformation("Wallpaper restoration ended with success");
                }
                else
                {
                    logger.LogWarning("Could not restore wallpaper configuration. Keeping backup file.");
                }
            }

            // Runs whatever the outcome above, so a failed restore cannot be retried from this
            // backup.
            DeleteWallpaperBackupFile();
        }

        /// <summary>
        /// Checks only the JSON file, not the copied image.
        /// </summary>
        public bool HasLockscreenBackup() => fileHelper.FileExists(pathsHelper.LockscreenBackupFilePath());

        public bool HasWallpaperBackup() => fileHelper.FileExists(pathsHelper.WallpaperBackupFilePath());

        /// <summary>
        /// Restores wallpaper image
        /// </summary>
        /// <param name="wallpaperProfile"></param>
        /// <returns>True if the restore succeeded, false if not</returns>
        private bool RestoreImageWallpaper(UserProfile wallpaperProfile)
        {
            // Only null is rejected here. An empty string is passed on to the wallpaper helper.
            if (wallpaperProfile.ImagePath == null)
            {
                logger.LogWarning("Can not restore desktop wallpaper for image path is missing from the backup file");

                return false;
            }

            try
            {
                // Any exception from applying the wallpaper is logged and turned into a false
                // result.
                wallpaperHelper.SetWallpaper(wallpaperProfile.ImagePath);

                return true;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not restore Lockscreen image");
            }

            return false;
        }

        /// <summary>
        /// Restores lockscreen image
        /// </summary>
        /// <param name="lockscreenProfile"></param>
        /// <returns>True if the restore succeeded, false if not</returns>
        private async Task<bool> RestoreLockscreenImageAsync(UserProfile lockscreenProfile)
        {
            // Only null is rejected here. An empty string is passed on to the wrapper.
            if (lockscreenProfile.ImagePath == null)
            {
                logger.LogWarning("Could not restore lockscreen image from back up because no imagePath has been saved");

                return false;
            }

            try
            {
                // Any exception from the wrapper is logged and turned into false rather than
                // propagated.
                await userProfileWrapper.SetLockscreenImageAsync(lockscreenProfile.ImagePath);

                return true;
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not restore Lockscreen image");
            }

            return false;
        }

        private async Task<UserProfile?> GetCurrentLockscreenConfig()
        {
            var backupImagePath = pathsHelper.LockscreenBackupImagePath();
            // The image is copied before any profile exists. If the copy fails, null is returned
            // and no JSON is written.
            var backupImageSaved = await lockscreenHelper.SaveCurrentLockscreenImageAsync(backupImagePath);

            // Cannot backup current lockscreen image
            if (!backupImageSaved)
            {
                logger.LogInformation("Could not save current lockscreen image for backup");

                return null;
            }

            // Build the current lock screen user profile
            var lockscreenProfile = new UserProfile
            {
                ImagePath = backupImagePath
            };
            logger.LogInformation("Current User lockscreen image backed up at {imagePath}", backupImagePath);

            return lockscreenProfile;
        }

        /// <summary>
        /// Stores the live wallpaper path directly, without copying the image. Null from the helper
        /// means nothing is saved.
        /// </summary>
        private UserProfile? GetCurrentWallpaperConfig()
        {
            var wallpaperProfile = new UserProfile();
            var currentWallpaperPath = wallpaperHelper.GetCurrentWallpaperPath();

            if (currentWallpaperPath != null)
            {
                logger.LogInformation("Current User uses 'Image' as desktop wallpaper with path {imagePath}", currentWallpaperPath);

                wallpaperProfile.ImagePath = currentWallpaperPath;
            }
            else
            {
                logger.LogInformation("Could not find a desktop wallpaper configuration to save");

                wallpaperProfile = null;
            }

            return wallpaperProfile;
        }

        private bool SaveBackupConfig(UserProfile userProfile, string filePath)
        {
            try
            {
                // Creates the backup folder first, so a first save does not fail because the
                // folder is missing.
                fileHelper.CreateDirectory(pathsHelper.BackupFolderPath());
                
                // Produces indented JSON with a single ImagePath property, written to disk as
                // UTF-8 bytes.
                var content = JsonConvert.SerializeObject(userProfile, Formatting.Indented);
                fileHelper.WriteFileContent(filePath, Encoding.UTF8.GetBytes(content));
                logger.LogInformation("Profile saved at {filePath}, overriding any previous profile for the current user", filePath);
                
                return true;
            }
            catch (Exception ex)
            {
                // Any failure in creating the folder, serializing or writing is logged and
                // reported as false.
                logger.LogError(ex, "Failed to save profile for current user at path {filePath}", filePath);
            }

            return false;
        }

        private void DeleteLockScreenBackupFile()
        {
            logger.LogDebug("Deleting lockscreen backup file");

            try
            {
                // The JSON file is deleted first, then the copied image. Missing files are
                // tolerated. If the first delete throws, the image delete is skipped and only a
                // warning is logged.
                fileHelper.DeleteFileIfExists(pathsHelper.LockscreenBackupFilePath());
                fileHelper.DeleteFileIfExists(pathsHelper.LockscreenBackupImagePath());

                logger.LogInformation("Lockscreen backup file deleted with success");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not delete lockscreen back up file");
            }
        }

        private void DeleteWallpaperBackupFile()
        {
            logger.LogDebug("Deleting wallpaper backup file");

            try
            {
                // The wallpaper backup has no image copy, so only the JSON file is removed.
                fileHelper.DeleteFileIfExists(pathsHelper.WallpaperBackupFilePath());

                logger.LogInformation("Wallpaper backup file deleted with success");
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "Could not delete desktop wallpaper back up file");
            }
        }
    }
}
