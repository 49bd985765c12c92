using System;
using System.Threading.Tasks;

namespace Privaro.Channels.Tools.Provider
{
    /// <summary>
    /// Source of the current UTC time, so that callers can be given a fixed clock.
    /// </summary>
    public interface ITimeProvider
    {
        DateTime UtcNow { get; }

        Task<DateTime> GetUtcNowAsync();
    }
}
