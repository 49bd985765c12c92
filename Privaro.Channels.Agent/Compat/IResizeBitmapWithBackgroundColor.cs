/*
 * Resizes an image onto a target-size canvas with an optional background color and saves it.
 */
using System.Drawing;

namespace Privaro.Channels.Agent.Compat
{
    public  interface IResizeBitmapWithBackgroundColor
    {
        public bool Resize(Image originalImage, string resizedFilename, int targetWidth, int targetHeight, int newWidth, int newHeight, Color? backgroundColor = null);
    }
}
