using System.Diagnostics;
using System.Threading.Tasks;

namespace Privaro.Channels.Agent.Core.Models
{
    /// <summary>
    /// Represents a decorator wrapping the System.Diagnostics.Process class
    /// </summary>
    public interface IChannelsProcess
    {
        void Kill();
        /// <summary>
        /// The wait is bounded by a timeout in milliseconds and returns a bool.
        /// </summary>
        Task<bool> WaitForExitAsync(int milliseconds);
    }
}
