/*
 * Controls a color Ethernet camera through the Peak API and turns its Bayer images into planar
 * three-band frames for the host Camera pipeline. Initialize finds the device whose serial ends
 * the CameraType argument and opens it for control. It wraps the device's node map in a
 * NodeMapService, and Configure then writes the user set, region of interest, trigger and gain
 * values; most properties after that read or write device nodes live. A capture runs
 * PreCaptureFrames, which sizes and pins the output buffer and starts the stream, then repeated
 * CaptureFrame calls, then PostCaptureFrames, which undoes that setup. CaptureFrame converts each
 * filled buffer with OpenCV in snapshot mode, giving one frame per image row, or with an inline
 * two-row conversion in line scan mode, and hands the shared output buffer to OnFrameCallback.
 * State takes the place of a shutter and decides whether camera data reaches that buffer, while
 * reconnect events rebuild the node map and stream buffers.
 */
using System;
using Jallavia.Hardware.Device;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using DorleMex.Peak.API;
using Jallavia.Hardware.Device.Devices.Motors;
using Jallavia.Hardware.Device.Diagnostic;
using OpenCvSharp;
using Buffer = DorleMex.Peak.API.Core.Buffer;
using DataStream = DorleMex.Peak.API.Core.DataStream;
using DeviceAccessType = DorleMex.Peak.API.Core.DeviceAccessType;
using DeviceDescriptor = DorleMex.Peak.API.Core.DeviceDescriptor;
using AcquisitionStartMode = DorleMex.Peak.API.Core.AcquisitionStartMode;
using AcquisitionStopMode = DorleMex.Peak.API.Core.AcquisitionStopMode;
using DataStreamFlushMode = DorleMex.Peak.API.Core.DataStreamFlushMode;
using DeviceReconnectInformation = DorleMex.Peak.API.Core.DeviceReconnectInformation;

namespace Jallavia.Hardware.IDS;

