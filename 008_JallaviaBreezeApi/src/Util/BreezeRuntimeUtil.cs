using System;

namespace Jallavia.Breeze.Api.Util
{
    /// <summary>
    /// Version of this library (the assembly version), as written into files the runtime saves.
    /// </summary>
    public static class BreezeRuntimeUtil
    {
        public static Version GetVersion() => typeof(BreezeRuntimeUtil).Assembly.GetName().Version ?? new Version(1, 0, 0, 0);

        /// <summary>
        /// All four parts, e.g. "1.0.0.0".
        /// </summary>
        public static string GetVersionStr() => GetVersion().ToString();

        /// <summary>
        /// Major, minor and build, e.g. "1.0.0".
        /// </summary>
        public static string GetVersionStrShort() => GetVersion().ToString(3);
    }
}
