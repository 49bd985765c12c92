/*
 * Downloads an image named by a message and applies it as the Windows lock screen, and copies the
 * current lock screen image to a file. DisplayLockscreenAsync builds the URL through the resource
 * helper, names the file through the paths helper, and downloads it with the HTTP helper. It then
 * hands the local path to the user profile wrapper, which resizes and applies it.
 * SaveCurrentLockscreenImageAsync reads the system lock screen stream directly and writes it with
 * a FileStream.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Windows.Storage.Streams;
using Windows.System.UserProfile;
using Microsoft.Extensions.Logging;
using System.IO.Abstractions;
using Privaro.Channels.Agent.Compat;
using Privaro.Channels.Agent.Core.Models;
using Privaro.Channels.Agent.Core.Helpers;

namespace Privaro.Channels.Agent.Helpers
{
    /// <summary>
    /// The class holds no state of its own beyond the injected helpers, so its two methods can be
    /// called in any order.
    /// </summary>
    public class LockscreenHelper(
        IRessourceHelper ressourceHelper,
        IPathsHelper pathsHelper,
        IHttpRequestHelper requestHelper,
        IUserProfileWrapper userProfileWrapper,
        IFileSystem fileSystem,
        ILogger<LockscreenHelper> logger,
        ISharedFileHelper sharedFileHelper)
        : ILockscreenHelper
    {
        /// <summary>
        /// Downloads the image named by the message, resizes it and applies it as the lock screen;
        /// every failure is logged and swallowed.
        /// </summary>
        public async Task DisplayLockscreenAsync(IMessage message)
        {
            try
            {
                logger.LogInformation("Starting Lockscreen display");

                var url = ressourceHelper.GetUrlFromMessage(message);
                var filename = pathsHelper.GetFileNameFromUri(url, "lockscreen.png");
                string filePath = await requestHelper.TryDownloadAsync(url, filename, "image/png");

                // A failed download is detected only by this check on disk; the returned path is
                // not otherwise validated.
                if (!fileSystem.File.Exists(filePath))
                {
                    logger.LogError("Lockscreen file {FilePath} doesn't exist", filePath);
                    return;
                }

                bool success = false;
                int retryCounter = 0;

                // Resizing is tried up to 5 times; an empty or whitespace path counts as a failed
                // attempt.
                while (!success)
                {
                    // This message is logged on every attempt, not only once.
                    logger.LogDebug("Lockscreen file {FilePath} was downloaded or already exists.", filePath);
                    // Each retry resizes the same downloaded file again.
                    var resizedLockscreenPath = userProfileWrapper.ResizeLockscreen(filePath);
                    if (!string.IsNullOrWhiteSpace(resizedLockscreenPath))
                    {
                        success = true;
                        // If applying throws, the outer catch logs it and no retry follows,
                        // because success is already true.
                        await userProfileWrapper.SetLockscreenImageAsync(resizedLockscreenPath);
                        logger.LogInformation("Lockscreen file {FilePath} was applyed", filePath);
                    }
                    else
                    {
                        retryCounter += 1;
                        if (retryCounter >= 5)
                        {
                            logger.LogError("Max of retries was reached when trying to set the lockscreen.");
                            // Setting success here only ends the loop; the lock screen is left
                            // unchanged.
                            success = true;
                        }
                        else
                        {
                            logger.LogInformation("Resizing lockscreen did not succeed, new attempt.");
                            // A new Random is created for each retry.
                            var rand = new Random();
                            // Waits 200 to 449 ms before the next attempt, so retries are spread
                            // out.
                            await Task.Delay(200 + rand.Next(0, 250));
                        }

                        // This is logged after every failed attempt, including the fifth, so five
                        // failures give five of these messages.
                        logger.LogInformation("Lockscreen image was not resized: {FilePath}", filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                logger.LogError(ex, "Unknown error when displaying lockscreen");
            }
        }

        /// <summary>
        /// Copies the current lock screen image to imagePath and returns true when it was written.
        /// </summary>
        public async Task<bool> SaveCurrentLockscreenImageAsync(string imagePath)
        {
            bool result = false;
            // This call is outside the try, so an exception here reaches the caller instead of
            // returning false.
            sharedFileHelper.CreateFolderIfNotExists(imagePath);

            try
            {
                using (IRandomAccessStream imageStream = LockScreen.GetImageStream())
                {
                    if (imageStream.CanRead)
                    {
                        // FileMode.Create overwrites any existing file at imagePath.
                        using (Stream fileStream = new FileStream(imagePath, FileMode.Create, FileAccess.Write))
                        {
                            // Reading from position 0 copies the whole image, whatever the
                            // stream's current position.
                            using (IInputStream inputStream = imageStream.GetInputStreamAt(0))
                            {
                                await inputStream.AsStreamForRead().CopyToAsync(fileStream);
                            }
                        }
                        // Set only after the copy completes, so an exception during the copy
                        // leaves the result false.
                        result = true;
                    }
                    else
                    {
                        logger.LogWarning("Insufficient right to read the lockscreen image stream");
                    }
                }
            }
            catch (Exception exception)
            {
                logger.LogError(exception, "Could not save current lockscreen");
            }

            // False when the stream cannot be read or any exception was caught.
            return result;
        }
    }
}
