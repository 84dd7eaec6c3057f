/*
 * Derives the folder layout of a workspace from one root path and creates its main folders on
 * construction. It also loads the settings objects from BreezeProperties.xml on demand. Each
 * settings object is built on first access and cached until Reload clears the caches. References
 * are written into a folder per reference type, or into a shared Error folder when their quality
 * state is not Good. The workflow lookups of IWorkspace are not supported here and throw.
 */
using System.IO;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Settings;

public class WorkspacePath : IWorkspace
{
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    private RuntimeSettings _runtimeSettings;
    private MeasurementSettings _measurementSettings;
    private MultiCameraSettings _cameraSettings;
    private SampleMoverSettings _sampleMoverSettings;

    public string WsPath { get; }
    public string RuntimePath { get; }
    public string ReferencesPath { get; }
    public string PropertiesFilePath { get; }
    public string TempPath { get; }
    public string RecycledPath { get; }
    public string TelopsPath { get; }
    public string TelopsCalibrationPath { get; }
    public string TelopsReferencesPath { get; }

    /// <summary>
    /// `??=` builds the settings on first read and returns the cached object afterwards. After
    /// Reload, the next read parses the properties file again.
    /// </summary>
    public RuntimeSettings RuntimeSettings => _runtimeSettings ??= new RuntimeSettings(PropertiesFilePath);
    public MeasurementSettings MeasurementSettings => _measurementSettings ??= new MeasurementSettings(PropertiesFilePath);
    /// <summary>
    /// Camera and sample-mover settings also receive the workspace root, in addition to the
    /// properties file.
    /// </summary>
    public MultiCameraSettings CameraSettings => _cameraSettings ??= new MultiCameraSettings(PropertiesFilePath, WsPath);
    public SampleMoverSettings SampleMoverSettings => _sampleMoverSettings ??= new SampleMoverSettings(PropertiesFilePath, WsPath);

    public WorkspacePath(string path)
    {
        WsPath = path;
        // VerifyWorkspacePath checks for this same file name under the root.
        PropertiesFilePath = Path.Combine(WsPath, "BreezeProperties.xml");
        RuntimePath = Path.Combine(WsPath, "Data", "Runtime");
        ReferencesPath = Path.Combine(RuntimePath, "References");
        TempPath =  Path.Combine(path, "Data", "Temp");
        RecycledPath =  Path.Combine(path, "Data", "Recycled");
        TelopsPath = Path.Combine(RuntimePath, "Telops");
        TelopsCalibrationPath = Path.Combine(TelopsPath, "Calibration");
        TelopsReferencesPath = Path.Combine(TelopsPath, "References");

        // Only these four folders are created up front. Reference folders are created on demand by
        // GetReferenceFolderPath, and the Telops folders are not created here.
        Directory.CreateDirectory(WsPath);
        Directory.CreateDirectory(RuntimePath);
        Directory.CreateDirectory(TempPath);
        Directory.CreateDirectory(RecycledPath);
    }

    public string GetReferenceFolderPath(SpectralReference.ReferenceType referenceType, SpectralReferenceQuality.ReferenceState referenceState)
    {
        // Good references go into a folder named after the type's enum name. Any other state, for
        // any type, goes into the single References/Error folder.
        var referenceFolderPath = Path.Combine(ReferencesPath, referenceState == SpectralReferenceQuality.ReferenceState.Good ? referenceType.ToString() : "Error");
        // CreateDirectory does nothing when the folder already exists, so calling this on every
        // write is harmless.
        Directory.CreateDirectory(referenceFolderPath);
        return referenceFolderPath;
    }

    public virtual void PrintWorkspacePath()
    {
        Logger.Info($"Using custom workspace path: (\"{WsPath}\")");
    }

    public void VerifyWorkspacePath()
    {
        // Only the file's existence is checked, not its content. A missing file raises
        // CodedException.
        if (!File.Exists(Path.Combine(WsPath, "BreezeProperties.xml")))
            throw new CodedException("Invalid workspace, " + WsPath + "/BreezeProperties.xml not found");
    }

    /// <summary>
    /// The settings are read again from the properties file when next asked for.
    /// </summary>
    public void Reload()
    {
        // Only the caches are cleared here; no file is read until a settings property is next
        // used.
        _runtimeSettings = null;
        _measurementSettings = null;
        _cameraSettings = null;
        _sampleMoverSettings = null;
    }

    /// <summary>
    /// Returns the folder, not a file path, exactly as GetReferenceFolderPath does, and creates
    /// that folder as a side effect.
    /// </summary>
    public string GetReferenceFilePath(SpectralReference.ReferenceType referenceType, SpectralReferenceQuality.ReferenceState referenceState = SpectralReferenceQuality.ReferenceState.Good) =>
        GetReferenceFolderPath(referenceType, referenceState);

    /// <summary>
    /// Writes the reference with its header into the folder of its type and state, named by its
    /// time-stamp as ReferenceCache reads it back (20180629_090814_256.raw).
    /// </summary>
    public string WriteReferenceToFile(ICamera camera, SpectralReference reference)
    {
        var header = reference.ReadHeader();
        // A reference with no Quality is filed as Good under its type's folder.
        var folder = GetReferenceFolderPath(reference.Type(), reference.Quality?.State ?? SpectralReferenceQuality.ReferenceState.Good);
        // The milliseconds in the name keep two references taken within the same second in
        // separate files.
        var file = RawFileWriter.WriteFramesAndHeader(folder, reference.TimeStamp.ToString("yyyyMMdd_HHmmss_fff"), header, reference.ReadFrames(),
            header.BandNames, header.RgbBands, reference.CreateDescription(camera), referenceTarget: reference.ReferenceTarget, binaryHeader: reference.ZalneTiaHeader);
        // Returns the path of the file that RawFileWriter reports having written.
        return file.File;
    }

    public void VerifyAndPrintWorkspacePath()
    {
        // Verification runs first, so an invalid workspace throws before anything is logged.
        VerifyWorkspacePath();
        PrintWorkspacePath();
    }

    // Workflows are loaded by file path (BreezeApi.LoadWorkflow); nothing asks the workspace for them.
    public void DeleteWorkflow(string workflowId) => throw new NotSupportedException();
    /// <summary>
    /// Always throws NotSupportedException; workflows are not looked up through this class.
    /// </summary>
    public RtWorkflow GetWorkflow(string workflowId) => throw new NotSupportedException();
    public List<RtWorkflow> GetWorkflows(bool includeTestWorkflows) => throw new NotSupportedException();

    /// <summary>
    /// Nothing is held open by this class, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}
