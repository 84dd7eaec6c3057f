/*
 * Runs a Sony still camera as a line-scan Camera: each photo is downloaded to disk, read with
 * OpenCV and replayed row by row as frames of three colour bands. Initialize picks and connects
 * the camera, disables live view, sets where pictures are saved and downloads the settings file.
 * Each scan then runs PreCaptureFrames, which allocates and pins the frame buffer, then
 * CaptureFrame, which takes a picture and emits rows through OnFrameCallback, then
 * PostCaptureFrames, which unpins the buffer. SDK callbacks set flags and fields that the blocking
 * methods wait on, so each of those methods clears its flag before it triggers the camera. With
 * UseServerCameraForTest set, no camera is opened and TakePicture copies a bundled test image
 * instead.
 */
using NLog;
using OpenCvSharp;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Client.Core;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Sony.SCRSDK;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace Jallavia.Hardware.Sony;

public class SonyCamera : Camera, ICameraDevice
{
    private readonly SonyLibHandle _sonyLibraryHandle;
    private bool _isDisposed;
    private bool _useServerCameraForTest;

    /// <summary>
    /// Null until Connect. Its Handle supplies the raw pointer passed to every SDK call in this
    /// class.
    /// </summary>
    private CameraConnection _cameraConnection;

#pragma warning disable S2743 // Save Sony buffers from garbage collection
    /// <summary>
    /// Holds one frame: ImageHeight (3) band lines of ImageWidth samples each. It stays pinned by
    /// _pinnedDataBuffer from PreCaptureFrames until PostCaptureFrames.
    /// </summary>
    private DataBuffer _resultFrameDataBuffer;
    private GCHandle _pinnedDataBuffer;
#pragma warning restore S2743 // Save Sony buffers from garbage collection
    private bool _rotateImage;

    /// <summary>
    /// Picture rows dropped from the top and bottom; they shrink ImageLines. For example, 10 and 20
    /// give 6336 - 30 = 6306 lines.
    /// </summary>
    private int _numberOfFrameToSkipStart = 0;
    private int _numberOfFrameToSkipEnd = 0;

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
    private readonly string _settingsStorageFolder = Path.Join(BreezePaths.BreezeSonyFolderPath, "SonyCameraSettings");
    private readonly string _pictureStorageFolder = Path.Join(BreezePaths.BreezeSonyFolderPath, "SonyCameraPictures");
    private readonly string _pictureStorageFilePrefix = "CAPTURED_IMAGE_";
    /// <summary>
    /// Temporary copy of the latest picture, returned by GetPostSnapShotCaptureFile after the
    /// downloaded file is deleted.
    /// </summary>
    private string _lastImage = string.Empty;

    private string DeviceType { get; set; } = "";
    public CrDevicePropertyCode[] LastChangedCodes { get; private set; } = [];
    public string LastDownloadedImageFilePath { get; protected set; } = string.Empty;
    public string LastDownloadedSettingsFilePath { get; private set; } = string.Empty;
    public bool IsConnected { get; private set; }
    public bool HasError { get; private set; }
    public bool ArePropertiesReady { get; private set; }
    public bool HasCapturedImage { get; private set; }
    public bool HasDownloadedImage { get; protected set; }
    public bool HasDownloadedSettingsFile { get; private set; }

    public SonyCamera(IRuntime runtime)
        : base(runtime)
    {
        _sonyLibraryHandle = SonyLibHandle.OpenLibHandle();
        Directory.CreateDirectory(_pictureStorageFolder);
        Directory.CreateDirectory(_settingsStorageFolder);
        CleanUpOldPictures();
    }

