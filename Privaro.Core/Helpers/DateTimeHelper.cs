/*
 * Converts Unix seconds to a UTC DateTime; the result depends only on unixTime.
 */
using System;

namespace Privaro.Core.Helpers
{
    public static class DateTimeHelper
    {
        public static DateTime FromUnixTime(this DateTime date, long unixTime)
        {
            var origin = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return origin.AddSeconds(unixTime);
        }
    }
}
