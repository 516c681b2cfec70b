using System;
using System.Globalization;

namespace ALVOVIA.FreedomPay.Extensions
{
    public static class ISOFormatExtensions
    {
        const string _dateStringFormat = @"yyyy-MM-dd\THH:mm:ss\Z";

        /// <summary>
        /// Formats the date as yyyy-MM-ddTHH:mm:ssZ. With toUniversalTime the date is converted to
        /// UTC first; otherwise it is written as it is.
        /// </summary>
        public static string toISOString(this DateTime date, bool toUniversalTime = false)
        {
            if (toUniversalTime)
                date = date.ToUniversalTime();

            return date.ToString(_dateStringFormat, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Parses the yyyy-MM-ddTHH:mm:ssZ form back. With toLocalTime the UTC value is converted
        /// to local time; otherwise it is returned as written.
        /// </summary>
        public static DateTime fromISOString(this DateTime date, string value, bool toLocalTime = false)
        {
            DateTime result = DateTime.ParseExact(value, _dateStringFormat, CultureInfo.InvariantCulture);
            return toLocalTime ? DateTime.SpecifyKind(result, DateTimeKind.Utc).ToLocalTime() : result;
        }
    }
}
