/*
 * Sets the lock screen image from a file, and letterboxes an image to a target size under a
 * derived file name.
 */
using System.Threading.Tasks;
using Windows.Storage;

namespace Privaro.Channels.Agent.Compat
{
    public interface ILockScreenImageSetter
    {
        public Task SetLockscreenImageAsync(string filePath);

        string ResizeImageWithBlackBars(string originalFilePath, int targetWidth, int targetHeight);

        string GetResizedFilename(string originalFilePath, int targetWidth, int targetHeight);
    }
}
