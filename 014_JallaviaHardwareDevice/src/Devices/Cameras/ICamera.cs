/*
 * Declares what every camera driver exposes to the rest of the device layer: frame geometry and
 * data format, exposure and binning settings, reference and shutter handling, motor
 * synchronization and capture control. Capture hands frames to a caller-supplied action as
 * PixelLineWithTimestamp objects. IsCapturing, WaitWhileCapturing, StopCapture and the
 * ManualResetEventSlim passed to Capture give callers the means to follow or end a running
 * capture.
 */
using System.Collections.Generic;
using System.Threading;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Hardware.Device.Devices.Cameras
{
    // Important for methods that are not synchronous, i.e, their outcome is not immediate. Common examples are
    // Initialize, Start, Stop, Restart and anything along those lines. Especially if there's a need to wait for certain
    // states or flags to become effective, the time to wait should be configured and sufficient for these with
    // some safety margin.
    public interface ICamera
    {
        string AllWavelengths { get; }

        int BaseLineOffset { get; set; }

        /// <summary>
        /// ZalneTiaHeader is the header type that ZalneTiaHelper compares, reads and turns into
        /// description text.
        /// </summary>
        ZalneTiaHeader BinaryHeader { get; set; }

        int BinningSpatial { get; set; }

        int BinningSpectral { get; set; }

        ByteOrder ByteOrder { get; }

        int CameraId { get; set; }

        int? DataIgnoreValue { get; set; }

        bool CameraPushesFrames { get; set; }

        DataSize DataSize { get; }

        string DeviceName { get; }

        float FieldOfView { get; set; }

        bool FlipPixels { get; set; }

        string FormattedCameraType { get; }

        long FrameNumber { get; set; }

        int FrameNumberOffset { get; set; }

        float FrameRate { get; set; }

        int FramesToAverage { get; set; }

        string GetCameraType { get; }

        string GetName { get; }

        bool HasIGenSettings { get; }

        bool HasReference { get; }

        int ImageHeight { get; }

        int ImageLines { get; }

        int ImageWidth { get; }

        float IntegrationTime { get; set; }

        Interleave Interleave { get; }

        float MaxFrameRate { get; }

        int MaxLag { get; set; }

        float MaxSignal { get; }

        bool NormalizeMin { get; }

        float Offset { get; set; }

        string ReadoutTime { get; }

        string ReferenceTargetFile { get; set; }

        string ReferenceTargetValues { get; }

        RtReferenceTarget ReflectanceTarget { get; set; }

        string ReMatrix { get; }

        string RgbBands { get; set; }

        string SerialNo { get; }

        int SessionId { get; }

        bool ShouldStopCapture { get; set; }

        bool ShowLogger { get; set; }

        bool Shutter { get; }

        int ShutterWaitMs { get; set; }

        string SpatialROI { get; set; }

        string SpectralROI { get; set; }

        bool Stable { get; }

        bool Streaming { get; set; }

        float Temperature { get; }

        /// <summary>
        /// Compare Type by value: names such as Area, TopView and Conventional are aliases of
        /// Snapshot, and Line and LineScanner are aliases of Linescan.
        /// </summary>
        CameraCaptureType Type { get; }

        string Uid { get; }

        string Warnings { get; set; }

        string WavelengthFile { get; set; }

        string Wavelengths { get; }

        void AddSpecificProperties(MetaDictionary dictionary);

        /// <summary>
        /// The parameters line up with OnFrameCallback's constructor arguments and its
        /// IsReferenceCapture property. Despite its name, captureStartedbool is a
        /// ManualResetEventSlim, not a bool.
        /// </summary>
        void Capture(System.Action<PixelLineWithTimestamp> action, int frameCount, ManualResetEventSlim captureStartedbool,
            bool ignoreFrames = false, bool isReferenceCapture = false);

        void CaptureFrame();

        void ClearBuffers();

        void CloseShutter();

        /// <summary>
        /// DataTypeSettings is nested in the Camera class, so this interface refers back to that
        /// class.
        /// </summary>
        Camera.DataTypeSettings GetDataTypeSettings(string propName);

        bool HasIgnoredFrames();

        /// <summary>
        /// Compare OnFrameCallback, whose IgnoreFrameCount counts every frame it drops: frames
        /// dropped while ignoring is on, frames past the limit and frames without data.
        /// </summary>
        int IgnoredFramesCount { get; set; }

        void Initialize(CommandArgs arguments);

        bool IsCapturing();

        bool IsXrayCamera();

        void OnTakeWhiteReference();

        void OnWhiteReferenceTaken();

        void OpenShutter();

        void PostCaptureFrames();

        void PreCaptureFrames();

        void PreCaptureWarmup(IBreezeProgress progress);

        string GetPostSnapShotCaptureFile();

        void SetMotorForScan(MotorDriver motor);

        void SetMotorType(string type);

        void StopCapture(CancellationToken? token = null);

        void StopIgnoringFrames();

        void SynchronizeWithMotor(MotorDriver motor, float startPosition);

        Time TimeOut(long frames, bool ignoreFrames = false);

        string ToString();

        bool WaitForCameraToReachStartPosition(MotorDriver motor, float startPosition);

        void WaitUntilIgnoredFrames();

        void WaitWhileCapturing(CancellationToken? token = null);

        string FrameDataFormat();

        string BadPixels { get; }

        string TelopsCameraCalibrationStatus { get; }

        void DisableWaits();

        void EnableWaits();

        List<CameraRuntimeEvent> RuntimeEventsToMonitorAndPublish { get; }

        int? WhiteReferenceFrameCountOverride { get; }

        int? DarkReferenceFrameCountOverride { get; }

        string MeasurementName { get; set; }

        string SetFilePath { get; }

        string ImageOption { get; }
    }
}
