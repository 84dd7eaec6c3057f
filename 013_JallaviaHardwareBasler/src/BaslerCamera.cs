/*
 * Adapts a Basler Pylon camera to the framework's Camera base class. Initialize takes the device
 * name from the last word of the "CameraType" argument, opens the camera, and applies pixel
 * format, frame-rate enable and binning. Most properties then read or write Pylon parameters on
 * the open camera, so they need Initialize to have run first. Acquisition runs in order:
 * PreCaptureFrames starts the stream grabber, then each CaptureFrame pulls one grab result and
 * passes its bytes to OnFrameCallback, and PostCaptureFrames stops grabbing. Dispose stops and
 * closes the camera once.
 */
using NLog;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Basler.Pylon;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using Jallavia.Breeze.Api.ErrorHandling;

namespace Jallavia.Hardware.Basler
{
    public class BaslerCamera : Jallavia.Hardware.Device.Devices.Cameras.Camera, ICameraDevice
    {
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Integer features that subclasses can write through SetParameterValue; each maps to the
        /// Pylon integer parameter of the same name.
        /// </summary>
        protected enum BaslerCameraParameter
        {
            Width,
            Height,
            OffsetX,
            OffsetY,
        }
        #region Camera specific properties

        private bool _isDisposed;
        private global::Basler.Pylon.Camera _camera;
        /// <summary>
        /// Set in Initialize from the "WavelengthFile" argument, defaulting to "wavelength.csv",
        /// and read by Wavelengths.
        /// </summary>
        private string _wavelengthFile;
        #endregion
        #region Constructor
        public BaslerCamera(IRuntime runtime) : base(runtime)
        {
        }
        #endregion

        #region SDK functions
        public override float IntegrationTime
        {
            get => (float)_camera.Parameters[PLCamera.ExposureTime].GetValue();
            // ClipToRange clamps an out-of-range exposure to the camera's limits instead of
            // rejecting it.
            set => _camera.Parameters[PLCamera.ExposureTime].SetValue(value, FloatValueCorrection.ClipToRange);
        }
        public override float FrameRate
        {
            get => (float)_camera.Parameters[PLCamera.ResultingFrameRate].GetValue();
            // The getter reads ResultingFrameRate but this writes AcquisitionFrameRate, so a read
            // after a write can return a different value. Initialize tries to turn on
            // AcquisitionFrameRateEnable for this setting.
            set => _camera.Parameters[PLCamera.AcquisitionFrameRate].SetValue(value, FloatValueCorrection.ClipToRange);
        }
        /// <summary>
        /// Returns an empty string when the camera info is not an IInfo or has no serial number.
        /// </summary>
        public override string SerialNo => (_camera.CameraInfo as IInfo)?.GetValueOrDefault(CameraInfoKey.SerialNumber, "") ?? "";
        public override int ImageWidth => (int)_camera.Parameters[PLCamera.Width].GetValue();
        public override int ImageHeight => (int)_camera.Parameters[PLCamera.Height].GetValue();

        public override string Wavelengths
        {
            get
            {
                StringBuilder sb = new StringBuilder();
                var h = ImageHeight;

                // Builds one semicolon-separated label per image row, taken from the file if it
                // exists, otherwise from a linear fallback.
                if (File.Exists(_wavelengthFile))
                {
                    string[] wavelengthFileData = File.ReadAllLines(_wavelengthFile);
                    var multiplier = wavelengthFileData.Length / h;
                    for (int i = 0; i < h; i++)
                    {
                        if (i > 0)
                            sb.Append(';');
                        var j = i * multiplier;
                        // Indexes past the end of the file give an empty entry. Commas become dots
                        // so decimal commas in the file read as points.
                        sb.Append(j < wavelengthFileData.Length ? wavelengthFileData[j].Replace(',', '.') : "");
                    }
                }
                else
                {
                    // The fallback spreads 360 to just under 1000 over the rows. For example, a
                    // height of 1280 gives a step of 0.5, so rows read 360, 360.5, and so on up to
                    // 999.5. Invariant culture keeps '.' as the decimal separator.
                    var a = 640.0 / h;

                    for (int i = 0; i < h; i++)
                    {
                        if (i > 0)
                            sb.Append(';');
                        sb.Append(Math.Round(360 + a * i, 1).ToString(CultureInfo.InvariantCulture));
                    }
                }

                return sb.ToString();
            }
        }

