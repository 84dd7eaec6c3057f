/*
 * Presents a USB camera found through WMI as a three-band camera in either line or snapshot mode.
 * Initialize looks up the configured CameraType in the WMI list and opens that index with OpenCV's
 * Media Foundation backend. SpatialROI then sizes the black and white reference frames and the
 * output buffer. While capturing, a CameraReader task keeps overwriting a ring of five Mats,
 * TakePicture copies the freshest one into _dataFrame, and DataFromMat writes one row into the
 * buffer as three planes. The State property chooses whether that row comes from the camera, the
 * black frame or the white frame, so the shutter and the white reference are handled in software.
 */
using OpenCvSharp;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using Jallavia.Breeze.Api.Util;
using NLog;
using Math = System.Math;

namespace Jallavia.Hardware.Jallavia;

public class RgbUsbCamera : Camera, ICameraDevice
{
    private bool _isDisposed;
    /// <summary>
    /// Static, so it is shared by all instances; every constructor refreshes it, so Initialize can
    /// turn a caption into an index.
    /// </summary>
    private static string[] _availableCameras = null;

    private int _cameraIndex=-1;

    private string _cameraType = "";

    private VideoCapture? _camera;
    private Mat? _darkFrame;
    private Mat? _whiteFrame;
    private Mat? _dataFrame;
    private DataBuffer? _result;
    private int _startOffset;
    private int _endOffset;
    private int _effectiveWidth;
    
    private CameraReader? _cameraReader;
    private Task? _readerTask;

    private OnFrameCallback.PushTask? _pushTask = null;

    private StateType _state;
    private int _currentIndex;
    private int _endIndex;

    private int _startFrame;

    private RateKeeper? _snapshotRateKeeper;
    
    /// <summary>
    /// ShutterClosed gives the black frame, White gives the white frame, and every other state
    /// gives the latest camera image.
    /// </summary>
    Mat? Frame =>
        State switch
        {
            StateType.ShutterClosed => _darkFrame,
            StateType.White => _whiteFrame,
            _ => _dataFrame
        };

    private CameraCaptureType _captureType = CameraCaptureType.Line;

    public RateKeeper RateKeeper { get; } = new(100, false, true); 

    public override CameraCaptureType Type => _captureType;

    public bool IsShutterOpen => State is StateType.ShutterOpen or StateType.White;

    private int _dataWidth;
    /// <summary>
    /// Two bytes per sample, matching DataSize.UInt16. DataFromMat writes each 8-bit value into the
    /// first byte of its 2-byte slot.
    /// </summary>
    private static readonly int _dataSize = 2;
    public override int? WhiteReferenceFrameCountOverride => 1;
    public override int? DarkReferenceFrameCountOverride => 1;

    /// <summary>
    /// Keeps five frames. The constructor fills each one with a read, then Run overwrites them in
    /// turn until Stop clears the flag.
    /// </summary>
    private class CameraReader
    {
        private readonly VideoCapture _camera;

        private readonly Mat[] _dataFrames;
        private int _current=-1;
        private bool _running = true;

        public CameraReader(VideoCapture camera)
        {
            _camera = camera;
            _dataFrames = new Mat[5];
            for (int i = 0; i < _dataFrames.Length; i++)
            {
                _dataFrames[i]=new Mat();
                _camera.Read(_dataFrames[i]);
            }
        }

        public void Run()
        {
            while (_running)
            {
                _current++;
                if (_current >= _dataFrames.Length) _current = 0;
                _camera.Read(_dataFrames[_current]);
            }
        }

        /// <summary>
        /// Returns the slot before the one being written, which holds the last finished read. When
        /// _current is 0 it wraps to slot 4.
        /// </summary>
        public Mat Get()
        {
            int previous = _current - 1;
            if (previous < 0) previous = _dataFrames.Length-1;
            return _dataFrames[previous];
        }

        public void Stop()
        {
            _running = false;
        }
    }

    public StateType State
    {
        get => _state;
        // TakePicture runs while the old state still applies, so leaving ShutterOpen keeps the
        // last camera image. It also resets _currentIndex.
        set
        {
            // We first take a picture of the current state before changing to the new state.
            TakePicture();
            _state = value;
        }
    }

