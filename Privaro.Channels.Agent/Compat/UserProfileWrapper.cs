/*
 * Exposes lock screen operations behind IUserProfileWrapper by delegating to the injected
 * ILockScreenImageSetter. Resizing uses the current screen size, read from IUserSystemMetrics at
 * each call, as the target. The setter's results are passed back unchanged.
 */
using Microsoft.Extensions.Logging;
using System.IO.Abstractions;
using Privaro.Channels.Agent.Core.Helpers;

namespace Privaro.Channels.Agent.Compat
{
    /// <summary>
    /// Wrapper of the Windows.System.UserProfile.LockScreen class.
    /// It's required to compile the project with Windows C# libraries.
    /// Running this class code is only possible if the application runs on Windows.
    /// </summary>
    public class UserProfileWrapper : IUserProfileWrapper
    {
        private readonly ILockScreenImageSetter lockScreenImageSetter;
        private readonly ILogger<UserProfileWrapper> logger;

        private readonly IUserSystemMetrics userSystemMetrics;

        public UserProfileWrapper(ILockScreenImageSetter lockScreenImageSetter, ILogger<UserProfileWrapper> logger,
            IUserSystemMetrics userSystemMetrics)
        {
            this.lockScreenImageSetter = lockScreenImageSetter;
            this.logger = logger;
            this.userSystemMetrics = userSystemMetrics;
        }

        /// <summary>
        /// Adds only a log entry before delegating. A missing file is handled inside the setter and
        /// does not throw here.
        /// </summary>
        public async Task SetLockscreenImageAsync(string filePath)
        {
            logger.LogDebug("Starting Lockscreen definition: {FilePath}", filePath);
            await lockScreenImageSetter.SetLockscreenImageAsync(filePath);
        }

        /// <summary>
        /// Returns the path of the screen-sized copy, or "" when the setter could not produce one.
        /// Callers should check for "" before passing the result to SetLockscreenImageAsync.
        /// </summary>
        public string ResizeLockscreen(string filePath)
        {
            logger.LogDebug("Asking to resize lockscreen {FilePath}", filePath);
            int targetWidth = userSystemMetrics.GetScreenWidth();
            int targetHeight = userSystemMetrics.GetScreenHeight();
            return lockScreenImageSetter.ResizeImageWithBlackBars(filePath, targetWidth, targetHeight);
        }
    }
}
