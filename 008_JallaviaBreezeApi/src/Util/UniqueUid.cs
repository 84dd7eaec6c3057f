using System;

namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Identifiers for entries, factors and classes: hexadecimal text (sample variables store ids as hex).
    /// </summary>
    public static class UniqueUid
    {
        public static string UniqueId => GenerateUniqueId();

        public static string GenerateUniqueId() => Guid.NewGuid().ToString("N")[..8];
    }
}
