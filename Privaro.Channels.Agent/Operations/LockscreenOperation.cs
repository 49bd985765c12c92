/*
 * Applies a lockscreen message to the user's session and undoes it on request. A message whose
 * content is RESET, in any letter case, restores the saved lockscreen configuration when a backup
 * exists. Any other content first saves the current configuration if no backup exists yet, then
 * displays the message on the lockscreen. Backup and restore go through the user profile
 * restorator, and the display goes through the lockscreen helper.
 */
using Microsoft.Extensions.Logging;
using System;
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Agent.Core.Settings;
using Privaro.Channels.Agent.Helpers;
using Privaro.Channels.Agent.UserProfile;

namespace Privaro.Channels.Agent.Operations
{
    /// <summary>
    /// The operation executed when a message of type lockscreen is received
    /// </summary>
    public class LockscreenOperation : IOperation
    {
        private readonly ILogger<LockscreenOperation> logger;
        private readonly IUserSettings userSettings;        
        
        private readonly ILockscreenHelper lockscreenHelper;
        private readonly IUserProfileRestorator userProfileRestorator;

        /// <summary>
        /// Instanciate a LockscreenOperation
        /// </summary>
        /// <param name="logger"></param>
        /// <param name="userSettings"></param>
        /// <param name="lockscreenHelper"></param>
        /// <param name="userProfileRestorator"></param>
        public LockscreenOperation(ILogger<LockscreenOperation> logger, IUserSettings userSettings, ILockscreenHelper lockscreenHelper, IUserProfileRestorator userProfileRestorator)
        {
            this.logger = logger;
            this.userSettings = userSettings;            
            this.lockscreenHelper = lockscreenHelper;
            this.userProfileRestorator = userProfileRestorator;

        }

        /// <summary>
        /// Operation that displays a message in user's lockscreen
        /// </summary>
        /// <param name="message">an object representing the message</param>
        public async Task ExecuteAsync(IMessage message)
        {
            logger.LogInformation("Starting execution");

            if (userSettings.DomainName == null || userSettings.UserName == null)
            {
                throw new ArgumentException($"No connection info linked to the session id {userSettings.SessionId}");
            }

            // OrdinalIgnoreCase makes "reset" or "Reset" match as well. A null Content does not
            // match, so it falls through to the display branch.
            if ("RESET".Equals(message.Content, StringComparison.OrdinalIgnoreCase))
            {
                // Without a backup, a reset only logs and changes nothing.
                if (userProfileRestorator.HasLockscreenBackup())
                {
                    logger.LogInformation("Received a RESET message, a back up file is present. Restoring Lockscreen profile");
                    await userProfileRestorator.RestoreLockscreenConfigAsync();
                }
                else
                {
                    logger.LogInformation("Received a RESET message but could not restore previous config for there is no lockscreen backup file");
                }
            }
            else
            {
                // An existing backup is kept as it is. After two displays in a row, a reset
                // therefore brings back the configuration from before the first display, not the
                // one the first display set.
                if (userProfileRestorator.HasLockscreenBackup())
                {
                    logger.LogInformation("A lockscreen profile back up already exists. No override of the saved config.");
                }
                else
                {
                    logger.LogInformation("No Lockscreen profile backed up, backing up current config for futur restoration");
                    await userProfileRestorator.SaveCurrentLockscreenConfigAsync();
                }

                // The backup step is awaited before this call, so the configuration is saved
                // before the display changes it.
                await lockscreenHelper.DisplayLockscreenAsync(message);
            }
            logger.LogInformation("Execution ended");
        }
    }
}
