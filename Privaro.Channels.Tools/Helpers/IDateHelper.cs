using System;

namespace Privaro.Channels.Tools.Helpers
{
    /// <summary>
    /// Writes and reads the extended ISO 8601 form (round-trip, e.g. 2024-05-01T10:20:30.1234567Z).
    /// </summary>
    public interface IDateHelper
    {
        string FormatToExtendedIsoString(DateTime date);
        DateTime ParseExtendedIsoDateTime(string date);
    }
}
