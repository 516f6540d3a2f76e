using System;

namespace Drarator.Library
{
    public static class EpochTimeExtensions
    {
        /// <summary>
        /// Unix epoch seconds as a UTC DateTime, e.g. 0 gives 1970-01-01 00:00:00 UTC.
        /// </summary>
        public static DateTime ToDateTimeFromEpoch(this long epochSeconds)
        {
            return DateTimeOffset.FromUnixTimeSeconds(epochSeconds).UtcDateTime;
        }
    }
}
