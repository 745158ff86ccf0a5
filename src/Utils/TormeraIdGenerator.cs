/*
 * A Tormera ID begins with the time it was made, written yyyyMMddHHmmss; whatever follows is
 * ignored. ParseTormeraId gives that time, and default(DateTime) for null or for text that does not
 * begin so.
 */
using System;
using System.Globalization;

namespace MediaManager.Utils
{
    public static class TormeraIdGenerator
    {
        private const string TimeFormat = "yyyyMMddHHmmss";

        public static DateTime ParseTormeraId(string tormeraId)
        {
            if (tormeraId == null || tormeraId.Length < TimeFormat.Length)
                return default(DateTime);
            DateTime.TryParseExact(tormeraId.Substring(0, TimeFormat.Length), TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime time);
            return time;
        }
    }
}