    public override float IntegrationTime
    {
        // TakePicture divides this by 1000 and holds the shutter that many milliseconds: 2000000 /
        // 1000 = 2000 ms. The setter discards any value.
        get => 2000000f;
        set { }
    }
    public override float FrameRate { get; set; }
    public override int ImageWidth => 9504;
    /// <summary>
    /// Each emitted frame holds the three colour bands of a single picture row, so the height is
    /// the band count, not the picture height.
    /// </summary>
    public override int ImageHeight => 3;
    public override int ImageLines => 6336 - _numberOfFrameToSkipStart - _numberOfFrameToSkipEnd;
    public override string? Wavelengths => "450;530;600";
    public override float MaxSignal => 255;
    public override float Temperature => 50f;
    public override DataSize DataSize => DataSize.UInt16Size;
    public override Interleave Interleave => Interleave.BandInterleaveByLine;
    public override string? GetName => "Sony Camera";
    public override string? GetCameraType => this.DeviceType;
    public override CameraCaptureType Type => CameraCaptureType.SensorCapture;
    public override string? RgbBands => "2;1;0";
    /// <summary>
    /// True only in the Shutter state; OpenShutter, TakingWhiteReference and any other state count
    /// as open.
    /// </summary>
    public override bool Shutter => State == StateType.Shutter;
    public override bool HasReference => false;
    public StateType State { get; set; }

    public override void OpenShutter()
    {
        this.State = StateType.OpenShutter;
    }

    public override void CloseShutter()
    {
        this.State = StateType.Shutter;
    }

    public override void OnTakeWhiteReference()
    {
        this.State = StateType.TakingWhiteReference;
    }

    public override void OnWhiteReferenceTaken()
    {
        this.State = StateType.OpenShutter;
    }

    public override int? WhiteReferenceFrameCountOverride => 1;
    public override int? DarkReferenceFrameCountOverride => 1;

    /// <summary>
    /// Each item reads "Model (s/n: Serial)". Initialize later selects the camera whose serial
    /// number appears in this text.
    /// </summary>
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
    {
        if (arguments.GetValueBool("UseServerCameraForTest", false))
            return new CameraTypeItem[1] { new("DummySonyCamera") };

        using SonyLibHandle lib = SonyLibHandle.OpenLibHandle();
        return
            lib.Lib.ListDetectedCameras()
                .Select(cam => new CameraTypeItem($"{cam.Model} (s/n: {cam.SerialNumber})"))
                .ToArray();
    }

    public List<SonyCameraDeviceInfo> ListDetectedCameras()
    {
        return _sonyLibraryHandle.Lib.ListDetectedCameras();
    }

    /// <summary>
    /// Logs a failed delete instead of throwing, so startup cleanup and capture go on.
    /// </summary>
    private static void TryToDelete(string filePath)
    {
        try
        {
            File.Delete(filePath);
        }
        catch (Exception ex)
        {
            Logger.Warn($"Failed to delete old SonyCamera snapshot file at {filePath}. Exception: {ex.Message}");
        }
    }

    /// <summary>
    /// Removes pictures left from earlier runs so that stale files do not pile up in the picture
    /// folder.
    /// </summary>
    private void CleanUpOldPictures()
    {
        foreach (var filePath in Directory.EnumerateFiles(_pictureStorageFolder, "*.JPG"))
            TryToDelete(filePath);
    }

    public void Connect(string id)
    {
        // One instance holds one connection; a second Connect throws instead of replacing it.
        if (this._cameraConnection != null)
        {
            throw new ApplicationException("Please don't recycle SonyCamera objects");
        }

        try
        {
            this._cameraConnection = new CameraConnection(
                id,
                this._cameraEvents_OnPropertyChanged,
                this._cameraEvents_OnPropertyChangedCodes,
                this._cameraEvents_OnCompleteDownload,
                this._cameraEvents_OnWarning,
                this._cameraEvents_OnError);
        }
        catch (CameraConnection.ConnectionFailedException e) when (e.MayRetry)
        {
            // Retry once
            this._cameraConnection = new CameraConnection(
                id,
                this._cameraEvents_OnPropertyChanged,
                this._cameraEvents_OnPropertyChangedCodes,
                this._cameraEvents_OnCompleteDownload,
                this._cameraEvents_OnWarning,
                this._cameraEvents_OnError);
        }

        // Wait for properties...
        Waiting.WaitRoughlyUntil(
            cam => cam.ArePropertiesReady,
            this,
            TimeSpan.FromSeconds(5),
            "Camera Properties Ready");
    }

