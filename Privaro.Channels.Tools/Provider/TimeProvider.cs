using System;
using System.Threading.Tasks;

namespace Privaro.Channels.Tools.Provider
{
    public class TimeProvider : ITimeProvider
    {
        public DateTime UtcNow => DateTime.UtcNow;

        /// <summary>
        /// Returns an already completed task with the current UTC time.
        /// </summary>
        public Task<DateTime> GetUtcNowAsync()
        {
            return Task.FromResult(DateTime.UtcNow);
        }
    }
}
