using Windows.System.UserProfile;
using Windows.Storage;
using System.Threading.Tasks;
using System.Drawing.Imaging;
using Windows.Foundation;

namespace Privaro.Channels.Agent.Compat
{
    /// <summary>
    /// This interface exists as a wrapper for the <see cref="LockScreen"/> class.
    /// You can mock this interface in your tests to arrange the output for <see cref="SetLockScreenImageFileAsync(StorageFile)"/>
    /// </summary>
    public interface IUserProfileWrapper
    {
        /// <summary>
        /// This interface method runs SetLockScreenImageFileAsync method in LockScreen class.
        /// </summary>
        /// <returns><see cref="Task"/></returns>
        public Task SetLockscreenImageAsync(string filePath);

        /// <summary>
        /// Ce wrapper permet de passer outre le fait que System.Drawing n'est pas Mockable dans les tests
        /// </summary>
        /// <param name="filePath"></param>
        /// <returns></returns>
        public string ResizeLockscreen(string filePath);
    }
}