    /// <summary>
    /// Test mode returns before any SDK call, so _cameraConnection stays null.
    /// </summary>
    public override void Initialize(CommandArgs arguments)
    {
        _useServerCameraForTest = arguments.GetValueOrDefault<bool>("UseServerCameraForTest");

        if (_useServerCameraForTest)
        {
            return;
        }

        List<SonyCameraDeviceInfo> desiredCameras = _sonyLibraryHandle.Lib.ListDetectedCameras();

        if (desiredCameras.Count == 0)
            throw new ApplicationException($"No Sony Cameras are physically attached.");

        var desiredCameraType = arguments.GetValueOrDefault<string>("CameraType");
        // Takes the first detected camera whose serial number appears in the CameraType text. If
        // none matches, First throws.
        var desiredCamera = desiredCameras.First(cam => desiredCameraType.Contains(cam.SerialNumber));

        // Connect must come first, because the steps below use the connection's handle.
        Connect(desiredCamera.Id);

        this.DeviceType = desiredCamera.Model;
        this.SerialNo = desiredCamera.SerialNumber;
        this._rotateImage = arguments.GetValueBool("RotateImage", false);
        CreateMissingFolders();
        DisableLiveView();
        InitializeSaveInfo();
        DownloadSettingsFile();

        // These are read last, so ImageLines reflects the trimming only after Initialize
        // completes.
        this._numberOfFrameToSkipStart = arguments.GetValueInt("NumberOfFrameToSkipStart", 0);
        this._numberOfFrameToSkipEnd = arguments.GetValueInt("NumberOfFrameToSkipEnd", 0);
    }

    public void CreateMissingFolders()
    {
        Directory.CreateDirectory(BreezePaths.BreezeSonyFolderPath);
        Directory.CreateDirectory(this._settingsStorageFolder);
        Directory.CreateDirectory(this._pictureStorageFolder);
    }

    /// <summary>
    /// Downloads then land under _pictureStorageFolder, named with the prefix and numbered from 1.
    /// OnCompleteDownload treats a file as a picture by that folder prefix.
    /// </summary>
    public void InitializeSaveInfo()
    {
        _sonyLibraryHandle.Lib.SetSaveInfo(
            this._cameraConnection.Handle.Get(),
            this._pictureStorageFolder,
            this._pictureStorageFilePrefix,
            1);
    }

    public DeviceProperty[] GetAllDeviceProperties()
    {
        // Get all properties
        // The Sony API docs tell us to only query actual supported device capabilities otherwise they will not function,
        //  but this gives us a way to discover what we can do
        var allProps = Enum.GetValues<CrDevicePropertyCode>();
        return _sonyLibraryHandle.Lib.GetDeviceProperties(this._cameraConnection.Handle.Get(), allProps);
    }

    public int GetBatteryPercentageRemaining()
    {
        CrDevicePropertyCode[] batteryRemainToQuery = [CrDevicePropertyCode.CrDeviceProperty_BatteryRemain];
        var props = _sonyLibraryHandle.Lib.GetDeviceProperties(this._cameraConnection.Handle.Get(), batteryRemainToQuery);
        // The value of the first returned property is cast to int as the percentage.
        return (int)props[0].Value;
    }

    public DeviceProperty[] GetWholeBatteryStatus()
    {
        CrDevicePropertyCode[] batteryRemainToQuery = [
            CrDevicePropertyCode.CrDeviceProperty_BatteryLevel,
            CrDevicePropertyCode.CrDeviceProperty_BatteryRemain,
            CrDevicePropertyCode.CrDeviceProperty_BatteryRemainDisplayUnit,
            CrDevicePropertyCode.CrDeviceProperty_BatteryRemainingInMinutes,
            CrDevicePropertyCode.CrDeviceProperty_BatteryRemainingInVoltage,
            CrDevicePropertyCode.CrDeviceProperty_SecondBatteryLevel,
            CrDevicePropertyCode.CrDeviceProperty_SecondBatteryRemain,
            CrDevicePropertyCode.CrDeviceProperty_TotalBatteryLevel,
            CrDevicePropertyCode.CrDeviceProperty_TotalBatteryRemain];
        return _sonyLibraryHandle.Lib.GetDeviceProperties(this._cameraConnection.Handle.Get(), batteryRemainToQuery);
    }