        /// <summary>
        /// Gives 255 for Mono8 and 4095 for any other format, which fits the Mono12 format that
        /// Initialize requests.
        /// </summary>
        public override float MaxSignal => _camera.Parameters[PLCamera.PixelFormat].GetValue().Equals("Mono8")
            ? (float)255
            : (float)4095;
        public override float Temperature => (float)_camera.Parameters[PLCamera.DeviceTemperature].GetValue();
        public override DataSize DataSize => DataSize.Int16;

        public override Interleave Interleave => Interleave.Bsq;
        public override string GetName => "Basler Pylon SDK";
        public override string GetCameraType => GetType().ToString();

        public override int BinningSpatial
        {
            get => (int)_camera.Parameters[PLCamera.BinningHorizontal].GetValue();
            // Nearest rounds the requested binning to the closest value the camera accepts.
            set => _camera.Parameters[PLCamera.BinningHorizontal].SetValue(value, IntegerValueCorrection.Nearest);
        }

        public override int BinningSpectral
        {
            get => (int)_camera.Parameters[PLCamera.BinningVertical].GetValue();
            set => _camera.Parameters[PLCamera.BinningVertical].SetValue(value, IntegerValueCorrection.Nearest);
        }

        public static CameraTypeItem[] GetAvailableDevices(CommandArgs c)
        {
            try
            {
                // ToArray forces the lazy query to run inside the try, so enumeration failures
                // reach the catch and become a CodedException.
                var res =
                    from x in CameraFinder.Enumerate().Select(CleanCameraName)
                    select new CameraTypeItem(x);
                return res.ToArray();
            }
            catch (Exception ex)
            {
                throw new CodedException(CodedMessage.BaslerError, "No cameras found, please install Basler Pylon external drivers", ex);
            }
        }

        /// <summary>
        /// Produces "&lt;driver or vendor&gt; &lt;model&gt; - &lt;serial&gt;". Initialize later
        /// opens the camera by the last space-separated word, so the serial must come last and
        /// contain no spaces.
        /// </summary>
        private static string CleanCameraName(ICameraInfo cameraInfo)
        {
            string driverType = cameraInfo[CameraInfoKey.UsbDriverTypeName];
            if(string.IsNullOrEmpty(driverType))
                driverType = cameraInfo[CameraInfoKey.VendorName];
            return $"{driverType} {cameraInfo[CameraInfoKey.ModelName]} - {cameraInfo[CameraInfoKey.SerialNumber]}";
        }
        #endregion

        /// <summary>
        /// Reports a shutter but does nothing to open or close it.
        /// </summary>
        public override bool Shutter => true;
        public override void OpenShutter() { }
        public override void CloseShutter() { }

        public override void Initialize(CommandArgs arguments)
        {
            _wavelengthFile = arguments.GetValue("WavelengthFile", "wavelength.csv");

            var cameraType = arguments.GetValueOrThrowException("CameraType");
            // For example, "Vendor Model - 1234" splits into words whose last is "1234", and that
            // is the name passed to the Pylon constructor.
            var navigationParts = cameraType.Split(" ");
            var name = navigationParts[navigationParts.Length - 1];

            _camera = new global::Basler.Pylon.Camera(name);
            // Subscribed before Open so the continuous-acquisition configuration is applied when
            // the camera opens.
            _camera.CameraOpened += Configuration.AcquireContinuous;
            _camera.Open();
            Logger.Info("Initiating " +  GetName + " - " + cameraType);

            var assembly = System.Reflection.Assembly.GetAssembly(typeof(PLCamera));
            if(assembly?.Location != null)
                Logger.Debug($"PLCamera version: {System.Diagnostics.FileVersionInfo.GetVersionInfo(assembly.Location).ProductVersion}");

            // TrySetValue is used so a camera that lacks this feature or value does not raise an
            // exception.
            _camera.Parameters[PLCamera.AcquisitionFrameRateEnable].TrySetValue(true);
            _camera.Parameters[PLCamera.PixelFormat].TrySetValue(PLCamera.PixelFormat.Mono12);

            // Goes through the binning setters, so the requested values are rounded to valid ones.
            // Both default to 1.
            BinningSpatial = arguments.GetValueInt("BinningSpatial", 1);
            BinningSpectral = arguments.GetValueInt("BinningSpectral", 1);

            // Only cameras whose info includes a network interface address get Ethernet warnings.
            // An address that fails to parse is passed as null.
            if ((_camera.CameraInfo as IInfo).ContainsKey(CameraInfoKey.NetworkInterfaceIpAddress))
            {
                var value = (_camera.CameraInfo as IInfo).GetValueOrDefault(CameraInfoKey.NetworkInterfaceIpAddress, "");
                var ipAddress = System.Net.IPAddress.TryParse(value, out System.Net.IPAddress netIpAddress);
                Warnings = string.Join(";",
                    EthernetCameraUtils.GetEthernetWarnings(ipAddress ? netIpAddress : null, EthernetCameraUtils.Driver.BaslerPylon));
            }
        }

