/*
 * Applies or resets the user's wallpaper from a message. Content RESET, in any letter case,
 * restores the saved wallpaper profile if a backup exists. Any other content first saves the
 * current profile only when no backup exists yet, then displays the wallpaper for the current
 * connection. Because an existing backup is kept, repeated wallpaper messages do not replace the
 * profile that a reset returns to.
 */
using System;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;
using Microsoft.Extensions.Logging;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Agent.Helpers;
using Privaro.Channels.Agent.UserProfile;
using Privaro.Channels.Agent.SSE;

namespace Privaro.Channels.Agent.Operations
{
    public class WallpaperOperation : IOperation
    {
        private readonly ILogger<WallpaperOperation> logger;
        private readonly IUserSettings userSettings;
        private readonly IWallpaperHelper wallpaperHelper;
        private readonly IUserProfileRestorator userProfileRestorator;
        public WallpaperOperation(ILogger<WallpaperOperation> logger,
            IUserSettings userSettings,
            IWallpaperHelper wallpaperHelper,
            IUserProfileRestorator userProfileRestorator)
        {
            this.logger = logger;
            this.userSettings = userSettings;
            this.wallpaperHelper = wallpaperHelper;
            this.userProfileRestorator = userProfileRestorator;
        }


        public async Task ExecuteAsync(IMessage message)
        {
            logger.LogInformation("Starting execution");
            // A missing domain or user name aborts with ArgumentException before anything changes,
            // for both RESET and normal messages.
            if (userSettings.DomainName == null || userSettings.UserName == null)
            {
                throw new ArgumentException($"No connection info linked to the session id {userSettings.SessionId}");
            }

            //if the content is RESET, this means the wallpapers must be removed and the previous ones must be restored.
            if ("RESET".Equals(message.Content, StringComparison.OrdinalIgnoreCase)) {
                // Without a backup, RESET changes nothing and does not throw.
                if(userProfileRestorator.HasWallpaperBackup()) {
                    logger.LogInformation("Received a RESET message, a back up file is present. Restoring wallpaper profile");
                    userProfileRestorator.RestoreWallpaperConfig();
                }
                else {
                    logger.LogInformation("Received a RESET message but did not restore previous config for there is no wallpaper backup file");
                }
            }
            else {
                //if there is no wallpaper config backed up, we backup our config before overiding it.
                if(userProfileRestorator.HasWallpaperBackup()) {
                    logger.LogInformation("A Wallpaper profile back up already exists. No override of the saved config.");
                }
                else {
                    logger.LogInformation("No Wallpaper profile backed up, backing up current config for futur restoration");
                    // Taken before the display call below, so the backup holds the profile from
                    // before the first wallpaper was applied.
                    userProfileRestorator.SaveCurrentWallpaperConfig();
                }

                //apply the wallpaper
                await wallpaperHelper.DisplayWallpaperAsync(ConnectionInfo.ConnectionId.ToString(), message);
            }
            // Reached only when neither helper threw.
            logger.LogInformation("Execution ended");
        }
    }
}
