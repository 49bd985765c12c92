/*
 * Displays a message on the lock screen and saves the current lock screen image to a path.
 */
using System.Threading.Tasks;
using Privaro.Channels.Agent.Core.Models;

namespace Privaro.Channels.Agent.Helpers
{
    public interface ILockscreenHelper
    {
        Task DisplayLockscreenAsync(IMessage message);

        Task<bool> SaveCurrentLockscreenImageAsync(string imagePath);
    }
}