        public override void PreCaptureFrames()
        {
            _camera.StreamGrabber.Start();
        }

        public override void CaptureFrame()
        {
            try
            {
                // Waits up to 4000 ms. A timeout throws, and the catch logs it, so a missed frame
                // is skipped rather than ending acquisition.
                using (IGrabResult grabResult = _camera.StreamGrabber?.RetrieveResult(4000, TimeoutHandling.ThrowException))
                {
                    // The timestamp is taken after the result arrives, so it marks retrieval
                    // rather than exposure.
                    var triggerTicks = PrecisionTime.UtcTicks;
                    if (grabResult != null && grabResult.GrabSucceeded)
                    {
                        var copy = grabResult.PixelData as byte[];
                        OnFrameCallback.OnFrame(new DataBuffer(in copy), triggerTicks, grabResult.ImageNumber);
                    }
                }
            }
            catch (Exception e)
            {
                Logger.Error(e, "Error capture frame");
            }
        }

        public override void PostCaptureFrames()
        {
            _camera.StreamGrabber?.Stop();
        }


        protected override void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                // Set before cleanup, so later calls skip it. Errors during teardown are
                // swallowed.
                _isDisposed = true;
                if (disposing)
                {
                    try
                    {
                        if (_camera == null)
                            return;
                        _camera.StreamGrabber?.Stop();
                        // Mirrors the subscription made in Initialize before the camera is closed
                        // and disposed.
                        _camera.CameraOpened -= Configuration.AcquireContinuous;
                        _camera.Close();
                        _camera.Dispose();
                    }
                    catch
                    {
                    }
                }

            }
            base.Dispose(disposing);
        }

        #region SDK functions
        /// <summary>
        /// Accepts slots 1 to 5; any other index throws a CodedException. The selector must be set
        /// before the read, because UserDefinedValue returns whichever slot is selected.
        /// </summary>
        protected int GetUserDefinedValue(int valueIndex)
        {
            string userDefinedName =
                valueIndex switch
                {
                    1 => PLCamera.UserDefinedValueSelector.Value1,
                    2 => PLCamera.UserDefinedValueSelector.Value2,
                    3 => PLCamera.UserDefinedValueSelector.Value3,
                    4 => PLCamera.UserDefinedValueSelector.Value4,
                    5 => PLCamera.UserDefinedValueSelector.Value5,
                    _ => throw new CodedException(CodedMessage.BaslerError, $"ArgumentOutOfRangeException valueIndex:({valueIndex})")
                };
            _camera.Parameters[PLCamera.UserDefinedValueSelector].SetValue(userDefinedName);
            return (int)_camera.Parameters[PLCamera.UserDefinedValue].GetValue();
        }
        /// <summary>
        /// Writes the value without a correction mode, unlike the binning setters, which round to
        /// the nearest valid value.
        /// </summary>
        protected void SetParameterValue(BaslerCameraParameter baslerCameraParameter, long value)
        {
            IntegerName valueName = baslerCameraParameter switch
            {
                BaslerCameraParameter.Width => PLCamera.Width,
                BaslerCameraParameter.Height => PLCamera.Height,
                BaslerCameraParameter.OffsetX => PLCamera.OffsetX,
                BaslerCameraParameter.OffsetY => PLCamera.OffsetY,
                _ => throw new CodedException(CodedMessage.BaslerError, $"ArgumentOutOfRangeException baslerCameraParameter:({baslerCameraParameter})")
            };
            _camera.Parameters[valueName].SetValue(value);
        }
        #endregion
    }
}
