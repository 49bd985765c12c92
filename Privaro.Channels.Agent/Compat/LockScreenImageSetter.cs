/*
 * Sets the Windows lock screen image from a local file, and builds screen-sized copies of images
 * with bars filling the unused area. SetLockscreenImageAsync checks that the file exists, opens it
 * as a StorageFile and keeps calling LockScreen.SetImageFileAsync, with a short random pause
 * between tries, until a call succeeds or the elapsed-time check stops the loop.
 * ResizeImageWithBlackBars gets the output name from GetResizedFilename and reuses an existing
 * file of that name. Otherwise it computes a scaled size that keeps the aspect ratio and passes
 * drawing and saving to the injected resizer. Resize failures are logged and reported as an empty
 * string instead of being thrown.
 */
using Windows.Storage;
using Windows.System.UserProfile;
using Microsoft.Extensions.Logging;
using System.Drawing;
using System.IO.Abstractions;

namespace Privaro.Channels.Agent.Compat
{
    public class LockScreenImageSetter : ILockScreenImageSetter
    {
        private readonly ILogger<LockScreenImageSetter> logger;
        private readonly IFileSystem fileSystem;
        private readonly IResizeBitmapWithBackgroundColor resizeBitmapWithBackgroundColor;

        public LockScreenImageSetter(ILogger<LockScreenImageSetter> logger, IFileSystem fileSystem,
            IResizeBitmapWithBackgroundColor resizeBitmapWithBackgroundColor)
        {
            this.logger = logger;
            this.fileSystem = fileSystem;
            this.resizeBitmapWithBackgroundColor = resizeBitmapWithBackgroundColor;
        }

        public async Task SetLockscreenImageAsync(string filePath)
        {
            logger.LogDebug("Applying lockscreen: {FilePath}", filePath);
            // A missing file is only logged, and the method returns normally, so the caller sees
            // the same completed task as on success.
            if (!fileSystem.File.Exists(filePath))
            {
                logger.LogError("File to set as lockscreen does not exists: {FilePath}", filePath);
                return;
            }

            StorageFile storageFile = await StorageFile.GetFileFromPathAsync(filePath);

            bool isLockscreenChanged = false;
            DateTime startTime = DateTime.UtcNow;
            while (!isLockscreenChanged)
            {
                try
                {
                    if ((DateTime.UtcNow - startTime).Minutes > 2)
                    {
                        isLockscreenChanged = true;
                        logger.LogError("Retrying for more than 2 minutes, aborting lockscreen change");
                        break;
                    }

                    logger.LogDebug("Changing the lockscreen, file path = {LockScreenImageFile}", filePath);
                    // Any exception from this call leads to another attempt. No attempt count is
                    // kept, so only the elapsed-time check ends a run of failures.
                    await LockScreen.SetImageFileAsync(storageFile);
                    isLockscreenChanged = true;
                    logger.LogDebug("Lockscreen changed successfully");
                }
                catch (Exception ex)
                {
                    // Each retry waits 200 to 299 ms, because Next(0, 100) excludes 100.
                    Random rnd = new Random();
                    await Task.Delay(200 + rnd.Next(0, 100));
                    logger.LogDebug(ex, "Lockscreen change failed, new attempt...");
                    continue;
                }
            }
        }

        /// <summary>
        /// Inserts the target size before the extension in the same directory. For example,
        /// "C:\img\photo.png" at 1920x1080 gives "C:\img\photo_1920x1080.png". A null or empty path
        /// gives "".
        /// </summary>
        public string GetResizedFilename(string originalFilePath, int targetWidth, int targetHeight)
        {
            if (string.IsNullOrEmpty(originalFilePath))
            {
                return "";
            }
            string directory = fileSystem.Path.GetDirectoryName(originalFilePath);
            string filenameWithoutExtension = fileSystem.Path.GetFileNameWithoutExtension(originalFilePath);
            string newFilename =
                $"{filenameWithoutExtension}_{targetWidth}x{targetHeight}{Path.GetExtension(originalFilePath)}";
            return fileSystem.Path.Combine(directory, newFilename);
        }

        public string ResizeImageWithBlackBars(string originalFilePath, int targetWidth, int targetHeight)
        {
            string resizedFilename = GetResizedFilename(originalFilePath, targetWidth, targetHeight);

            logger.LogDebug("Resizing lockscreen to: {ResizedFilename}", resizedFilename);
            // An existing output file is returned as it is, even if the original is gone. The
            // cache is keyed only by source name and target size.
            if(fileSystem.File.Exists(resizedFilename))
            {
                logger.LogDebug("Lockscreen image file Image file already exists: {ResizedFilename}", resizedFilename);
                return resizedFilename;
            }

            // An empty source path also ends here: the derived name is "", which does not exist as
            // a file, and neither does the source.
            if (!fileSystem.File.Exists(originalFilePath))
            {
                logger.LogError("Error, original image file to resize and to use as the lockscreen does not exists.");
                return "";
            }

            try
            {
                using Image originalImage = Image.FromFile(originalFilePath);
                double imageRatio = (double)originalImage.Width / originalImage.Height;
                int newWidth;
                int newHeight;

                if (targetWidth == originalImage.Width && targetHeight == originalImage.Height)
                {
                    logger.LogDebug("Image has the same dimensions than the screen");
                    newWidth = targetWidth;
                    newHeight = targetHeight;
                }
                else if (imageRatio > ((double)targetWidth / targetHeight))
                {
                    logger.LogDebug("Image is larger than ratio");
                    newWidth = targetWidth;
                    newHeight = (int)(targetWidth / imageRatio);
                }
                else
                {
                    logger.LogDebug("Image is higher than ratio");
                    newHeight = targetHeight;
                    newWidth = (int)(targetHeight * imageRatio);
                }

                // Final verification that all new values are now above zero
                if (newWidth <= 0 || newHeight <= 0)
                {
                    throw new InvalidOperationException($"One of the new dimension for the lockscreen is lower or equal to 0: {newWidth}x{newHeight}");
                }

                // The canvas stays at the full target size, and the scaled image is drawn centered
                // inside it.
                if (!resizeBitmapWithBackgroundColor.Resize(originalImage, resizedFilename, targetWidth, targetHeight, newWidth, newHeight))
                {
                    return "";
                }

                return resizedFilename;
            }
            catch (Exception e)
            {
                logger.LogError(e, "There was an error while trying to resize lockscreen with black bars.");
                return "";
            }
        }
    }
}
