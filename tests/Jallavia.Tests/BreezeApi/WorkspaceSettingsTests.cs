/*
 * Tests reading of user settings and of a workspace's properties file. The tests change the
 * process-wide `XDG_DATA_HOME` variable, so they run in a collection that is never run in parallel
 * with other collections. `TemporaryUserDataFolder` points the variable at a fresh folder and
 * restores it on dispose. The first test writes user settings, reads them back, checks that a
 * workspace needs its properties file, then reads ports and measurement settings. The second reads
 * camera settings from a lone properties file.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Settings;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Client.Core;
using Xunit;

namespace Jallavia.Tests.BreezeApi;

/// <summary>
/// Tests that point the user data folder (BreezePaths: settings, licence) at a temporary folder.
/// </summary>
[CollectionDefinition(nameof(UserDataFolder), DisableParallelization = true)]
public class UserDataFolder;

[Collection(nameof(UserDataFolder))]
public class WorkspaceSettingsTests
{
    /// <summary>
    /// Points the user data folder at a new temporary folder until disposed.
    /// </summary>
    internal sealed class TemporaryUserDataFolder : IDisposable
    {
        /// <summary>
        /// Captured before the constructor changes the variable; if it was unset this is null, and
        /// restoring null removes the variable again.
        /// </summary>
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public TemporaryUserDataFolder() =>
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory().FullName);

        public void Dispose() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
    }

    [Fact]
    public void Workspace_FromBreezeSettings_GivesPathsPortsAndMeasurementSettings()
    {
        using var userData = new TemporaryUserDataFolder();
        // The fresh user data folder has no settings file yet, so null is expected.
        Assert.Null(BreezeSettings.GetSettings());
        var workspaceFolder = Directory.CreateTempSubdirectory().FullName;
        // The parent folder of the settings file is created before `SetSettings` writes into it.
        Directory.CreateDirectory(Path.GetDirectoryName(BreezePaths.SettingFilePath)!);
        BreezeSettings.SetSettings(new BreezeSettings.Settings { RootFolder = workspaceFolder, Recent = [workspaceFolder] });

        var settings = BreezeSettings.GetSettings();
        Assert.Equal(workspaceFolder, settings.RootFolder);

        var workspace = new WorkspacePath(settings.RootFolder);
        // A folder without BreezeProperties.xml is no workspace.
        Assert.Throws<CodedException>(workspace.VerifyWorkspacePath);
        File.WriteAllText(workspace.PropertiesFilePath, """
            <root>
              <server><commandPort>2100</commandPort><eventPort>2600</eventPort></server>
              <measurement><darkReferenceValid>30</darkReferenceValid><whiteReferenceFrames>40</whiteReferenceFrames></measurement>
            </root>
            """);
        workspace.VerifyWorkspacePath();

        // The test never creates `RuntimePath` itself, so it exists only through the calls above.
        Assert.True(Directory.Exists(workspace.RuntimePath));
        Assert.Equal(Path.Combine(workspaceFolder, "Data", "Runtime", "References"), workspace.ReferencesPath);
        var runtimeSettings = new RuntimeSettings(workspace.PropertiesFilePath);
        Assert.Equal(2100, runtimeSettings.CommandPort);
        Assert.Equal(2600, runtimeSettings.EventPort);
        // The file names no stream port, so 3000 is a default.
        Assert.Equal(3000, runtimeSettings.StreamPort);
        var measurementSettings = new MeasurementSettings(workspace.PropertiesFilePath);
        // `30` is read as minutes.
        Assert.Equal(TimeSpan.FromMinutes(30), measurementSettings.DarkReferenceValid);
        // An absent `whiteReferenceValid` gives null, not a default span.
        Assert.Null(measurementSettings.WhiteReferenceValid);
        // Given null, the frame count comes from the file's `whiteReferenceFrames` of 40.
        Assert.Equal(40, measurementSettings.RealWhiteReferenceFrames(null).Value);
    }

    /// <summary>
    /// Camera settings read without a workspace still take a camera's wavelength file.
    /// </summary>
    [Fact]
    public void CameraSettings_WithoutAWorkspace_TakeTheWavelengthFile()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        var wavelengths = Path.Combine(folder, "wavelengths.csv");
        File.WriteAllText(wavelengths, "400;500;600");
        var properties = Path.Combine(folder, "BreezeProperties.xml");
        // `selected="Basler"` picks the Basler element, and its wavelength file is an absolute
        // path outside any workspace.
        File.WriteAllText(properties, $"""
            <root><cameras selected="Basler"><Basler><type>Basler Emulation - 21000001</type><wavelengthFile>{wavelengths}</wavelengthFile></Basler></cameras></root>
            """);

        var settings = new MultiCameraSettings(properties);

        // The path comes back exactly as written in the file.
        Assert.Equal(wavelengths, settings.Settings[0].SelectedCamera.WavelengthFile);
    }
}
