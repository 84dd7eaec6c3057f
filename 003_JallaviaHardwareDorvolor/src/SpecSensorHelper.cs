/*
 * Compares the product version of SpecSensor.dll in the program's base folder with SDK versions
 * named by folders under a fixed install path, and builds an update notice when a newer one is
 * installed. GetVersion reads the file's version, GetInstalledVersions scans two SDK trees and
 * parses each folder name through ExtractVersion, and CheckForVersionWarning takes both results
 * and returns either an empty string or the notice.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace Jallavia.Hardware.Dorvolor
{
    public class SpecSensorHelper
    {
        public static Version GetVersion()
        {
            var filePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SpecSensor.dll");

            if (File.Exists(filePath))
            {
                var fileVersionInfo = FileVersionInfo.GetVersionInfo(filePath);
                var version = fileVersionInfo.ProductVersion.Replace("-", ".");

                var parsedVersion = Version.TryParse(version, out var result) ? result : null;

                return parsedVersion;
            }

            return null;
        }

        public static List<Version> GetInstalledVersions()
        {
            var specSensorPath = @"C:\Program Files (x86)\Dorvolor\SDKs";
            var subDirectories = new List<string>();

            var specSensorBase = Path.Combine(specSensorPath, "SpecSensor");
            var lumoSensorBase = Path.Combine(specSensorPath, "Lumo_Sensor_SDK");

            if (Directory.Exists(specSensorBase))
            {
                // AllDirectories includes nested folders at every depth; names that are not
                // versions are filtered out later.
                subDirectories.AddRange(Directory.GetDirectories(specSensorBase, "*", SearchOption.AllDirectories));
            }

            if (Directory.Exists(lumoSensorBase))
            {
                subDirectories.AddRange(Directory.GetDirectories(lumoSensorBase, "*", SearchOption.AllDirectories));
            }

            // Unparsable names become null and are dropped, and the remaining versions are sorted
            // newest first.
            var versions = subDirectories
                .Select(ExtractVersion)
                .Where(version => version != null)
                .OrderByDescending(version => version)
                .ToList();

            return versions;
        }

        private static Version ExtractVersion(string directoryPath)
        {
            // Only the last path segment is used, so "...\SpecSensor\2_1_0" yields 2.1.0.
            var directoryName = Path.GetFileName(directoryPath).Replace("_", ".");

            if (Version.TryParse(directoryName, out var version))
            {
                return version;
            }

            return null;
        }

        public static string CheckForVersionWarning(Version currentVersion, List<Version> installedVersions)
        {
            // Missing data on either side yields no warning rather than an error.
            if (currentVersion == null || installedVersions == null || installedVersions.Count == 0)
            {
                return "";
            }

            var latestVersion = installedVersions.Max();

            // A current version equal to or newer than the newest installed one, such as 2.1
            // against 2.0, needs no notice.
            if (currentVersion >= latestVersion)
            {
                return "";
            }

            return $"LumoSDK=Update available ({currentVersion} -> {latestVersion})";
        }
    }
}