    /// <summary>
    /// Lists the captions of Image and Camera PnP devices. A caption's position in this list is
    /// used as the OpenCV device index in Initialize.
    /// </summary>
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs? c)
    {
        List<string> l = new();
        using (var searcher =
               new System.Management.ManagementObjectSearcher(
                   "SELECT * FROM Win32_PnPEntity WHERE (PNPClass = 'Image' OR PNPClass = 'Camera')"))
        {
            foreach (var device in searcher.Get())
            {
                l.Add(device["Caption"].ToString());
            }
        }

        _availableCameras = l.ToArray();

        return l.Select(w => new CameraTypeItem(w)).ToArray();
    }

    public override int ImageWidth => _effectiveWidth;
    public override int ImageLines => Frame?.Height??1;
    /// <summary>
    /// Three bands, one each for the three wavelengths below and for the three planes that
    /// DataFromMat writes.
    /// </summary>
    public override int ImageHeight => 3;
    public override string Wavelengths => "450;530;600";
    public override float MaxSignal => 255;
    public override float Temperature => 0;
    public override DataSize DataSize => DataSize.UInt16;
    public override Interleave Interleave => Interleave.Line;
    public override string GetName => "Rgb USB Camera";

    public override string GetCameraType => _cameraType;

    public override bool HasReference => false;

    public RgbUsbCamera(IRuntime runtime):
        base(runtime)
    {
        GetAvailableDevices(null);
    }

    public override void Initialize(CommandArgs arguments)
    {
        _cameraType = arguments.GetValue("CameraType","");
        _captureType  = arguments.GetValue("CaptureType").ToEnum<CameraCaptureType>(CameraCaptureType.Line);

        // A CameraType not found in the WMI list gives -1 and is rejected here.
        _cameraIndex = Array.IndexOf(_availableCameras, _cameraType);
        if (_cameraIndex < 0) throw new ArgumentException(_cameraType + " is unknown");

        // Set before the VideoCapture is created, so the MSMF backend already sees it when the
        // device opens.
        Environment.SetEnvironmentVariable("OPENCV_VIDEOIO_MSMF_ENABLE_HW_TRANSFORMS", "0");
        _camera = new VideoCapture(_cameraIndex, VideoCaptureAPIs.MSMF);

        // If the constructor did not open the device, one explicit Open is tried before giving up.
        if (!_camera.IsOpened())
        {
            if (!_camera.Open(_cameraIndex, VideoCaptureAPIs.MSMF))
                throw new ArgumentException("Could not open " + _cameraType);
        }

        int w = arguments.GetValue("ImageWidth", 640);
        // The width is only written when it differs from the requested value by more than half a
        // pixel; the height below follows the same rule.
        if (Math.Abs(_camera.Get(VideoCaptureProperties.FrameWidth) - w) > 0.5)
            _camera.Set(VideoCaptureProperties.FrameWidth, w);
        int h = arguments.GetValue("ImageHeight", 480);
        if (Math.Abs(_camera.Get(VideoCaptureProperties.FrameHeight) - h) > 0.5)
            _camera.Set(VideoCaptureProperties.FrameHeight, h);

        _dataFrame = new Mat();
        // Reads a first image so the frame size is known before the default ROI is built.
        _camera.Read(_dataFrame);
        
        // The default covers the full width, for example "0-640".
        SpatialROI = arguments.GetValue("SpatialROI", $"0-{Frame.Cols}");
    }

    public sealed override float IntegrationTime
    {
        get => 0;
        set { }
    }

    public sealed override float FrameRate
    {
        get => (float)RateKeeper.Fps;
        set
        {
            // The snapshot pace is one image per output height. For example, 100 fps over 480 rows
            // is about 0.21 snapshots per second.
            RateKeeper.UpdateFrameRate(value);
            _snapshotRateKeeper = new RateKeeper(RateKeeper.Fps / Frame.Rows, true, true);
        }
    }

    public override string RgbBands
    {
        // OpenCV delivers BGR, so plane 0 is blue and plane 2 is red.
        get => "2;1;0";
    }

    
    public override string SpatialROI
    {
        get => $"{_startOffset}-{_endOffset}";
        // Parses "start-end" and clamps it to the frame. On a 640-wide frame, "100-700" becomes
        // 100 to 640, a width of 540. An empty value selects the whole width. The reference frames
        // and the result buffer are rebuilt at the new width.
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                _startOffset = 0;
                _endOffset = _dataFrame.Cols;
            }
            else
            {
                _startOffset = Math.Max(0, int.Parse(value.Split("-")[0]));
                _endOffset = Math.Min(_dataFrame.Cols, int.Parse(value.Split("-")[1]));
            }

            _effectiveWidth = _endOffset - _startOffset;

            _darkFrame = new Mat(_dataFrame.Rows, _effectiveWidth,_dataFrame.Type(), Scalar.Black);
            _whiteFrame = new Mat(_dataFrame.Rows, _effectiveWidth,_dataFrame.Type(), Scalar.White);
            _result = new DataBuffer(_effectiveWidth * 3 * (int)DataSize);
        }
    }

    public override bool Shutter => State == StateType.ShutterClosed;
    public override void OpenShutter()
    {
        State = StateType.ShutterOpen;
    }
    public override void CloseShutter()
    {
        // There is no physical shutter, so we just use the dark frame.
        State = StateType.ShutterClosed;
    }
    public override void CaptureFrame()
    {
        CaptureNextFrame(OnFrameCallback);
    }

    public override void OnTakeWhiteReference()
    {
        State = StateType.White;
    }

    public override void OnWhiteReferenceTaken()
    {
        State = StateType.ShutterOpen;
    }

    /// <summary>
    /// Snapshot mode skips the ignored-frame wait; line mode keeps the base behaviour.
    /// </summary>
    public override void WaitUntilIgnoredFrames()
    {
        if (_captureType == CameraCaptureType.Line)
        {
            base.WaitUntilIgnoredFrames();
        }
    }

    /// <summary>
    /// The reader is stopped and its task awaited before the capture is disposed, so Run never
    /// reads from a disposed VideoCapture.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            _isDisposed = true;

            if (disposing)
            {
                _cameraReader?.Stop();
                _readerTask?.Wait();
                _camera?.Dispose();
                _camera = null;
            }
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Line mode repeats the middle row. _endIndex is the output rate over the camera rate, rounded
    /// up, so 100 / 30 gives 4 and the image is refreshed every fourth line. Snapshot mode sends
    /// every row once.
    /// </summary>
    public override void PreCaptureFrames()
    {
        FrameNumber = 0;

        _dataWidth = _dataSize * _effectiveWidth;

        RateKeeper.Reset();
        _cameraReader = new CameraReader(_camera);
        _readerTask = Task.Run(_cameraReader.Run);
        if (_captureType == CameraCaptureType.Line)
        {
            _startFrame = Frame.Rows / 2; // We only use a single line to finetune ill-aligned rows

            _endIndex = (int)Math.Ceiling(RateKeeper.Fps / _camera.Fps);
        }
        else
        {
            _snapshotRateKeeper = new RateKeeper(RateKeeper.Fps / Frame.Rows, true, true);
            _startFrame = 0;
            _endIndex = Frame.Rows;
        }

        if (CameraPushesFrames)
        {
            // In push mode this task calls CaptureNextFrame repeatedly.
            _pushTask = OnFrameCallback.CreatePushTask(this, () => { CaptureNextFrame(OnFrameCallback); });
        }
    }

    /// <summary>
    /// A null callback makes the whole call do nothing.
    /// </summary>
    private void CaptureNextFrame(OnFrameCallback? callback)
    {
        if (callback != null)
        {
            if (_captureType == CameraCaptureType.Line)
            {
                RateKeeper.WaitIfNeeded();

                // After _endIndex lines the image is refreshed; TakePicture also resets the
                // counter to 0.
                if (++_currentIndex >= _endIndex)
                {
                    TakePicture();
                }

                callback.OnFrame(DataFromMat(_startFrame), PrecisionTime.UtcTicks, FrameNumber++);
            }
            else
            {
                // While the motor has not reached the offset, the call returns without sending
                // anything, so the next call tries again.
                if (CurrentMotor?.IsPositionReached(this, Offset) == false) return;

                _snapshotRateKeeper!.WaitIfNeeded();

                TakePicture(); //we cannot start freerunning mode so we just take a new picture
                int rowsCount = Frame.Rows;

                // Stops early on a stop request or when the callback refuses a row. FrameNumber
                // only advances for accepted rows.
                for (int i = 0; i < rowsCount && !ShouldStopCapture; i++)
                {
                    var ok = callback.OnFrame(DataFromMat(i), PrecisionTime.UtcTicks, FrameNumber);
                    if (!ok) break;
                    FrameNumber++;
                }
                
                // Signalled only after the rows are sent, so the motor moves on once the image has
                // been delivered.
                CurrentMotor?.SignalMovement();
            }
        }
    }

    public override void PostCaptureFrames()
    {
        // Only signals the reader; Dispose is where its task is awaited.
        _cameraReader.Stop();
        if (CameraPushesFrames)
        {
            _pushTask.WaitFinished();
        }
    }

    public override void StopCapture(CancellationToken? token = null)
    {
        _snapshotRateKeeper?.Abort();
        base.StopCapture(token);
    }

    /// <summary>
    /// step is the row stride in bytes. Within a row the pointer advances 3 bytes per pixel, and
    /// blue, green and red go into planes _dataWidth bytes apart. With width 540, _dataWidth is
    /// 1080, so pixel 10's green lands at byte 1080 + 20. Without a frame, the buffer is returned
    /// unchanged.
    /// </summary>
    unsafe DataBuffer? DataFromMat(int row)
    {
        if (Frame is { } mat)
        {
            var step = mat.Step();
            var beg = (byte*)mat.Data;
            // The camera frame has the full width, so the ROI starts at _startOffset; the
            // reference frames are built at the ROI width and start at column 0.
            var first = ReferenceEquals(mat, _dataFrame) ? _startOffset : 0;
            var ptr = beg + (row * step) + first * sizeof(Vec3b);

            fixed (byte* ptr2 = _result.Data)
            {
                for (int i = 0; i < _effectiveWidth; i++)
                {
                    Vec3b* pixel = (Vec3b*)(ptr + i * sizeof(Vec3b));

                    var offset = i * _dataSize;
                    ptr2[offset] = pixel->Item0;
                    (ptr2 + _dataWidth)[offset] = pixel->Item1;
                    (ptr2+ 2*_dataWidth)[offset] = pixel->Item2;
                }
            }
        }

        return _result;
    }


    /// <summary>
    /// The frame is refreshed only when a reader exists and the shutter is open, but the line
    /// counter is reset every time. The result tells whether the shutter is open.
    /// </summary>
    private bool TakePicture()
    {
        if (_cameraReader != null && State == StateType.ShutterOpen)
        {
            // Pick the most fresh image
            _dataFrame = _cameraReader.Get();
        }

        _currentIndex = 0;
        return State == StateType.ShutterOpen;
    }
}