    public DeviceProperty GetDriveMode()
    {
        CrDevicePropertyCode[] modeToQuery = [CrDevicePropertyCode.CrDeviceProperty_DriveMode];
        var props = _sonyLibraryHandle.Lib.GetDeviceProperties(this._cameraConnection.Handle.Get(), modeToQuery);
        // First throws if the SDK returns no property.
        return props.First();
    }

    public void SetDriveMode(CrDriveMode mode)
    {
        // Cleared first, so the wait below needs a property-changed event that follows this
        // change.
        this.ArePropertiesReady = false;
        this._sonyLibraryHandle.Lib.SetDeviceProperty(
            this._cameraConnection.Handle.Get(),
            CrDevicePropertyCode.CrDeviceProperty_DriveMode,
            CrDataType.CrDataType_UInt32,
            (uint)mode);
        // Wait for the ready state
        Waiting.WaitRoughlyUntil(
            cam => cam.ArePropertiesReady,
            this,
            TimeSpan.FromSeconds(10),
            "Camera SetDrive Properties Ready");
        // Also waits until the latest changed-code list names DriveMode, which is more specific
        // than the general ready flag.
        Waiting.WaitRoughlyUntil(
            cam => cam.LastChangedCodes.Contains(CrDevicePropertyCode.CrDeviceProperty_DriveMode),
            this,
            TimeSpan.FromSeconds(10),
            "Camera DriveMode Property Ready");
    }

    /// <summary>
    /// Switches live view off through a device setting, not a device property.
    /// </summary>
    public void DisableLiveView()
    {
        this._sonyLibraryHandle.Lib.SetDeviceSetting(
            this._cameraConnection.Handle.Get(),
            SettingKey.Setting_Key_EnableLiveView,
            CrDeviceSetting.CrDeviceSetting_Disable);
    }

    public void PushShutterButtonDown()
    {
        this._sonyLibraryHandle.Lib.ShutterButtonDown(this._cameraConnection.Handle.Get());
    }

    public void LetShutterButtonUp()
    {
        this._sonyLibraryHandle.Lib.ShutterButtonUp(this._cameraConnection.Handle.Get());
    }

    public virtual void TakePicture()
    {
        // The test image comes from TestImages under the working directory and overwrites any
        // earlier dummy picture.
        if (this._useServerCameraForTest)
        {
            var baseDir = Directory.GetCurrentDirectory();
            var renamedImageFilePath = Path.Join(this._pictureStorageFolder, $"dummy_sony_picture.jpg");
            File.Copy(baseDir + "\\TestImages\\CAPTURED_IMAGE_00001.JPG", renamedImageFilePath, true);
            this.HasDownloadedImage = true;
            this.LastDownloadedImageFilePath = renamedImageFilePath;
            return;
        }

        Logger.Info("Taking picture");
        // Flags are reset before pressing, so the waits below only accept events from this shot.
        this.HasDownloadedImage = false;
        this.HasCapturedImage = false;
        this.LastDownloadedImageFilePath = string.Empty;
        PushShutterButtonDown();
        //When you use the camera's bulb function, waiting time is required after pressing the shutter button.
        Waiting.WaitPrecisely(TimeSpan.FromMilliseconds(this.IntegrationTime / 1000f));
        // Releasing ends the bulb exposure after IntegrationTime / 1000 ms, which is 2000 ms by
        // default.
        LetShutterButtonUp();
        // Set by OnWarning when the camera reports CrWarning_Exposure_Started.
        Waiting.WaitRoughlyUntil(
            cam => cam.HasCapturedImage,
            this,
            TimeSpan.FromSeconds(10),
            "Camera Image Capture");

        // Set by OnCompleteDownload once the picture file is under the picture folder.
        Waiting.WaitRoughlyUntil(
            cam => cam.HasDownloadedImage,
            this,
            TimeSpan.FromSeconds(10),
            "Camera Image File Download");
    }

    public override void WaitUntilIgnoredFrames()
    {
    }

    public void DownloadSettingsFile()
    {
        // The UTC timestamp keeps names from repeating within the same second. The
        // DOWNLOADED_SETTINGS prefix is what OnCompleteDownload matches.
        var timeString = DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ", CultureInfo.InvariantCulture);
        this.HasDownloadedSettingsFile = false;
        _sonyLibraryHandle.Lib.DownloadSettingsFile(
            this._cameraConnection.Handle.Get(),
            _settingsStorageFolder,
            "DOWNLOADED_SETTINGS_" + timeString + ".DAT");
        Waiting.WaitRoughlyUntil(
            cam => cam.HasDownloadedSettingsFile,
            this,
            TimeSpan.FromSeconds(30),
            "Camera Settings File Download");
    }

