/*
 * Exposes a legacy camera through the Camera base and ICameraDevice by forwarding nearly every
 * property and action to a Wrapper instance that it creates and owns. Initialize must run before
 * Wavelengths is read. It initializes the wrapper with an optional missing-pixels file path. It
 * then turns the wrapper's four wavelength coefficients into a semicolon-separated list with one
 * value per row. The three capture calls are forwarded unchanged, and CaptureFrame passes the
 * base's OnFrameCallback so that captured frames go back through the base class.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using static System.String;

namespace Jallavia.Hardware.InnoSpec
{
    public class InnoSpecCamera : Camera, ICameraDevice
    {
        private bool _isDisposed;
        
        private readonly Wrapper _wrapper;
        /// <summary>
        /// Always returns the same single entry, whatever arguments are passed.
        /// </summary>
        public static CameraTypeItem[] GetAvailableDevices(CommandArgs arguments)
        {
            return [new CameraTypeItem("RedEye")];
        }
        
        public override float FrameRate
        {
            get => _wrapper.GetFrameRate();
            set => _wrapper.SetFrameRate(value);
        }
        public override int ImageWidth => _wrapper.FrameHeight;
        public override int ImageHeight => _wrapper.FrameWidth;
        public override string Wavelengths => _wavelength;
        
        /// <summary>
        /// The largest 14-bit value, 16383.
        /// </summary>
        public override float MaxSignal => (1 << 14) - 1;

        public override float IntegrationTime
        {
            // The wrapper's exposure value is multiplied by 1000 here and divided by 1000 in the
            // setter, so a wrapper value of 0.01 reads as 10.
            get => (float)(_wrapper.GetExposureTime() * 1000);
            set => _wrapper.SetExposureTime((double)value / 1000);
        }

        // API function returns float value - convert to int with rounding
        public int MaximumFrameRate => (int)(_wrapper.GetCameraFrameRate() + 0.999999f);
        public override float Temperature => _wrapper.GetSensorTemperature();
        public override DataSize DataSize => DataSize.DATA16;
        public override Interleave Interleave => Interleave.BSQ;

        public override string GetName => "INNO-SPEC RedEye (Legacy)";
        public override string GetCameraType => GetType().ToString();

        public InnoSpecCamera(IRuntime runtime) : base(runtime)
        {
            // The wrapper receives this camera and is disposed with it in Dispose.
            _wrapper = new Wrapper(this);
        }

        public override void PreCaptureFrames() => _wrapper.PreCaptureFrames();
        public override void CaptureFrame() => _wrapper.CaptureFrame(OnFrameCallback);
        public override void PostCaptureFrames() => _wrapper.PostCaptureFrames();
        
        /// <summary>
        /// The flag makes sure the wrapper is disposed at most once, while the base Dispose still
        /// runs on every call.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!_isDisposed)
            {
                _isDisposed = true;
                if (disposing)
                {
                    _wrapper.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Stays null until Initialize builds it, so Wavelengths returns null before then.
        /// </summary>
        private string _wavelength;

        /// <summary>
        /// Passes a null path to the wrapper when the MissingPixelsFilePath argument is absent. The
        /// wrapper's coefficient array must hold at least four values.
        /// </summary>
        public override void Initialize(CommandArgs arguments)
        {
            var missingPixelsFile = arguments.GetValue("MissingPixelsFilePath", (string)null);
            _wrapper.Init(missingPixelsFile);

            var wl = _wrapper.WavelengthCoefficients;
            float a = wl[0];
            float b = wl[1];
            float c = wl[2];
            float d = wl[3];

            // One wavelength is produced for each row from 0 to ImageHeight - 1, so a height of 0
            // gives an empty string.
            int n = ImageHeight;
            var sb = new StringBuilder();

            for (int i = 0; i < n; i++)
            {
                // The separator goes before every entry except the first, so there is no trailing
                // ';'.
                if (i > 0) sb.Append(';');

                // Poly3: a + b*x + c*x^2 + d*x^3
                float val = a + b * i + c * i * i + d * i * i * i;
                // One decimal place in the invariant culture, joined with ';'; with a=900, b=2,
                // c=d=0 the string starts "900.0;902.0;904.0".
                sb.Append(val.ToString("F1", CultureInfo.InvariantCulture));
            }

            _wavelength = sb.ToString();
        }

        public override bool Shutter => _wrapper.IsShutterOpen;
        public override void CloseShutter() => _wrapper.CloseShutter();
        public override void OpenShutter() => _wrapper.OpenShutter();
    }
}
