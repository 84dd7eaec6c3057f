using System;
using System.IO;

namespace Jallavia.Breeze.Client.Core
{
    /// <summary>
    /// Per-user files of the Breeze applications: settings, licence and camera data, all under
    /// one folder in the user's local application data.
    /// </summary>
    public static class BreezePaths
    {
        private static string BreezeFolderPath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Jallavia", "Breeze");

        public static string SettingFilePath => Path.Combine(BreezeFolderPath, "settings.yaml");

        public static string LicenseFilePath => Path.Combine(BreezeFolderPath, "license.lic");

        public static string BreezeSonyFolderPath => Path.Combine(BreezeFolderPath, "Sony");
    }
}
