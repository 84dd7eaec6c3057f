/*
 * Gives milliseconds since the Unix epoch; ToUniversalTime treats a DateTime of Unspecified kind
 * as local time.
 */
using System;

namespace Jallavia.Breeze.Api.Util
{
    public static class DateTimeHelper
    {
        public static long UnixTimeMillis(DateTime dateTime) => new DateTimeOffset(dateTime.ToUniversalTime()).ToUnixTimeMilliseconds();

        public static long CurrentUnixTimeMillis() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }
}
