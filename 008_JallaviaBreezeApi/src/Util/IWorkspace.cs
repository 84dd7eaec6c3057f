using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util;

/// <summary>
/// Entry point to settings, workflows, references and storage paths. Disposing it releases the
/// workspace.
/// </summary>
public interface IWorkspace : IDisposable
{
    /// <summary>
    ///     Get the runtime setting settings instance
    /// </summary>
    RuntimeSettings RuntimeSettings { get; }

    /// <summary>
    /// Removes a workflow identified by its id.
    /// </summary>
    void DeleteWorkflow(string workflowId);

    /// <summary>
    ///     Reload the workspace to dispose of any cached data, e.g. objects such as FunctionTrees,
    ///     requiring a reload from file
    /// </summary>
    void Reload();

    /// <summary>
    ///     Get the measurement settings instance.
    /// </summary>
    MeasurementSettings MeasurementSettings { get; }

    /**Get the multi camera settings instance.*/
    MultiCameraSettings CameraSettings { get; }

    /**Get the sample mover settings instance.*/
    SampleMoverSettings SampleMoverSettings { get; }

    /// <summary>
    ///     Write a spectral reference to file located in the 'RootPath' sub-folder (serial nr)
    ///     The filepath is determined by the type and including the timestamp when it was created.
    ///     Note that any other references of the same type are not deleted
    /// </summary>
    /// <param name="camera"> The camera used when retrieving the spectral image, used to determine the serial number </param>
    /// <param name="reference"> The reference image that should be saved </param>
    /// <returns> The file path to the saved reference file </returns>
    string WriteReferenceToFile(ICamera camera, SpectralReference reference);

    /// <summary>
    ///     Get the reference file path for a given <see cref="SpectralReference.ReferenceType" />.
    /// </summary>
    string GetReferenceFilePath(SpectralReference.ReferenceType referenceType, SpectralReferenceQuality.ReferenceState referenceState = SpectralReferenceQuality.ReferenceState.Good);

    /// <summary>
    /// Checks the workspace path and prints it.
    /// </summary>
    void VerifyAndPrintWorkspacePath();
    
    /// <summary>
    ///     Get a specific workflow, either from cache (in-memory) or load from disk.
    /// </summary>
    RtWorkflow GetWorkflow(string workflowId);

    /// <summary>
    ///     Get a list of all available workflows
    /// </summary>
    List<RtWorkflow> GetWorkflows(bool includeTestWorkflows);

    /// <summary>
    /// Folders the workspace uses for runtime data, references, the workspace itself, temporary
    /// files and recycled items.
    /// </summary>
    string RuntimePath { get; }
    string ReferencesPath { get; }
    string WsPath { get; }
    string TempPath { get; }
    string RecycledPath { get; }
}
