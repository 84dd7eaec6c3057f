using System;
using System.Threading;

namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Identifiers for entries, factors, classes and objects: eight hexadecimal digits (sample
    /// variables store ids as hex numbers), counted up from a random start, so ids made by one
    /// process never repeat.
    /// </summary>
    public static class UniqueUid
    {
        private static int _next = Random.Shared.Next();

        public static string UniqueId => GenerateUniqueId();

        public static string GenerateUniqueId() => Interlocked.Increment(ref _next).ToString("x8");
    }
}