    public void UploadSettingsFile(string filePath)
    {
        _sonyLibraryHandle.Lib.UploadSettingsFile(
            this._cameraConnection.Handle.Get(),
            filePath);
    }

    public override void PreCaptureFrames()
    {
        // Size is ImageWidth * 3 * (int)DataSize bytes, so each band occupies ImageWidth *
        // DataSize consecutive bytes.
        this._resultFrameDataBuffer = new DataBuffer(this.ImageWidth * ImageHeight * (int)DataSize);
        // Pinned so the array cannot move while frames are handed out. PostCaptureFrames must free
        // this handle.
        this._pinnedDataBuffer = GCHandle.Alloc(this._resultFrameDataBuffer.Data, GCHandleType.Pinned);
        if (State == StateType.TakingWhiteReference)
        {
            // For a white reference, every 16-bit sample is preset to MaxSignal; on a
            // little-endian machine 255 becomes the bytes FF 00.
            var maxSignalBuffer = BitConverter.GetBytes((short)MaxSignal);
            for (var i = 0; i < this._resultFrameDataBuffer.Data.Length; i += 2)
            {
                this._resultFrameDataBuffer.Data[i] = maxSignalBuffer[0];
                this._resultFrameDataBuffer.Data[i + 1] = maxSignalBuffer[1];
            }
        }

        this.FrameNumber = 0;
    }

    public override void CaptureFrame()
    {
        // Does nothing unless the shutter is open, so a white-reference pass emits no frames here.
        if (State != StateType.OpenShutter)
            return;
        // Skips only when a motor exists and reports that position 0 is not reached; without a
        // motor, capture proceeds.
        if (this.CurrentMotor?.IsPositionReached(this, 0) == false)
            return;

        TakePicture();
        // ImRead loads the pixels into memory, so the file can be copied and deleted below while
        // cvImage is still used.
        using var cvImage = Cv2.ImRead(this.LastDownloadedImageFilePath);

        _lastImage = FileHelper.CopyToTempFile(this.LastDownloadedImageFilePath);
        TryToDelete(this.LastDownloadedImageFilePath);

        if (this._rotateImage)
        {
            // FlipMode.XY flips both axes, turning the picture 180 degrees.
            Cv2.Flip(cvImage, cvImage, FlipMode.XY);
        }

        // Data rows in memory may be byte-padded to a multiple of 4 bytes. Padding is not, however,
        // guaranteed by the library.
        var rowSize = (int)cvImage.Step();

        // Emission starts after the skipped top rows.
        int row = this._numberOfFrameToSkipStart;
        // Clamped to 6336, then trimmed by the bottom skip. With no skips and a 6336-row picture,
        // rows 0 to 6335 are sent, which is 6336 frames and equals ImageLines.
        int endRow = Math.Min(6336, cvImage.Rows) - this._numberOfFrameToSkipEnd;
        WriteImageLineToBuffer(cvImage, row, rowSize, this._resultFrameDataBuffer);
        row++;
        // The frame is sent before the row check, so each written row is sent once, including the
        // last. The loop also stops early when the callback returns false. At least one frame is
        // always sent.
        while (OnFrameCallback.OnFrame(
                   this._resultFrameDataBuffer,
                   PrecisionTime.UtcTicks,
                   this.FrameNumber++,
                   this._resultFrameDataBuffer.DataSize,
                   50f)
               && row < endRow)
        {
            WriteImageLineToBuffer(cvImage, row, rowSize, this._resultFrameDataBuffer);
            row++;
        }

        // Signals the motor only if the state is still OpenShutter after the frames are sent.
        if (State == StateType.OpenShutter)
            this.CurrentMotor?.SignalMovement();
    }

