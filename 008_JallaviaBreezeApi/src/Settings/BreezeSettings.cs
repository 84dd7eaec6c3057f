/*
 * Loads and saves a settings record of a root folder and a list of recent entries as YAML at the
 * one path in BreezePaths.SettingFilePath, with camel-case keys, so RootFolder is stored as
 * rootFolder.
 */
using Google.Protobuf.WellKnownTypes;
using Jallavia.Breeze.Client.Core;
using System.IO;
using static Jallavia.Breeze.Api.Settings.BreezeSettings;
using YamlDotNet.Serialization;
using YamlDotNet.Serialization.NamingConventions;

namespace Jallavia.Breeze.Api.Settings
{
    public static class BreezeSettings
    {
        public class Settings
        {
            public string RootFolder { get; set; }
            public string[] Recent { get; set; }
        }

        public static Settings GetSettings()
        {
            // A missing file yields null rather than default values, so callers must check for
            // null before reading RootFolder or Recent.
            if(!File.Exists(BreezePaths.SettingFilePath))
                return null;

            using (var reader = new StreamReader(BreezePaths.SettingFilePath))
            {
                // Keys in the file with no matching property are skipped instead of failing the
                // load.
                var deserializer = new DeserializerBuilder()
                .WithNamingConvention(CamelCaseNamingConvention.Instance)
                .IgnoreUnmatchedProperties()
                .Build();

                return (Settings)deserializer.Deserialize(reader, typeof(Settings));
            }
        }

        public static void SetSettings(Settings settings)
        {
            var serializer = new SerializerBuilder()
              .WithNamingConvention(CamelCaseNamingConvention.Instance)
              .Build();

            // Opening a StreamWriter on a path creates the file or replaces its contents, so each
            // save rewrites every setting.
            using (var writer = new StreamWriter(BreezePaths.SettingFilePath))
            {
                serializer.Serialize(writer, settings);
            }
        }
    }
}
