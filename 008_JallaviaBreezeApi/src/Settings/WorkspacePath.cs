using System.IO;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Measure;

namespace Jallavia.Breeze.Api.Settings;

public class WorkspacePath
{
    protected static readonly Logger Logger = LogManager.GetCurrentClassLogger();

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
    /// Only builds paths and creates the base, runtime, temp and recycled folders; the references
    /// and Telops folders are not created here.
    /// </summary>
    public WorkspacePath(string path)
    {
        WsPath = path;
        PropertiesFilePath = Path.Combine(WsPath, "BreezeProperties.xml");
        RuntimePath = Path.Combine(WsPath, "Data", "Runtime");
        ReferencesPath = Path.Combine(RuntimePath, "References");
        TempPath =  Path.Combine(path, "Data", "Temp");
        RecycledPath =  Path.Combine(path, "Data", "Recycled");
        TelopsPath = Path.Combine(RuntimePath, "Telops");
        TelopsCalibrationPath = Path.Combine(TelopsPath, "Calibration");
        TelopsReferencesPath = Path.Combine(TelopsPath, "References");

        // CreateDirectory does nothing when the folder already exists, so building this object
        // repeatedly is harmless.
        Directory.CreateDirectory(WsPath);
        Directory.CreateDirectory(RuntimePath);
        Directory.CreateDirectory(TempPath);
        Directory.CreateDirectory(RecycledPath);
    }

    public string GetReferenceFolderPath(SpectralReference.ReferenceType referenceType, SpectralReferenceQuality.ReferenceState referenceState)
    {
        // Every non-Good state shares one "Error" folder whatever the reference type; Good
        // references go to a folder named after the type.
        var referenceFolderPath = Path.Combine(ReferencesPath, referenceState == SpectralReferenceQuality.ReferenceState.Good ? referenceType.ToString() : "Error");
        Directory.CreateDirectory(referenceFolderPath);
        return referenceFolderPath;
    }

    public virtual void PrintWorkspacePath()
    {
        Logger.Info($"Using custom workspace path: (\"{WsPath}\")");
    }

    public void VerifyWorkspacePath()
    {
        // The workspace counts as valid only when the properties file exists in its root.
        if (!File.Exists(Path.Combine(WsPath, "BreezeProperties.xml")))
            throw new CodedException("Invalid workspace, " + WsPath + "/BreezeProperties.xml not found");
    }

}