    protected unsafe void WriteImageLineToBuffer(in Mat cvImage, int row, int rowSize,
        DataBuffer resultFrameDataBuffer)
    {
        // A picture smaller than ImageWidth x 6336 fills only its own rows and columns; the rest
        // of the buffer keeps its earlier contents.
        if (row >= cvImage.Rows)
            return;
        // Step is the real byte length of a row, padding included, so row offsets stay right even
        // if rows are padded.
        var startingPointInBytes = (byte*)cvImage.Data + (row * rowSize);
        // Byte distance between consecutive band lines in the buffer.
        var depthBand = (int)this.DataSize * this.ImageWidth;
        var width = Math.Min(this.ImageWidth, cvImage.Cols);
        fixed (byte* currentByteBuffer = resultFrameDataBuffer.Data)
        {
            for (int x = 0; x < width; x++)
            {
                // Three second depth bands
                var cvPixel = (Vec3b*)(startingPointInBytes + x * sizeof(Vec3b));
                // Only the first byte of each sample is written; the second keeps whatever the
                // buffer held before.
                var i_depth = x * (int)this.DataSize;

                // OpenCV stores pixels as B, G, R, so bands 0, 1 and 2 receive blue, green and
                // red, matching RgbBands "2;1;0".
                currentByteBuffer[i_depth] = cvPixel->Item0;
                currentByteBuffer[depthBand + i_depth] = cvPixel->Item1;
                currentByteBuffer[2 * depthBand + i_depth] = cvPixel->Item2;
            }
        }
    }

    public override void PostCaptureFrames()
    {
        // Unpins the buffer allocated in PreCaptureFrames; calling this without a matching
        // PreCaptureFrames fails on an unallocated handle.
        _pinnedDataBuffer.Free();
        _resultFrameDataBuffer = null;
    }

    public override string GetPostSnapShotCaptureFile()
    {
        return this._lastImage;
    }

    private void _cameraEvents_OnError(object? sender, CameraEvents.ErrorEventArgs e)
    {
        Logger.Error($"Error from SonyCamera: {(int)e.Error} {e.Error}");
    }

    private void _cameraEvents_OnWarning(object? sender, CameraEvents.WarningEventArgs e)
    {
        // This warning is the capture signal TakePicture waits for; every other warning is only
        // logged.
        if (e.Warning == CrError.CrWarning_Exposure_Started)
        {
            this.HasCapturedImage = true;
        }
        else
        {
            Logger.Info($"Notification/warning from SonyCamera: {(int)e.Warning} {e.Warning}");
        }
    }

    /// <summary>
    /// A catch-all event that just tells us something changed.
    /// </summary>
    private void _cameraEvents_OnPropertyChanged(object? sender, EventArgs e)
    {
        // Any property change marks properties ready. Connect and SetDriveMode wait on this flag.
        this.ArePropertiesReady = true;
    }

    /// <summary>
    /// A catch-all event that tells us what properties changed.
    /// </summary>
    private void _cameraEvents_OnPropertyChangedCodes(object? sender, CameraEvents.PropertyChangedCodesEventArgs e)
    {
        this.LastChangedCodes = e.Properties;
    }

    /// <summary>
    /// A callback to handle when this camera has completed downloading a captured image file to disk.
    /// </summary>
    private void _cameraEvents_OnCompleteDownload(object? sender, CameraEvents.CompleteDownloadEventArgs e)
    {
        // Sorts a finished download by its path prefix: settings files first, then anything under
        // the picture folder.
        if (e.FileName.StartsWith(Path.Join(this._settingsStorageFolder, "DOWNLOADED_SETTINGS")))
        {
            this.HasDownloadedSettingsFile = true;
            this.LastDownloadedSettingsFilePath = e.FileName;
        }
        else if (e.FileName.StartsWith(this._pictureStorageFolder))
        {
            this.HasDownloadedImage = true;
            this.LastDownloadedImageFilePath = e.FileName;
        }
        else
        {
            // Thrown from inside the SDK callback for any file outside both folders.
            throw new ApplicationException("Unexpected file downloaded by SonyCamera: " + e.FileName);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Guarded so repeated Dispose calls release the connection and library only once.
        if (!this._isDisposed)
        {
            this._isDisposed = true;

            if (disposing)
            {
                // The connection is disposed before the library handle it depends on.
                this._cameraConnection?.Dispose();
                _sonyLibraryHandle.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
