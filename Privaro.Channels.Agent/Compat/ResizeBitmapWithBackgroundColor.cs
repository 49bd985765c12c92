/*
 * Draws an image at a given size, centered on a canvas of a larger target size filled with a
 * background color, and saves the canvas as a JPEG. Resize returns false only when saving throws.
 * A file that already exists at the target path is left untouched and counts as success.
 */
using Microsoft.Extensions.Logging;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Abstractions;

namespace Privaro.Channels.Agent.Compat
{
    public class ResizeBitmapWithBackgroundColor : IResizeBitmapWithBackgroundColor
    {
        private readonly ILogger<ResizeBitmapWithBackgroundColor> logger;
        private readonly IFileSystem fileSystem;
        public ResizeBitmapWithBackgroundColor(ILogger<ResizeBitmapWithBackgroundColor> logger, IFileSystem fileSystem)
        {
            this.logger = logger;
            this.fileSystem = fileSystem;
        }

        public bool Resize(Image originalImage, string resizedFilename, int targetWidth, int targetHeight, int newWidth, int newHeight,
            Color? backgroundColor = null)
        {
            // Black is used when no color is passed, which gives the bars their color.
            var bgColor = backgroundColor ?? Color.Black;
            using (Bitmap resizedImage = new Bitmap(targetWidth, targetHeight))
            {
                using (Graphics g = Graphics.FromImage(resizedImage))
                {
                    g.Clear(bgColor); // Fill the bars with the background color
                    // Integer division centers the image. For example, (1080 - 960) / 2 = 60 rows
                    // above and 60 below. With an odd gap, the extra pixel goes to the bottom or
                    // right.
                    int x = (targetWidth - newWidth) / 2;
                    int y = (targetHeight - newHeight) / 2;
                    g.CompositingQuality = CompositingQuality.HighQuality;
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.HighQuality;
                    g.DrawImage(originalImage, x, y, newWidth, newHeight);
                }

                logger.LogDebug("Saving resized image to: {ResizedFilename}", resizedFilename);
                try
                {
                    // The image has already been drawn when this existence check runs. If the file
                    // exists, that work is discarded and true is returned.
                    if (fileSystem.File.Exists(resizedFilename))
                    {
                        logger.LogDebug("File with resized image already exists, it will not be overwritten: {ResizedFilename}", resizedFilename);
                        return true;
                    }

                    // The output is encoded as JPEG whatever the file name's extension is.
                    resizedImage.Save(resizedFilename, System.Drawing.Imaging.ImageFormat.Jpeg);
                }
                catch (Exception e)
                {
                    logger.LogWarning(e, "Error while saving resized image: {ResizedFilename}", resizedFilename);
                    return false;
                }
            }

            return true;
        }
    }
}
