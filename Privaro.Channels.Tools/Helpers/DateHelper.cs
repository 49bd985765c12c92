using System;
using System.Globalization;

namespace Privaro.Channels.Tools.Helpers
{
    public class DateHelper : IDateHelper
    {
        public string FormatToExtendedIsoString(DateTime date)
        {
            // The round-trip "o" format keeps the Kind: UTC ends in Z, local time carries its
            // offset.
            return date.ToString("o", CultureInfo.InvariantCulture);
        }

        public DateTime ParseExtendedIsoDateTime(string date)
        {
            return DateTime.Parse(date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
        }
    }
}