public class IDSCamera : Camera, ICameraDevice
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Set once by Dispose, so a second call does not release the device or unsubscribe the
    /// reconnect handler again.
    /// </summary>
    private bool _isDisposed;

    /// <summary>
    /// Bytes per pixel in each output plane, so a plane is twice the image width; the converters
    /// write only the first byte of each pair. For a 640-pixel row a plane is 1280 bytes.
    /// </summary>
    private const int DataSizeInt = 2;

    /// <summary>
    /// Wraps the remote device's first node map; it is rebuilt whenever the device is opened again
    /// (Initialize, ReInitialize, reconnect), so properties always address the current device
    /// object.
    /// </summary>
    private INodeMapService _nodeMapService;

    /// <summary>
    /// Set only between PreCaptureFrames and PostCaptureFrames; while it is null CaptureFrame
    /// returns at once.
    /// </summary>
    private DataStream _dataStream;
    private DorleMex.Peak.API.Core.Device _device;

    /// <summary>
    /// Obtained in GetDeviceDescriptor and carries the reconnect event this class subscribes to,
    /// which is why cleanup unsubscribes before disposing it.
    /// </summary>
    private DeviceManagerHolder _deviceManagerHolder;
    /// <summary>
    /// Output frame of three planes (blue, green, red), each _dataWidth bytes long, passed to
    /// OnFrameCallback for every emitted line.
    /// </summary>
    private DataBuffer _resultFrameDataBuffer;
    /// <summary>
    /// Keeps the output array at a fixed address from PreCaptureFrames, which allocates the handle,
    /// until PostCaptureFrames frees it.
    /// </summary>
    private GCHandle _pinnedDataBuffer;

    private CameraCaptureType _captureType;
    /// <summary>
    /// Demosaiced BGR image for snapshot mode, sized ImageLines by ImageWidth and reused for every
    /// captured buffer.
    /// </summary>
    private Mat _rgbImage;
    private Mat _lineScanImage;

    /// <summary>
    /// Cached in PreCaptureFrames so the per-frame loops match the allocated buffers and do not
    /// query the device on every pixel.
    /// </summary>
    private int _imageWidth;
    private int _rgbImageHeight;
    private int _dataWidth;
    /// <summary>
    /// Last space-separated token of the CameraType argument, which matches the "S/N: serial"
    /// ending of the strings GetAvailableDevices builds.
    /// </summary>
    private string _cameraId;

    public override bool HasIGenSettings => true;

    public override bool NormalizeMin => false;

    public override DataSize DataSize => (DataSize)DataSizeInt;

    public override bool HasReference => false;

    /// <summary>
    /// Configure raises this to the device maximum and only logs a warning if that fails.
    /// </summary>
    public int GevScpsPacketSize
    {
        get => _nodeMapService.GetValueInt("GevSCPSPacketSize");
        set => _nodeMapService.SetValue("GevSCPSPacketSize", value);
    }

    public override float IntegrationTime
    {
        get => _nodeMapService.GetValueFloat("ExposureTime");
        set => _nodeMapService.SetValue("ExposureTime", value);
    }

    public override float FrameRate
    {
        get => _nodeMapService.GetValueFloat("AcquisitionFrameRate");
        // The node depends on the mode: AcquisitionFrameRate for snapshots, AcquisitionLineRate
        // for line scan.
        set
        {
            var name = IsSnapShot ? "AcquisitionFrameRate" : "AcquisitionLineRate";
            _nodeMapService.SetValue(name, value);
        }
    }

    /// <summary>
    /// Holds the raw CameraType argument, so GetCameraType echoes the selected device string
    /// including its serial.
    /// </summary>
    private string DeviceType { get; set; } = "";

    public IDSCamera(IRuntime runtime) : base(runtime)
    {
    }

    /// <summary>
    /// Reads ReconnectEnable after Configure has tried to switch it on; a failed read counts as
    /// off, so the warning appears whenever the node is missing, unreadable or still false.
    /// </summary>
    private IEnumerable<string> GetIdsWarnings()
    {
        var warnings = new List<string>();

        var reconnectSuccess = false;
        try
        {
            reconnectSuccess = _nodeMapService.GetValueBool("ReconnectEnable");
        }
        catch (Exception e)
        {
        }

        if (!reconnectSuccess)
        {
            warnings.Add("No reconnect=Camera does not support automatic reconnect. This can cause interruptions.");
        }

        return warnings;
    }

    /// <summary>
    /// Read from the device on each access; after a spatial ROI is set this is the ROI width, not
    /// WidthMax.
    /// </summary>
    public override int ImageWidth => _nodeMapService.GetValueInt("Width");

    public override int ImageLines => _nodeMapService.GetValueInt("Height");

    /// <summary>
    /// Three bands per frame, matching the three planes of _resultFrameDataBuffer and the three
    /// Wavelengths entries.
    /// </summary>
    public override int ImageHeight => 3;

    public override string Wavelengths => "450;530;600";

    public override string SerialNo => _nodeMapService.GetValueString("DeviceSerialNumber");

    public override float Temperature => _nodeMapService.GetValueFloat("DeviceTemperature");

    public override float MaxSignal
    {
        get
        {
            // Samples are 8-bit, so 255 is the largest converted value; PreCaptureFrames writes it
            // into the buffer for white references.
            return 255.0f;
        }
    }

    public override Interleave Interleave => Interleave.Picture;

    public override string GetName => "IDS Camera";

    public override string GetCameraType => DeviceType;

    /// <summary>
    /// Band indices in red, green, blue order: red sits in plane 2, green in plane 1 and blue in
    /// plane 0 of each frame.
    /// </summary>
    public override string RgbBands => "2;1;0";

    // Analog
    public float AnalogGain
    {
        get => GetGain("AnalogAll");
        set => SetGain("AnalogAll", value);
    }

    public float DigitalAllGain
    {
        get => GetGain("DigitalAll");
        set => SetGain("DigitalAll", value);
    }

    public float DigitalRedGain
    {
        get => GetGain("DigitalRed");
        set => SetGain("DigitalRed", value);
    }

    public float DigitalGreenGain
    {
        get => GetGain("DigitalGreen");
        set => SetGain("DigitalGreen", value);
    }

    public float DigitalBlueGain
    {
        get => GetGain("DigitalBlue");
        set => SetGain("DigitalBlue", value);
    }

    /// <summary>
    /// GainSelector is shared device state, so the selector must be written right before Gain;
    /// another gain access in between would change the wrong gain.
    /// </summary>
    private void SetGain(string gainSelector, float value)
    {
        _nodeMapService.SetValue("GainSelector", gainSelector);
        _nodeMapService.SetValue("Gain", value);
    }

    /// <summary>
    /// Reading also rewrites GainSelector, so after a get the selected gain is the one just read.
    /// </summary>
    private float GetGain(string gainSelector)
    {
        _nodeMapService.SetValue("GainSelector", gainSelector);
        return _nodeMapService.GetValueFloat("Gain");
    }

    public bool TriggerMode
    {
        // Only the exact enum entry On counts as enabled; every other entry reads as false.
        get => _nodeMapService.GetCurrentEnumValue("TriggerMode") == "On";
        set => _nodeMapService.SetValue("TriggerMode", value ? "On" : "Off");
    }

    public float TriggerDelay
    {
        get => _nodeMapService.GetValueFloat("TriggerDelay");
        set => _nodeMapService.SetValue("TriggerDelay", value);
    }

    public float TriggerControlledExposureTimeMax
    {
        get => _nodeMapService.GetValueFloat("TriggerControlledExposureTimeMax");
        set => _nodeMapService.SetValue("TriggerControlledExposureTimeMax", value);
    }

    public float TriggerControlledExposureTimeMin
    {
        get => _nodeMapService.GetValueFloat("TriggerControlledExposureTimeMin");
        set => _nodeMapService.SetValue("TriggerControlledExposureTimeMin", value);
    }

    public string TriggerActivation
    {
        get => _nodeMapService.GetCurrentEnumValue("TriggerActivation");
        set => _nodeMapService.SetValue("TriggerActivation", value);
    }

    public string TriggerSource
    {
        get => _nodeMapService.GetCurrentEnumValue("TriggerSource");
        set => _nodeMapService.SetValue("TriggerSource", value);
    }

    public string TriggerSelector
    {
        get => _nodeMapService.GetCurrentEnumValue("TriggerSelector");
        set => _nodeMapService.SetValue("TriggerSelector", value);
    }

    public override int BinningSpatial
    {
        get => _nodeMapService.GetValueInt("BinningHorizontal");
        set
        {
            _nodeMapService.SetValue("BinningHorizontal", value);
        }
    }

    public override int BinningSpectral
    {
        get => _nodeMapService.GetValueInt("BinningVertical");
        set
        {
            _nodeMapService.SetValue("BinningVertical", value);
        }
    }

    public int OffsetY
    {
        get => _nodeMapService.GetValueInt("OffsetY");
        set => _nodeMapService.SetValue("OffsetY", value);
    }

    public override string SpatialROI
    {
        get
        {
            // The format is start-end with an exclusive end: OffsetX 100 and Width 640 give
            // "100-740", and the full sensor at offset 0 gives an empty string.
            var offsetX = _nodeMapService.GetValueInt("OffsetX");
            if (offsetX == 0 && ImageWidth == _nodeMapService.GetValueInt("WidthMax"))
            {
                return ""; //not set? all is in roi
            }

            return $"{offsetX}-{offsetX + ImageWidth}";
        }
        set
        {
            // Null or empty restores the full sensor width at offset 0.
            if (string.IsNullOrEmpty(value))
            {
                Logger.Debug("Clearing Spatial X ROI");
                _nodeMapService.SetValue("OffsetX", 0);
                _nodeMapService.SetValueMaximum("Width");
                return;
            }

            // A value without a dash gives a single number, so numbers[1] throws; a non-numeric
            // part makes int.Parse throw.
            var numbers = value.Split("-").Select(int.Parse).ToList();

            var beginning = numbers[0];
            var offsetSettings = _nodeMapService.GetDataTypeSettings("OffsetX");
            var increment = offsetSettings.Inc;
            // Example: with an increment of 4, a start of 100 passes and 102 is rejected before
            // any node is written.
            if (beginning % increment != 0)
            {
                throw new CodedException(CodedMessage.IDSError,
                    $"Starting X position must be in increments of {(int)increment}");
            }

            // For "100-740" the width is 640; only the width is compared with WidthMax here.
            var width = numbers[1] - beginning;
            var widthMax = _nodeMapService.GetValueInt("WidthMax");
            if (widthMax < width)
            {
                throw new CodedException(CodedMessage.IDSError,
                    $"Desired width of X ROI ({width}) is greater than max width ({widthMax})");
            }

            Logger.Debug($"Setting Spatial X ROI to {value} offsetX:{beginning} width:{width}");

            // The offset is reset to 0 first, so the new width fits below WidthMax, then Width is
            // written before the offset. The device bounds the offset by WidthMax minus the
            // current Width, so that limit comes from the new width.
            _nodeMapService.SetValue("OffsetX", 0);
            _nodeMapService.SetValue("Width", width);
            _nodeMapService.SetValue("OffsetX", beginning);
        }
    }

    public string SpatialROIY
    {
        get
        {
            // Same start-end format as SpatialROI, built on OffsetY and Height; Configure applies
            // it only in snapshot mode, because line scan fixes Height at 2.
            var offsetY = _nodeMapService.GetValueInt("OffsetY");
            if (offsetY == 0 && ImageLines == _nodeMapService.GetValueInt("HeightMax"))
            {
                return ""; //not set? all is in roi
            }

            return $"{offsetY}-{offsetY + ImageLines}";
        }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                Logger.Debug("Clearing Spatial Y ROI");
                _nodeMapService.SetValue("OffsetY", 0);
                _nodeMapService.SetValueMaximum("Height");

                return;
            }

            var numbers = value.Split("-").Select(int.Parse).ToList();

            var beginning = numbers[0];
            var offsetSettings = _nodeMapService.GetDataTypeSettings("OffsetY");
            var increment = offsetSettings.Inc;
            if (beginning % increment != 0)
            {
                throw new CodedException(CodedMessage.IDSError,
                    $"Starting Y position must be in increments of {(int)increment}");
            }

            var height = numbers[1] - beginning;

            var heightMax = _nodeMapService.GetValueInt("HeightMax");
            if (heightMax < height)
            {
                throw new CodedException(CodedMessage.IDSError,
                    $"Desired height of Y ROI ({height}) is greater than max Height ({heightMax})");
            }

            Logger.Debug($"Setting Spatial Y ROI to {value} offsetY:{beginning} height:{height}");

            // Same order as the X setter: the offset goes to 0 so the new height fits, then the
            // height is written, then the requested offset.
            _nodeMapService.SetValue("OffsetY", 0);
            _nodeMapService.SetValue("Height", height);
            _nodeMapService.SetValue("OffsetY", beginning);
        }
    }

    /// <summary>
    /// Each item reads "name S/N: serial", and Initialize later takes the last space-separated
    /// token as the serial.
    /// </summary>
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs _)
    {
        // Disposing the holder closes the library on every path once no camera holds it, so
        // listing devices neither leaves it open nor closes it under an open camera.
        using var closer = DeviceManagerHolder.GetInstance();
        var knownDeviceList = closer.DeviceManager.Devices();

        // DistinctBy keeps the first descriptor per serial number, so several descriptors for one
        // camera yield one item; double quotes in the interface name become single quotes.
        return knownDeviceList.Select(deviceDescriptor =>
            {
                string deviceName = deviceDescriptor.ParentInterface().DisplayName();
                string serialNumber = deviceDescriptor.SerialNumber();
                return (deviceName, serialNumber);
            }).DistinctBy(ds => ds.serialNumber)
            .Select(ds => $"{ds.deviceName.Replace('"', '\'')} S/N: {ds.serialNumber}")
            .Select(s => new CameraTypeItem(s)).ToArray();
    }

    /// <summary>
    /// Takes the place of a shutter: outside OpenShutter the converters skip writing, so frames
    /// carry whatever the buffer holds, which is the MaxSignal fill if WhiteReference was set
    /// before PreCaptureFrames.
    /// </summary>
    public StateType State { get; set; }
    public override bool Shutter => State == StateType.BlackReference;

    public override void OpenShutter()
    {
        State = StateType.OpenShutter;
    }

    public override void CloseShutter()
    {
        State = StateType.BlackReference;
    }

    public override void OnTakeWhiteReference()
    {
        State = StateType.WhiteReference;
    }

    public override void OnWhiteReferenceTaken()
    {
        State = StateType.OpenShutter;
    }

    /// <summary>
    /// One frame is enough for each reference, since in these states every frame carries the same
    /// buffer contents.
    /// </summary>
    public override int? WhiteReferenceFrameCountOverride => 1;
    public override int? DarkReferenceFrameCountOverride => 1;

    public override string FormattedCameraType =>
        _nodeMapService.GetValueString("DeviceFamilyName");

    /// <summary>
    /// Before Initialize the node map service is null, so callers get settings with NaN limits
    /// instead of an exception.
    /// </summary>
    public override DataTypeSettings GetDataTypeSettings(string propName)
    {
        return _nodeMapService?.GetDataTypeSettings(propName) ??
               new DataTypeSettings(false, float.NaN, float.NaN, float.NaN);
    }

    public override CameraCaptureType Type => _captureType;

    /// <summary>
    /// Unsubscribes before disposing the old holder; GetDeviceDescriptor then takes a new holder
    /// and subscribes again, leaving one handler registered. Any failure is logged and rethrown as
    /// a CodedException.
    /// </summary>
    public void ReInitialize()
    {
        try
        {
            //cleanup
            _deviceManagerHolder?.DeviceManager.DeviceReconnectedEvent -= OnDeviceReconnected;
            _deviceManagerHolder?.Dispose();
            _device?.Dispose();

            _device = GetDeviceDescriptor()
                .OpenDevice(DeviceAccessType.Control);

            _nodeMapService = new NodeMapService(this)
            {
                NodeMap = _device.RemoteDevice().NodeMaps()[0]
            };
        }
        catch (Exception e)
        {
            Logger.Warn(e, "Failed to reinitialize IDS peak");
            throw new CodedException(CodedMessage.IDSError, e);
        }
    }

    /// <summary>
    /// Logs the reconnect report, and only when the report is not successful does it reopen the
    /// node map and check the stream buffers.
    /// </summary>
    private void OnDeviceReconnected(object sender, DeviceDescriptor reconnectedDevice,
        DeviceReconnectInformation reconnectInformation)
    {
        Logger.Info("Reconnected-Device-Callback:\n" +
                    $"\tKey={reconnectedDevice.Key()}\n" +
                    $"\tReconnectSuccessful: {reconnectInformation.IsSuccessful()}\n" +
                    $"\tRemoteDeviceAcquisitionRunning: {reconnectInformation.IsRemoteDeviceAcquisitionRunning()}\n" +
                    $"\tRemoteDeviceConfigurationRestored: {reconnectInformation.IsRemoteDeviceConfigurationRestored()}\n");

        if (reconnectInformation.IsSuccessful())
        {
            return;
        }

        EnsureCompatibleBuffersAndRestartAcquisition(reconnectedDevice, reconnectInformation);
    }

    /// <summary>
    /// Stores the holder and subscribes to reconnects before the lookup, so even when the lookup
    /// throws, Dispose or ReInitialize still releases the holder.
    /// </summary>
    private DeviceDescriptor GetDeviceDescriptor()
    {
        _deviceManagerHolder = DeviceManagerHolder.GetInstance();

        //register for reconnect events
        var deviceManager = _deviceManagerHolder.DeviceManager;
        deviceManager.DeviceReconnectedEvent += OnDeviceReconnected;
        var deviceCount = deviceManager.Devices().Count(d => d.SerialNumber() == _cameraId);

        // No match throws with the serial, and one match is used directly. Several matches are
        // sorted by the port model name of their system in descending order, and the first one is
        // taken.
        var oldestDevice = deviceCount switch
        {
            0 => throw new CodedException(CodedMessage.IDSError, "No device with Serial Number: " + _cameraId),
            1 => deviceManager.Devices().Single(d => d.SerialNumber() == _cameraId),
            _ => deviceManager.Devices().Where(d => d.SerialNumber() == _cameraId)
                .OrderByDescending(d => d.ParentInterface().ParentSystem().Port().ModelName()).First()
        };
        // Checked before OpenDevice, so the caller gets a message about another application
        // holding control access.
        if (!oldestDevice.IsOpenable(DeviceAccessType.Control))
        {
            throw new CodedException(CodedMessage.IDSError,
                "Device not available for remote control, close all other application accessing the device");
        }

        return oldestDevice;
    }
    /// <summary>
    /// Library.Initialize runs before the device lookup, and the node map service must exist before
    /// Configure writes settings through it.
    /// </summary>
    public override void Initialize(CommandArgs arguments)
    {
        DeviceType = arguments.GetValueOrThrowException("CameraType");
        _captureType = arguments.GetValue("CaptureType").ToEnum<CameraCaptureType>(CameraCaptureType.TopView);
        // Get serial number
        var tmp = DeviceType.Split(" ");
        // Example: CameraType "Cam S/N: 1234" gives the id 1234.
        _cameraId = tmp[^1];

        Library.Initialize();

        Logger.Info("Connecting to camera S/N: " + _cameraId + " using IDS peak library version." + Library.Version());
        _device = GetDeviceDescriptor()
            .OpenDevice(DeviceAccessType.Control);


        _nodeMapService = new NodeMapService(this)
        {
            NodeMap = _device.RemoteDevice().NodeMaps()[0]
        };

        Configure(arguments);
        try
        {
            // The interface node map supplies the address for the Ethernet checks; any exception
            // here leaves Warnings unchanged and Initialize still succeeds.
            var cameraIp = _device.ParentInterface().NodeMaps()[0]
                .TryFindNodeInteger("GevInterfaceSubnetIPAddress").Value();
            Warnings = string.Join("; ",
                EthernetCameraUtils.GetEthernetWarnings(cameraIp, EthernetCameraUtils.Driver.IDS).Concat(
                    GetIdsWarnings()));
        }
        catch (Exception e)
        {
            //not important if we can't set it
        }
    }

    public override void WaitUntilIgnoredFrames()
    {
    }

    /// <summary>
    /// Order matters: the user set is loaded first because loading replaces current settings, so
    /// the ROI, trigger and gain values written after it are kept.
    /// </summary>
    private void Configure(CommandArgs arguments)
    {
        _nodeMapService.SetValueMaximum("DeviceLinkThroughputLimit");

        var userSetName = IsSnapShot ? "Default" : "Linescan";
        // When the selector already names the wanted set, no load runs and the device keeps its
        // current values.
        if (_nodeMapService.GetCurrentEnumValue("UserSetSelector") != userSetName)
        {
            Logger.Debug("Setting UserSetSelector to: " + userSetName);
            _nodeMapService.SetValue("UserSetSelector", userSetName);
            // Set line scanning timing parameters (sensor, receiver and acceleration)
            _nodeMapService.ExecuteCommand("UserSetLoad");
        }


        EnableReconnect(); //internally it checks if current selected value is same as new value

        // Snapshots use both ROI axes. Line scan fixes a two-row window starting at OffsetY
        // (default 760), which ProcessBayerToRgbLinescan reads as one Bayer row pair.
        if (IsSnapShot)
        {
            SpatialROI = arguments.GetValue("SpatialROIX");
            SpatialROIY = arguments.GetValue("SpatialROIY");
        }
        else
        {
            _nodeMapService.SetValue("OffsetY", arguments.GetValueInt("OffsetY", 760));
            _nodeMapService.SetValue("Height", 2);
            SpatialROI = arguments.GetValue("SpatialROIX");
        }

        // The selector is written first because activation, delay and source apply to the selected
        // trigger; the mode is switched last, after its source is set.
        TriggerSelector = arguments.GetValueOrThrowException("TriggerSelector");
        TriggerActivation = arguments.GetValueOrThrowException("TriggerActivation");
        TriggerDelay = arguments.GetValueFloat("TriggerDelay", 0);
        TriggerSource = arguments.GetValueOrThrowException("TriggerSource");
        TriggerMode = arguments.GetValueBool("TriggerMode", false);
        SetAllGains(arguments);
        // Auto exposure is turned off so ExposureTime governs; ExposureMode is only checked and
        // logged.
        _nodeMapService.SetValue("ExposureAuto", "Off");
        if (_nodeMapService.GetCurrentEnumValue("ExposureMode") != "Timed")
        {
            Logger.Warn("ExposureMode is not managed by TriggerSelector");
        }

        try
        {
            _nodeMapService.SetValueMaximum("GevSCPSPacketSize");
        }
        catch (Exception e)
        {
            Logger.Warn(e, "Error trying to configure max GEV size");
        }
    }

    /// <summary>
    /// Returns quietly if reconnect is already on; a missing node or a rejected write is logged as
    /// a warning and never thrown.
    /// </summary>
    private void EnableReconnect()
    {
        if (!_nodeMapService.HasNode("ReconnectEnable"))
        {
            Logger.Warn("ReconnectEnable not found");
            return;
        }

        var hasReconnect = _nodeMapService.GetValueBool("ReconnectEnable");
        if (hasReconnect)
        {
            return;
        }

        try
        {
            _nodeMapService.SetValue("ReconnectEnable", true);
        }
        catch
        {
            Logger.Warn("Could not enable reconnect");
        }
    }

    // Ensures that buffers for the same DataStream are reallocated any time a different remote device is found

    // NOTE: There are, in general, more victorious ways of handling this kind of issue, but they are very specific
    // for each application.
    // This handling is based on the IDS peak example 06_device_reconnect.
    private void EnsureCompatibleBuffersAndRestartAcquisition(DeviceDescriptor reconnectedDevice,
        DeviceReconnectInformation reconnectInformation)
    {
        // Works on the stream of the reconnected device and rebuilds the node map service, because
        // every property and command here goes through _nodeMapService.
        Logger.Info("EnsureCompatibleBuffersAndRestartAcquisition");
        _device = reconnectedDevice.OpenedDevice();

        //Enable reconnect
        _nodeMapService = new NodeMapService(this)
        {
            NodeMap = _device.RemoteDevice().NodeMaps()[0]
        };

        var dataStream = _device.DataStreams()[0].OpenedDataStream();
        var payloadSize = (uint)_nodeMapService.GetValueInt("PayloadSize");
        // Buffers are reallocated only when PayloadSize differs from the first announced buffer's
        // size, which requires at least one announced buffer; for example, 1280-byte buffers and a
        // PayloadSize of 2560 trigger reallocation.
        if (payloadSize != dataStream.AnnouncedBuffers()[0].Size())
        {
            Logger.Debug("PayloadSize has changed. Reallocating buffers...");

            // Must be stopped before revoking announced buffers
            var isGrabbing = dataStream.IsGrabbing();
            if (isGrabbing)
            {
                dataStream.StopAcquisition();
            }

            // Flush all buffers back to the buffer pool for reallocation
            dataStream.Flush(DataStreamFlushMode.DiscardAll);

            // Row minimum of buffers that need to be announced again
            var bufferCountForStream = dataStream.AnnouncedBuffers().Count;

            // Free previous buffers
            foreach (var buffer in dataStream.AnnouncedBuffers())
            {
                dataStream.RevokeBuffer(buffer);
            }

            // Allocate new buffers 
            // NumBuffersAnnouncedMinRequired is the minimum number of buffers that should be used in order to wait with the acquisition engine to be ready for the upcoming image acquisition
            var numBuffersMinRequired = System.Math.Max(dataStream.NumBuffersAnnouncedMinRequired(),
                bufferCountForStream);
            // Allocates the larger of the stream minimum and the previous count, so reallocation
            // never shrinks the pool, and queues each buffer at once.
            for (var i = 0; i < numBuffersMinRequired; ++i)
            {
                var buffer = dataStream.AllocAndAnnounceBuffer(payloadSize);
                dataStream.QueueBuffer(buffer);
            }

            // Restart acquisition if the old DataStream was running
            if (isGrabbing)
            {
                dataStream.StartAcquisition();
            }
        }

        // Restart image acquisition if it was stopped during device reconnect
        if (!reconnectInformation.IsRemoteDeviceAcquisitionRunning())
        {
            // Runs whether or not the buffers changed, and restarts the device side when the
            // report says acquisition stopped.
            _nodeMapService.ExecuteCommand("AcquisitionStart");
        }
    }

    /// <summary>
    /// Each pair maps a CommandArgs key to a GainSelector entry; absent keys are skipped, so those
    /// gains keep their device values.
    /// </summary>
    private void SetAllGains(CommandArgs arguments)
    {
        var gainsDictionary = new List<(string, string)>
        {
            ("AnalogGain", "AnalogAll"),
            ("DigitalAllGain", "DigitalAll"),
            ("DigitalRedGain", "DigitalRed"),
            ("DigitalGreenGain", "DigitalGreen"),
            ("DigitalBlueGain", "DigitalBlue")
        };
        foreach (var gain in gainsDictionary)
        {
            var key = gain.Item1;
            var value = gain.Item2;
            SetGain(key, value, arguments);
        }
    }

    private void SetGain(string key, string gainSelector, CommandArgs arguments)
    {
        const float invalid = -1;
        // -1 marks a missing key; any value within 0.1 of -1, such as -1.05, is skipped as well.
        float gainValue = arguments.GetValueFloat(key, invalid);
        if (Math.Abs(gainValue - invalid) <= 0.1)
        {
            return;
        }

        _nodeMapService.SetValue("GainSelector", gainSelector);
        _nodeMapService.SetValue("Gain", gainValue);
    }

    /// <summary>
    /// Must be paired with PostCaptureFrames, which frees the pin, revokes the buffers and unlocks
    /// the parameters.
    /// </summary>
    public override void PreCaptureFrames()
    {
        // Force a frame number for timestamp
        FrameNumber = 1;
        // With width 640, _dataWidth is 1280 and the output buffer below is 640*3*2 = 3840 bytes.
        _imageWidth = ImageWidth;
        _dataWidth = DataSizeInt * _imageWidth;

        // Read before TLParamsLocked is set and used as the size of every stream buffer announced
        // below.
        var payloadSize = _nodeMapService.GetValueInt("PayloadSize");
        _rgbImageHeight = ImageLines;
        _rgbImage = new Mat(_rgbImageHeight, _imageWidth, MatType.CV_8UC3);
        if (!IsSnapShot)
        {
            _lineScanImage = new Mat(1, _imageWidth, MatType.CV_8UC3);
        }

        _resultFrameDataBuffer =
            new DataBuffer(ImageWidth * 3 * (int)DataSize, 0);
        // Fills every 16-bit slot with MaxSignal in host byte order, which is 255 then 0 on a
        // little-endian host; because converters skip writing outside OpenShutter, white-reference
        // frames keep this fill.
        if (State == StateType.WhiteReference)
        {
            var maxSigal = BitConverter.GetBytes((short)MaxSignal);
            for (var i = 0; i < _resultFrameDataBuffer.Data.Length; i += 2)
            {
                _resultFrameDataBuffer.Data[i] = maxSigal[0];
                _resultFrameDataBuffer.Data[i + 1] = maxSigal[1];
            }
        }

        // Stays pinned for the whole capture, until PostCaptureFrames frees the handle.
        _pinnedDataBuffer = GCHandle.Alloc(_resultFrameDataBuffer.Data, GCHandleType.Pinned);

        _dataStream = _device.DataStreams()[0].OpenDataStream();
        // Leftover buffers from an earlier session are discarded and revoked before buffers of the
        // current PayloadSize are announced.
        _dataStream.Flush(DataStreamFlushMode.DiscardAll);
        foreach (var buffer in _dataStream.AnnouncedBuffers())
        {
            _dataStream.RevokeBuffer(buffer);
        }

        // Allocates exactly the stream's minimum count and queues every buffer so the stream can
        // fill it.
        var numberOfBuffers = _dataStream.NumBuffersAnnouncedMinRequired();

        for (var i = 0; i < numberOfBuffers; i++)
        {
            var buffer = _dataStream.AllocAndAnnounceBuffer((uint)payloadSize);
            _dataStream.QueueBuffer(buffer);
        }

        // Lock critical features to prevent them from changing during acquisition
        _nodeMapService.SetValue("TLParamsLocked", 1);

        // Start acquisition
        _dataStream.StartAcquisition(AcquisitionStartMode.Default, DataStream.INFINITE_NUMBER);
        // The host stream is started before the device command, so queued buffers are ready when
        // the first image arrives.
        _nodeMapService.ExecuteCommand("AcquisitionStart");
    }

    /// <summary>
    /// Called repeatedly: each call takes one filled buffer, emits its frames and requeues the
    /// buffer.
    /// </summary>
    public override void CaptureFrame()
    {
        if (_dataStream == null)
        {
            return;
        }

        // While the shutter is open and a motor has not reached its position, the call returns
        // without taking a buffer.
        if (State == StateType.OpenShutter &&
            CurrentMotor?.IsPositionReached(this, Offset) == false)
        {
            return;
        }

        // Waits up to 5000 ms; the KillWait in PostCaptureFrames ends this wait early.
        Buffer bufferFilled = _dataStream.WaitForFinishedBuffer(5000);

        if (IsSnapShot)
        {
            using Mat bayerImage = Mat.FromPixelData(_rgbImageHeight, _imageWidth, MatType.CV_8UC1,
                bufferFilled.BasePtr()); // image from camera, just an "array of bytes" till here
            // bayerImage wraps the buffer memory in place at one byte per pixel, so the buffer
            // needs at least width times height bytes, and the Mat is disposed before the buffer
            // is requeued.
            Cv2.CvtColor(bayerImage, _rgbImage, ColorConversionCodes.BayerBG2BGR);
            var step = _rgbImage.Step();
            // Temperature is read once per image, so every line of that image carries the same
            // value.
            var currentTemp = Temperature;
            // Each demosaiced row becomes one frame with its own timestamp and FrameNumber; a
            // false return from the callback drops the rest of the image, and the buffer is still
            // requeued.
            for (var lineidx = 0; lineidx < _rgbImageHeight; lineidx += 1)
            {
                ReadDataToBuffer(in _rgbImage, lineidx, step);

                if (!OnFrameCallback.OnFrame(_resultFrameDataBuffer,
                        PrecisionTime.UtcTicks,
                        FrameNumber,
                        0, currentTemp))
                {
                    break;
                }

                FrameNumber++;
            }

            // Also runs when the callback stopped early.
            CurrentMotor?.SignalMovement();
        }
        else
        {
            // Sets the resultFrameDataBuffer
            if (State == StateType.OpenShutter)
            {
                // Outside OpenShutter the buffer is sent unchanged, holding zeros, the white fill
                // or the last converted line.
                ProcessBayerToRgbLinescan(bufferFilled.BasePtr());
            }

            // Line scan emits one frame per buffer with temperature 0, and FrameNumber rises after
            // the call.
            OnFrameCallback.OnFrame(_resultFrameDataBuffer, PrecisionTime.UtcTicks, FrameNumber++, 0, 0);
        }

        // Returning the buffer lets the stream refill it; without this the announced pool would
        // drain.
        _dataStream.QueueBuffer(bufferFilled);
    }

    /// <summary>
    /// Inlined bayer to BGR transformation (packed into resultFrameDataBuffer)
    /// </summary>
    /// <param name="bayerBasePtr">Pointer to bayer base ptr</param>
    private unsafe void ProcessBayerToRgbLinescan(nint bayerBasePtr)
    {
        // Reads the two sensor rows that Configure sets for line scan and writes one planar output
        // line.
        var lineWidthBayer = _imageWidth;
        var bayerToRgbDataImageWidth = _imageWidth;
        // Pointer to the shifting base location of each of the buffer rows (2 rows per index)
        byte* bayerFilaBasePtr = (byte*)bayerBasePtr;
        var row0BayerLocation = bayerFilaBasePtr;
        // The two rows are stored back to back, so row 1 starts one image width after row 0.
        var row1BayerLocation = bayerFilaBasePtr + lineWidthBayer;

        // The fixed statement pins the array for the pointer writes; the planes use the same blue,
        // green, red layout as ReadDataToBuffer.
        fixed (byte* bgr0 = _resultFrameDataBuffer.Data) // blue
        {
            var bgr0RowBase = bgr0;
            var bgr1RowBase = bgr0 + _dataWidth; // green
            var bgr2RowBase = bgr0 + 2 * _dataWidth; //red
            // convert rgb pixel to BGR pixel (idx of bgr is different sequence)
            for (var idx = 0; idx < bayerToRgbDataImageWidth; idx += 2)
            {
                // Output positions use two bytes per pixel, and only the first byte of each pair
                // is written.
                var bgrIdx0 = idx * DataSizeInt;
                var bgrIdx1 = (idx + 1) * DataSizeInt;

                // For row 0
                bgr2RowBase[bgrIdx0] = row0BayerLocation[idx]; //bayerRg[0]
                // Each 2x2 cell is read as red at top left, green at top right and bottom left,
                // and blue at bottom right, and one color is written to both columns of the cell.
                bgr1RowBase[bgrIdx0] = (byte)((row0BayerLocation[idx + 1] + row1BayerLocation[idx]) >> 1);
                bgr0RowBase[bgrIdx0] = row1BayerLocation[idx + 1]; //bayerRg[3]
                // For row 1
                bgr2RowBase[bgrIdx1] = row0BayerLocation[idx]; //bayerRg[0]
                // Example: row 0 starting 200, 100 and row 1 starting 60, 40 give red 200, green
                // (100+60)>>1 = 80 and blue 40 for both output pixels 0 and 1.
                bgr1RowBase[bgrIdx1] = (byte)((row0BayerLocation[idx + 1] + row1BayerLocation[idx]) >> 1);
                bgr0RowBase[bgrIdx1] = row1BayerLocation[idx + 1]; //bayerRg[3]
            }
        }
    }

    /// <summary>
    /// Copies single row of given bgr8 mat to destination ptr 
    /// </summary>
    /// <param name="cvImage">Source BGR8</param>
    /// <param name="row">Index of the row of the source data to copy</param>
    /// <param name="frameStep">Size of the byte-length per frame</param>
    private unsafe void ReadDataToBuffer(in Mat cvImage, int row, long frameStep)
    {
        // Skipped outside OpenShutter, which leaves the reference contents in place.
        if (State != StateType.OpenShutter)
        {
            return;
        }

        // frameStep is the Mat row stride in bytes, so padded rows are still addressed correctly.
        var linePtr = (byte*)(cvImage.Data + row * frameStep);
        fixed (byte* dstPtr = _resultFrameDataBuffer.Data)
        {
            for (var x = 0; x < _imageWidth; x++)
            {
                // Vec3b holds blue, green, red in that order, so Item0 goes to plane 0, Item1 to
                // plane 1 and Item2 to plane 2; for example, x = 3 writes byte 6 of each plane.
                Vec3b* bgr8 = (Vec3b*)(linePtr + x * sizeof(Vec3b));

                int idx = x * DataSizeInt;
                dstPtr[idx] = bgr8->Item0;
                (dstPtr + _dataWidth)[idx] = bgr8->Item1;
                (dstPtr + 2 * _dataWidth)[idx] = bgr8->Item2;
            }
        }
    }

    /// <summary>
    /// Tears down in reverse order: device stop, stream stop, buffer release, unlock, then host
    /// memory. Stream errors are only logged, so the unlock and memory release still run.
    /// </summary>
    public override void PostCaptureFrames()
    {
        _nodeMapService.ExecuteCommand("AcquisitionStop");

        if (_dataStream != null)
        {
            try
            {
                // Stop acquisition
                _dataStream.KillWait();
                // KillWait releases a CaptureFrame blocked in WaitForFinishedBuffer; a stream that
                // never started is tolerated by matching the exception message.
                try
                {
                    _dataStream.StopAcquisition(AcquisitionStopMode.Default);
                }
                catch (Exception e) when (e.Message.Contains("Stream is not started"))
                {
                    Logger.Debug(e, "Stream not started, ignore and try to close any way");
                }

                // Flush and revoke all buffers
                _dataStream.Flush(DataStreamFlushMode.DiscardAll);
                foreach (var buffer in _dataStream.AnnouncedBuffers())
                {
                    _dataStream.RevokeBuffer(buffer);
                }

                _dataStream.Dispose();
                _dataStream = null;
            }
            catch (Exception e)
            {
                Logger.Warn(e, "Failed to close all streams");
            }
        }

        // Unlock parameters after acquisition stop
        _nodeMapService.SetValue("TLParamsLocked", 0);

        // Freeing the handle unpins the array, and the next PreCaptureFrames allocates a new one.
        _rgbImage?.Dispose();
        _lineScanImage?.Dispose();
        _pinnedDataBuffer.Free();
        _resultFrameDataBuffer = null;
    }

    /// <summary>
    /// Releases the device before the holder and removes the reconnect handler so it does not run
    /// on a disposed camera; base.Dispose runs on every call.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            _isDisposed = true;
            if (disposing)
            {
                _device?.Dispose();
                _deviceManagerHolder?.DeviceManager.DeviceReconnectedEvent -= OnDeviceReconnected;
                _deviceManagerHolder?.Dispose();

                Logger.Debug("Camera disposed");
            }
        }
        base.Dispose(disposing);
    }
}
