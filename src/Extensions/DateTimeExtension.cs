using System;

namespace ObriNor.Extensions
{
    public static class DateTimeExtension
    {
        /// <summary>
        /// Seconds since 1970-01-01. The value is taken as it is, with no time zone conversion,
        /// as UnitService.ParseDate does.
        /// </summary>
        public static double ToUnixTimestamp(this DateTime value)
        {
            return value.Subtract(new DateTime(1970, 1, 1)).TotalSeconds;
        }
    }
}
