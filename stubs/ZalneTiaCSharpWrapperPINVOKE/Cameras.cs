// Stand-in for ZalneTiaCSharpWrapperPINVOKE (see Core.cs). This part: the push-broom cameras.
// CameraManager.readSettingsFromPath reads every "*.set" file of a folder; each is plain
// "key=value" lines describing one camera:
//   id, serial, model (ZalneTiaModelId number), spatial, spectral, wavelength_start,
//   wavelength_end (nm), max_pixel_value, readout_time (us), temperature (C), lenses (names
//   separated by ';'), lens_fov (radians, ';'), lens_working_distance (cm, ';'), bad_pixels (';').
// detectCameras makes one simulated camera per file. A frame is spectral rows of spatial uint16
// pixels: (pixel + 2 * band + 3 * line + integration time / 100), plus a dark level of 100 for
// the raw options, limited to max_pixel_value; all dark when the shutter is closed.
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace zalnetia;

public static partial class ZalneTiaCSharpWrapperPINVOKE
{
    private const int Ok = 0, Error = -1, NotInitialized = -2, InvalidArgument = -3, Timeout = -4;
    private const int ParameterNotSupported = -4001, NoChange = -4002;
    private const int DarkLevel = 100;

    internal static Dictionary<string, string> ReadKeyValues(string file) => System.IO.File.ReadAllLines(file)
        .Select(l => l.Split('#')[0].Split('=', 2)).Where(p => p.Length == 2)
        .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);

    private static string[] List(Dictionary<string, string> s, string key) =>
        s.TryGetValue(key, out var v) && v.Length > 0 ? v.Split(';', StringSplitOptions.TrimEntries) : [];

    private static double Number(Dictionary<string, string> s, string key, double fallback) =>
        s.TryGetValue(key, out var v) && double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : fallback;

    internal sealed class SimCamera
    {
        public Dictionary<string, string> Settings;
        public string Id, Serial;
        public int Model;
        public uint MaxSpatial, FullSpectral, ReadoutTime;
        public ushort MaxPixel;
        public double[] Wavelengths;
        public string[] Lenses;
        public int[] BadPixels;
        public double Temperature;
        public bool Initialized, AcquisitionInitialized, Acquiring, ExternalTrigger, EventOutput, ShutterOpen = true;
        public uint LensId, IntegrationTime = 1000, FramePeriod = 10000, SpatialOffset, SpatialSize;
        public ushort AverageFrames = 1;
        public List<int> SpectralRoi;
        public long Line;
        public Stopwatch Clock = new();
        public SimStage Stage;
        public readonly Dictionary<string, object> Views = new();

        public uint SpectralSize => (uint)SpectralRoi.Count;

        /// <summary>Keeps one object per name for the buffers the camera owns, so their handles stay stable.</summary>
        public IntPtr View(string name, object value)
        {
            if (Views.Remove(name, out var old)) Delete(new HandleRef(null, Add(old)));
            Views[name] = value;
            return Add(value);
        }

        public ZalneTiaHeader BuildHeader()
        {
            var header = NewHeader(SpectralSize, SpatialSize);
            header.ID = Id;
            header.serialNumber = uint.TryParse(Serial, out var sn) ? sn : 0;
            header.integrationtime = IntegrationTime;
            header.frameperiod = FramePeriod;
            header.numberOfAvg = AverageFrames;
            header.readoutTime = (int)ReadoutTime;
            header.temperature = Temperature;
            header.maxFramerate = 1e6 / FramePeriod;
            header.lens = (int)LensId;
            header.windowStart = (int)SpatialOffset;
            header.windowStop = (int)(SpatialOffset + SpatialSize);
            header.resampled_spatial_size = SpatialSize;
            header.resampled_spectral_size = SpectralSize;
            header.data_ignore_value = MaxPixel;
            var bands = DefaultBands();
            (header.defaultR, header.defaultG, header.defaultB) = (bands[0], bands[1], bands[2]);
            SpectralRoi.Select(b => Wavelengths[b]).ToArray().CopyTo(header.spectralCalib, 0);
            Array.Fill(header.QE, 1.0);
            Array.Copy(ReMatrix(), header.RE, header.RE.Length);
            Array.Fill(header.background, (double)DarkLevel);
            Array.Fill(header.backgroundLast, (double)DarkLevel);
            header.badPixels = BadPixels;
            header.nobp = BadPixels.Length;
            header.availableMatrices[4] = (byte)(BadPixels.Length > 0 ? 1 : 0);
            return header;
        }

        public double[] ReMatrix()
        {
            var re = new double[SpectralSize * SpatialSize];
            for (var b = 0; b < SpectralSize; b++)
            for (var p = 0; p < SpatialSize; p++)
                re[b * SpatialSize + p] = 1.0 + 0.001 * p;
            return re;
        }

        /// <summary>One-based numbers of the bands nearest to 640, 550 and 460 nm.</summary>
        public uint[] DefaultBands() => new[] { 640.0, 550.0, 460.0 }
            .Select(w => (uint)SpectralRoi.Select((b, i) => (d: Math.Abs(Wavelengths[b] - w), i)).MinBy(x => x.d).i + 1).ToArray();

        public ushort[] Frame(long line, int option)
        {
            var frame = new ushort[SpectralSize * SpatialSize];
            var dark = option is 0 or 1 ? DarkLevel : 0;
            for (var b = 0; b < SpectralSize; b++)
            for (var p = 0; p < SpatialSize; p++)
            {
                var signal = ShutterOpen
                    ? SpatialOffset + p + 2 * SpectralRoi[b] + 3 * line + IntegrationTime / 100
                    : 0;
                frame[b * SpatialSize + p] = (ushort)Math.Min(signal + dark, MaxPixel);
            }
            return frame;
        }
    }

    internal sealed class SimCameraManager
    {
        public readonly List<Dictionary<string, string>> Settings = new();
        public readonly List<SimCamera> Cameras = new();
    }

    private static SimCamera Cam(HandleRef h) => Get<SimCamera>(h);

    public static string CameraManager_getLibraryVersion() => "4.2.0-standin";
    public static IntPtr new_CameraManager() => Add(new SimCameraManager());
    public static void delete_CameraManager(HandleRef h)
    {
        foreach (var c in Get<SimCameraManager>(h)?.Cameras ?? []) Delete(new HandleRef(null, Add(c)));
        Delete(h);
    }

    public static bool CameraManager_readSettingsFromPath(HandleRef h, string path)
    {
        var m = Get<SimCameraManager>(h);
        m.Settings.Clear();
        if (!Directory.Exists(path)) return false;
        foreach (var file in Directory.GetFiles(path).Where(f => Path.GetExtension(f).Equals(".set", StringComparison.OrdinalIgnoreCase)).Order())
        {
            var s = ReadKeyValues(file);
            if (s.ContainsKey("id")) m.Settings.Add(s);
            else Log(3, "Settings file without id: " + file);
        }
        Log(0, $"Read {m.Settings.Count} camera settings from {path}");
        return m.Settings.Count > 0;
    }

    public static bool CameraManager_detectCameras(HandleRef h, bool includeSimulated)
    {
        var m = Get<SimCameraManager>(h);
        m.Cameras.Clear();
        foreach (var s in m.Settings)
        {
            var spectral = (uint)Number(s, "spectral", 16);
            var start = Number(s, "wavelength_start", 400);
            var end = Number(s, "wavelength_end", 1000);
            var c = new SimCamera
            {
                Settings = s,
                Id = s["id"],
                Serial = s.GetValueOrDefault("serial", "0"),
                Model = (int)Number(s, "model", 0),
                MaxSpatial = (uint)Number(s, "spatial", 32),
                FullSpectral = spectral,
                ReadoutTime = (uint)Number(s, "readout_time", 200),
                MaxPixel = (ushort)Number(s, "max_pixel_value", 65535),
                Temperature = Number(s, "temperature", 20),
                Wavelengths = Enumerable.Range(0, (int)spectral).Select(i => start + (spectral > 1 ? i * (end - start) / (spectral - 1) : 0)).ToArray(),
                Lenses = List(s, "lenses") is { Length: > 0 } l ? l : ["1x"],
                BadPixels = List(s, "bad_pixels").Select(int.Parse).ToArray(),
            };
            c.SpatialSize = c.MaxSpatial;
            c.SpectralRoi = Enumerable.Range(0, (int)spectral).ToList();
            m.Cameras.Add(c);
            Log(0, $"Detected camera {c.Id} ({c.Serial})");
        }
        return m.Cameras.Count > 0;
    }

    public static uint CameraManager_getCount(HandleRef h) => (uint)Get<SimCameraManager>(h).Cameras.Count;
    public static IntPtr CameraManager_getCameraByIndex(HandleRef h, uint index) =>
        index < Get<SimCameraManager>(h).Cameras.Count ? Add(Get<SimCameraManager>(h).Cameras[(int)index]) : IntPtr.Zero;

    public static void delete_Camera(HandleRef h) => Delete(h);
    public static string Camera_getId(HandleRef h) => Cam(h).Id;
    public static string Camera_getSerialNumber(HandleRef h) => Cam(h).Serial;
    public static int Camera_getModelId(HandleRef h) => Cam(h).Model;
    public static uint Camera_getLensCount(HandleRef h) => (uint)Cam(h).Lenses.Length;
    public static string Camera_getLensNameFromId(HandleRef h, uint id) => id < Cam(h).Lenses.Length ? Cam(h).Lenses[id] : "";
    public static int Camera_useLensId(HandleRef h, uint id)
    {
        var c = Cam(h);
        if (id >= c.Lenses.Length) return InvalidArgument;
        if (id == c.LensId) return NoChange;
        c.LensId = id;
        return Ok;
    }
    public static string Camera_getLensName(HandleRef h) => Cam(h).Lenses[Cam(h).LensId];
    public static uint Camera_getLensId(HandleRef h) => Cam(h).LensId;
    public static uint Camera_getLensSettingMismatchCount(HandleRef h) => 0;
    public static string Camera_getLensSettingMismatchByIndex(HandleRef h, uint index) => "";
    public static uint Camera_getLensSettingErrorCount(HandleRef h) => 0;
    public static string Camera_getLensSettingErrorByIndex(HandleRef h, uint index) => "";
    public static int Camera_getLensWorkingDistance(HandleRef h, ref double cm) => LensValue(h, "lens_working_distance", ref cm);
    public static int Camera_getLensFieldOfView(HandleRef h, ref double radians) => LensValue(h, "lens_fov", ref radians);

    private static int LensValue(HandleRef h, string key, ref double value)
    {
        var values = List(Cam(h).Settings, key);
        if (Cam(h).LensId >= values.Length) return ParameterNotSupported;
        value = double.Parse(values[Cam(h).LensId], CultureInfo.InvariantCulture);
        return Ok;
    }

    public static bool Camera_readyForInit(HandleRef h) => Cam(h).Temperature < 40;
    public static int Camera_init(HandleRef h, uint bufferSize, uint bufferSizePreProcessing)
    {
        if (bufferSize == 0) return InvalidArgument;
        Cam(h).Initialized = true;
        Log(0, $"Camera {Cam(h).Id} initialized with {bufferSize} buffers");
        return Ok;
    }
    public static int Camera_initAcquisition(HandleRef h)
    {
        if (!Cam(h).Initialized) return NotInitialized;
        Cam(h).AcquisitionInitialized = true;
        return Ok;
    }
    public static int Camera_preAcquisition(HandleRef h) => Cam(h).AcquisitionInitialized ? Ok : NotInitialized;
    public static int Camera_waitForPreAcquisitionComplete(HandleRef h) => Camera_preAcquisition(h);

    public static int Camera_startAcquisitionNoWait(HandleRef h)
    {
        var c = Cam(h);
        if (!c.AcquisitionInitialized) return NotInitialized;
        c.Acquiring = true;
        c.Line = 0;
        c.Clock.Restart();
        return Ok;
    }
    public static int Camera_startAcquisition(HandleRef h, uint timeoutMs) => Camera_startAcquisitionNoWait(h);
    public static int Camera_stopAcquisition(HandleRef h)
    {
        Cam(h).Acquiring = false;
        return Ok;
    }
    public static int Camera_setEventOutputEnabled(HandleRef h, bool enabled)
    {
        Cam(h).EventOutput = enabled;
        return Ok;
    }
    public static int Camera_getAcquisitionStatus(HandleRef h) => Cam(h).Acquiring ? 2 : 0;

    public static uint Camera_getIntegrationTime(HandleRef h) => Cam(h).IntegrationTime;
    public static int Camera_setIntegrationTime(HandleRef h, uint us)
    {
        var c = Cam(h);
        if (us == 0 || us + c.ReadoutTime > c.FramePeriod) return InvalidArgument;
        c.IntegrationTime = us;
        return Ok;
    }
    public static uint Camera_getFramePeriod(HandleRef h) => Cam(h).FramePeriod;
    public static int Camera_setFramePeriod(HandleRef h, uint us)
    {
        var c = Cam(h);
        if (us <= c.ReadoutTime) return InvalidArgument;
        c.FramePeriod = us;
        c.IntegrationTime = Math.Min(c.IntegrationTime, us - c.ReadoutTime);
        return Ok;
    }
    public static ushort Camera_getAverageFrames(HandleRef h) => Cam(h).AverageFrames;
    public static int Camera_setAverageFrames(HandleRef h, ushort frames)
    {
        if (frames == 0) return InvalidArgument;
        Cam(h).AverageFrames = frames;
        return Ok;
    }

    public static bool Camera_getParameter__SWIG_0(HandleRef h, string name, ref double value)
    {
        uint u = 0;
        if (name == "max_framerate")
        {
            value = 1e6 / (Cam(h).ReadoutTime + 1);
            return true;
        }
        if (!Camera_getParameter__SWIG_1(h, name, ref u)) return false;
        value = u;
        return true;
    }

    public static bool Camera_getParameter__SWIG_1(HandleRef h, string name, ref uint value)
    {
        switch (name)
        {
            case "readout_time": value = Cam(h).ReadoutTime; return true;
            case "resampled_spatial_size": value = Cam(h).MaxSpatial; return true;
            default: return false;
        }
    }

    public static uint Camera_getSpatialSize(HandleRef h) => Cam(h).SpatialSize;
    public static uint Camera_getSpectralSize(HandleRef h) => Cam(h).SpectralSize;
    public static uint Camera_getMaxSpatialSize(HandleRef h) => Cam(h).MaxSpatial;
    public static uint Camera_getResampledSpatialSize(HandleRef h) => Cam(h).SpatialSize;
    public static uint Camera_getResampledSpectralSize(HandleRef h) => Cam(h).SpectralSize;
    public static bool Camera_getResamplingEnabled__SWIG_0(HandleRef h) => false;
    public static bool Camera_getResamplingEnabled__SWIG_1(HandleRef h, ref bool spectral, ref bool spatial)
    {
        spectral = spatial = false;
        return false;
    }
    public static bool Camera_getSpectralROISupport(HandleRef h) => true;
    public static IntPtr Camera_getSpectralROI(HandleRef h) => Add(new List<int>(Cam(h).SpectralRoi));
    public static int Camera_setSpectralROI(HandleRef h, HandleRef bands)
    {
        var list = Get<List<int>>(bands);
        if (list == null) return Fail("null band list", InvalidArgument);
        var c = Cam(h);
        if (list.Count == 0 || list.Any(b => b < 0 || b >= c.FullSpectral) || list.Distinct().Count() != list.Count) return InvalidArgument;
        c.SpectralRoi = list.Order().ToList();
        return Ok;
    }
    public static int Camera_getSpatialROI(HandleRef h, ref uint offset, ref uint size)
    {
        offset = Cam(h).SpatialOffset;
        size = Cam(h).SpatialSize;
        return Ok;
    }
    public static int Camera_setSpatialROI(HandleRef h, uint offset, uint size)
    {
        var c = Cam(h);
        if (size == 0 || offset + size > c.MaxSpatial) return InvalidArgument;
        (c.SpatialOffset, c.SpatialSize) = (offset, size);
        return Ok;
    }

    public static IntPtr Camera_getSpectralCalibrationMatrix(HandleRef h) =>
        Cam(h).View("spectral", new Buffer<double>(Cam(h).SpectralRoi.Select(b => Cam(h).Wavelengths[b]).ToArray()));
    public static IntPtr Camera_getFullSpectralCalibrationMatrix(HandleRef h) => Cam(h).View("full", new Buffer<double>(Cam(h).Wavelengths));
    public static IntPtr Camera_getREMatrix(HandleRef h) => Cam(h).View("re", new Buffer<double>(Cam(h).ReMatrix()));
    public static IntPtr Camera_getTemperatureCompensationModel(HandleRef h)
    {
        // Two columns of spectral rows: offset, then slope per degree.
        var c = Cam(h);
        var model = new double[2 * c.SpectralSize];
        for (var b = 0; b < c.SpectralSize; b++) model[c.SpectralSize + b] = 0.01;
        return c.View("tcm", new Buffer<double>(model));
    }
    public static ushort Camera_getMaxPixelValue(HandleRef h) => Cam(h).MaxPixel;
    public static IntPtr Camera_getBadPixels(HandleRef h) => Cam(h).View("bad", new Buffer<int>(Cam(h).BadPixels));
    public static IntPtr Camera_getDefaultBands(HandleRef h) => DefaultBands(Cam(h).BuildHeader());
    public static bool Camera_getBinningSupported(HandleRef h) => false;
    public static uint Camera_getSpectralBinning(HandleRef h) => 1;
    public static uint Camera_getSpatialBinning(HandleRef h) => 1;
    public static int Camera_updateBinaryHeader(HandleRef h)
    {
        Cam(h).View("header", new Buffer<byte>(Cam(h).BuildHeader().CreateHeader()));
        return Ok;
    }
    public static IntPtr Camera_getRawBinaryHeader(HandleRef h)
    {
        if (!Cam(h).Views.ContainsKey("header")) Camera_updateBinaryHeader(h);
        return Add(Cam(h).Views["header"]);
    }
    public static int Camera_getSensorTemperature(HandleRef h, ref double t)
    {
        t = Cam(h).Temperature;
        return Ok;
    }
    public static bool Camera_getUseExternalTrigger(HandleRef h) => Cam(h).ExternalTrigger;
    public static int Camera_setUseExternalTrigger(HandleRef h, bool enabled)
    {
        Cam(h).ExternalTrigger = enabled;
        return Ok;
    }
    public static int Camera_getShutterStatus(HandleRef h) => Cam(h).ShutterOpen ? 1 : 2;
    public static int Camera_openShutter(HandleRef h)
    {
        Cam(h).ShutterOpen = true;
        return Ok;
    }
    public static int Camera_closeShutter(HandleRef h)
    {
        Cam(h).ShutterOpen = false;
        return Ok;
    }

    /// <summary>
    /// Waits for the next line of the running acquisition (one per frame period, counted from the
    /// start) and returns it, or null when none comes within the timeout. The line stays valid
    /// until releaseImage or the next call.
    /// </summary>
    public static IntPtr Camera_getNextImage(HandleRef h, int option, int timeoutMs)
    {
        var c = Cam(h);
        if (!c.Acquiring) return IntPtr.Zero;
        var due = TimeSpan.FromMicroseconds((double)(c.Line + 1) * c.FramePeriod * c.AverageFrames);
        var wait = due - c.Clock.Elapsed;
        if (wait > TimeSpan.FromMilliseconds(timeoutMs))
        {
            Thread.Sleep(Math.Max(timeoutMs, 0));
            return IntPtr.Zero;
        }
        if (wait > TimeSpan.Zero) Thread.Sleep(wait);
        var behind = (uint)Math.Max(0, (long)(c.Clock.Elapsed.TotalMicroseconds / ((double)c.FramePeriod * c.AverageFrames)) - c.Line - 1);
        var line = new Struct();
        line.Set("buffer", new Buffer<ushort>(c.Frame(c.Line, option)));
        var stage = new Struct();
        stage.Set("target_speed_reached", c.Stage?.TargetSpeedReached ?? false);
        line.Set("stage", stage);
        var stat = new Struct();
        stat.Set("frame_number", (ulong)c.Line);
        stat.Set("behind_frames", behind);
        line.Set("stat", stat);
        line.Set("timestamp_host_ns", (ulong)(DateTime.UtcNow - DateTime.UnixEpoch).Ticks * 100);
        c.Line++;
        return c.View("line", line);
    }

    public static int Camera_releaseImage(HandleRef h)
    {
        var c = Cam(h);
        if (c.Views.Remove("line", out var line)) Delete(new HandleRef(null, Add(line)));
        return Ok;
    }

    public static int Camera_setIncludeStageMetadata(HandleRef h, HandleRef stage)
    {
        Cam(h).Stage = Get<SimStage>(stage);
        return Ok;
    }
}
