/*
 * Static helpers around the zalnetia SDK camera: running an SDK call and logging any non-OK
 * status, deriving a field-of-view figure from lens data, picking the data folder, formatting the
 * spectral calibration as text, and building a file header from the camera's raw binary header.
 * GetFieldOfView routes both of its lens queries through ExecuteAndLog, so a failing query is
 * logged with the calling method's name before the method gives up with 0.0.
 */
using System.Globalization;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using NLog;

namespace Jallavia.Hardware.ZalneTia
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Runtime.CompilerServices;
    using System.Text;
    using zalnetia;

    public abstract class ZalneTiaHelper
    {
        private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

        protected ZalneTiaHelper()
        {
        }

        /// <summary>
        /// Runs the call once and returns its status unchanged; only a status other than OK is
        /// logged, as a warning naming the caller (filled in by CallerMemberName), the context and,
        /// when given, the serial number.
        /// </summary>
        public static ReturnCode ExecuteAndLog(
            Func<ReturnCode> deviceAction,
            string context = "",
            string serialNo = "",
            [CallerMemberName] string caller = "")
        {
            var actionName = deviceAction.Method.Name;
            var status = deviceAction();
            if (status != ReturnCode.OK)
            {
                var s = string.IsNullOrEmpty(serialNo) ? " " : $" [S/ N: {serialNo}]";
                Logger.Warn($"{caller}:'{actionName}' [{context}]{s} returned {status} ({(int)status}).");
            }

            return status;
        }

        public static double GetFieldOfView(Camera camera, string motorType = "translation")
        {
            var fieldOfViewRadians = 0.0;
            var fovStatus = ExecuteAndLog(() => camera.getLensFieldOfView(ref fieldOfViewRadians));
            // Only statuses ordered below OK abort with 0.0; OK and anything above it go on to use
            // the value read.
            if (fovStatus < ReturnCode.OK)
            {
                return 0.0;
            }

            if (StringHelper.EqualsIgnoreCase(motorType, "translation"))
            {
                var workingDistanceCm = 0.0;
                var wdStatus = ExecuteAndLog(() => camera.getLensWorkingDistance(ref workingDistanceCm));
                if (wdStatus < ReturnCode.OK)
                {
                    return 0.0;
                }

                // A zero distance is only logged; the formula below then yields 0.
                if (workingDistanceCm == 0.0)
                {
                    Logger.Warn("getLensWorkingDistance returned 0. Cannot calculate Field Of View.");
                }

                // The full width at the working distance is 2·d·tan(fov/2) in cm, and the extra
                // factor 10 gives millimetres, e.g. d = 50 cm, fov = 0.2 rad gives 20·50·tan(0.1)
                // ≈ 100.3.
                return 20.0 * workingDistanceCm * Math.Tan(fieldOfViewRadians / 2.0);
            }

            if (StringHelper.EqualsIgnoreCase(motorType, "rotation"))
            {
                return fieldOfViewRadians * (180 / Math.PI); // Convert Radians to Degrees
            }

            // Any other motor type gets the angle in radians as read.
            return fieldOfViewRadians;
        }

        public static string GetFolderOrDefault(CommandArgs arguments)
        {
            var defaultHome = GetZalneTiaDefaultHome();
            // An explicitly empty SetFilePath also falls back to the default, which is itself
            // empty when no candidate folder exists.
            var setFilePath = arguments.GetValue("SetFilePath", defaultHome);
            return setFilePath.Length > 0 ? setFilePath : defaultHome;
        }

        public static string GetZalneTiaDefaultHome()
        {
            string[] candidates =
            {
                @"C:\Users\Public\ZalneTia", // Windows 10
                @"C:\Users\Public\Documents\ZalneTia" // Win 7 path
            };
            // Candidates are tried in order and the first existing folder wins; an empty string is
            // returned if none exists.
            return candidates.FirstOrDefault(Directory.Exists) ?? "";
        }

        public static string GetWavelengthsFromVector(ConstBufferDouble spectralCalib)
        {
            var wavelengths = spectralCalib.getList(); // this copies the data only when wavelengths are needed (one or two times per file)
            var sb = new StringBuilder();
            // Values are joined with ';' in the invariant culture, so the decimal separator is
            // always '.', e.g. [400.5, 401] gives "400.5;401"; an empty list gives an empty
            // string.
            for (var i = 0; i < wavelengths.Count; i++)
            {
                if (i > 0)
                {
                    sb.Append(';');
                }

                sb.Append(wavelengths[i].ToString(CultureInfo.InvariantCulture));
            }

            return sb.ToString();
        }

        public static ZalneTiaHeader CreateHeader(Camera camera, int? ignoreFrameCount)
        {
            // Called before getRawBinaryHeader so the raw header is updated before its bytes are
            // copied into an array sized from it.
            camera.updateBinaryHeader();
            var rawBinaryHeader = camera.getRawBinaryHeader();
            var bytes = new byte[rawBinaryHeader.size];
            rawBinaryHeader.copyToDestination(bytes);
            // Date, start time and skipped-at-start count overwrite what the parsed bytes held; a
            // null ignoreFrameCount counts as 0 skipped frames.
            var header = new ZalneTiaHeader(bytes)
            {
                acquisition_date = ZalneTiaHeader.Hyspexdate_t.Now,
                acquisition_starttime = ZalneTiaHeader.Hyspextime_t.Now,
                frames_skipped_at_start = (uint)(ignoreFrameCount == null ? 0 : ignoreFrameCount.Value),
                frames_skipped_at_end = 0,
            };
            // Writes the sensor temperature straight into the header field by reference.
            camera.getSensorTemperature(ref header.temperature_start);
            return header;
        }
    }
}
