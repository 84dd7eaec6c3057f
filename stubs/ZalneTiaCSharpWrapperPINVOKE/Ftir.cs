// Stand-in for ZalneTiaCSharpWrapperPINVOKE (see Core.cs). This part: the Telops FTIR cameras and
// their data: cube files, reference averaging, radiance to reflectance, and conversion to ENVI.
// FTIRCameraManager.readCameraConfigFile reads "key=value" lines: cameras (ids separated by ';'),
// spatial (pixels per line), lines (lines per cube), spectral, wavelength_start, wavelength_end
// (nm), temperature (C), output_dir; a key may be prefixed "<id>." for one camera.
// A cube (.sc) is: "ZTSC", int version 1, long cube id, uint lines, uint spatial, uint spectral,
// spectral doubles (wavelengths), then per line spectral rows of spatial float32 radiances.
// Each measurement while recording writes one cube "<output_dir>/<prefix>.sc" plus the raw
// interferogram counts "<prefix>.raw" (uint16, same order), and lists "raw;sc". The simulated
// radiance is 1000 + 10 * band + pixel + line + 50 * (cube number).
// Reflectance is Rl + (Rh - Rl) * (M - L) / (H - L), with H and L the averaged high and low
// reflectivity references, Rh the high-reflectance correction map (1 without one) and Rl one minus
// the high-emissivity correction map (0 without one); a map is a cube whose first line is used,
// repeated over pixels or bands when it has only one. Undefined values get the data ignore value.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;

namespace zalnetia;

public static partial class ZalneTiaCSharpWrapperPINVOKE
{
    internal const float FtirIgnoreValue = 1000;
    private const int FtirCalibrationOk = 0, FtirCalibrationOngoing = 2;
    private const int StateHibernate = 1, StateCalibrating = 2, StateSpectrometer = 3;

    /// <summary>A cube: lines of spectral x spatial values, with a wavelength per band.</summary>
    internal sealed class Cube
    {
        public long Id;
        public uint Lines, Spatial, Spectral;
        public double[] Wavelengths;
        public float[] Data;

        public int FrameValues => (int)(Spatial * Spectral);
        public float[] Frame(int line) => Data.AsSpan(line * FrameValues, FrameValues).ToArray();

        public void Write(string path)
        {
            using var w = new BinaryWriter(System.IO.File.Create(path));
            w.Write("ZTSC"u8);
            w.Write(1);
            w.Write(Id);
            w.Write(Lines);
            w.Write(Spatial);
            w.Write(Spectral);
            foreach (var d in Wavelengths) w.Write(d);
            w.Write(MemoryMarshal.AsBytes(Data.AsSpan()));
        }

        public static Cube Read(string path)
        {
            try
            {
                using var r = new BinaryReader(System.IO.File.OpenRead(path));
                if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "ZTSC" || r.ReadInt32() != 1) return null;
                var c = new Cube { Id = r.ReadInt64(), Lines = r.ReadUInt32(), Spatial = r.ReadUInt32(), Spectral = r.ReadUInt32() };
                c.Wavelengths = Enumerable.Range(0, (int)c.Spectral).Select(_ => r.ReadDouble()).ToArray();
                var bytes = r.ReadBytes(c.FrameValues * (int)c.Lines * sizeof(float));
                if (bytes.Length != c.FrameValues * c.Lines * sizeof(float)) return null;
                c.Data = MemoryMarshal.Cast<byte, float>(bytes).ToArray();
                return c;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                return null;
            }
        }

        /// <summary>The cube without the bands inside any of the [from, to] wavelength ranges.</summary>
        public Cube Exclude(double[] ranges)
        {
            if (ranges == null || ranges.Length < 2) return this;
            var keep = Enumerable.Range(0, (int)Spectral).Where(b =>
                !Enumerable.Range(0, ranges.Length / 2).Any(i => Wavelengths[b] >= ranges[2 * i] && Wavelengths[b] <= ranges[2 * i + 1])).ToArray();
            var c = new Cube { Id = Id, Lines = Lines, Spatial = Spatial, Spectral = (uint)keep.Length, Wavelengths = keep.Select(b => Wavelengths[b]).ToArray() };
            c.Data = new float[c.FrameValues * Lines];
            for (var l = 0; l < Lines; l++)
            for (var i = 0; i < keep.Length; i++)
                Array.Copy(Data, l * FrameValues + keep[i] * Spatial, c.Data, l * c.FrameValues + i * Spatial, Spatial);
            return c;
        }
    }

    internal sealed class SimFtirCamera
    {
        public Dictionary<string, string> Settings;
        public string Id, Prefix = "cube", OutputDir;
        public uint Spatial, Lines, Spectral;
        public double[] Wavelengths;
        public double IntegrationTime = 100, SpectralResolution = 4, DistanceSetpoint = 190, Temperature;
        public bool AutoIntegration, KeepDistance, Recording, Measuring, Previewing;
        public int State = StateSpectrometer, CalibrationStatus = FtirCalibrationOk;
        public long CubeNumber;
        public readonly List<string> Datacubes = new();
        public readonly Dictionary<string, object> Views = new();

        public float Radiance(long cube, int line, int pixel, int band) => 1000f + 10 * band + pixel + line + 50 * cube;

        /// <summary>Records one cube when recording: writes the .sc and .raw files and lists them.</summary>
        public void Measure()
        {
            if (!Recording) return;
            var number = CubeNumber++;
            var cube = new Cube { Id = number, Lines = Lines, Spatial = Spatial, Spectral = Spectral, Wavelengths = Wavelengths };
            cube.Data = new float[cube.FrameValues * Lines];
            for (var l = 0; l < Lines; l++)
            for (var b = 0; b < Spectral; b++)
            for (var p = 0; p < Spatial; p++)
                cube.Data[l * cube.FrameValues + b * Spatial + p] = Radiance(number, l, p, b);
            Directory.CreateDirectory(OutputDir);
            var basePath = Path.Combine(OutputDir, Prefix);
            System.IO.File.WriteAllBytes(basePath + ".raw", MemoryMarshal.AsBytes(cube.Data.Select(v => (ushort)v).ToArray().AsSpan()).ToArray());
            cube.Write(basePath + ".sc");
            lock (Datacubes) Datacubes.Add(basePath + ".raw;" + basePath + ".sc");
        }
    }

    internal sealed class SimFtirManager
    {
        public Dictionary<string, string> Settings;
        public readonly List<SimFtirCamera> Cameras = new();
    }

    private static SimFtirCamera Ftir(HandleRef h) => Get<SimFtirCamera>(h);

    public static IntPtr new_FTIRCameraManager__SWIG_0(string path)
    {
        var h = new_FTIRCameraManager__SWIG_1();
        if (!string.IsNullOrEmpty(path) && FTIRCameraManager_readCameraConfigFile(new HandleRef(null, h), path))
            FTIRCameraManager_detectCameras(new HandleRef(null, h));
        return h;
    }
    public static IntPtr new_FTIRCameraManager__SWIG_1() => Add(new SimFtirManager());
    public static void delete_FTIRCameraManager(HandleRef h) => Delete(h);

    public static bool FTIRCameraManager_readCameraConfigFile(HandleRef h, string path)
    {
        try
        {
            Get<SimFtirManager>(h).Settings = ReadKeyValues(path);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    public static bool FTIRCameraManager_detectCameras(HandleRef h)
    {
        var m = Get<SimFtirManager>(h);
        m.Cameras.Clear();
        if (m.Settings == null) return false;
        foreach (var id in List(m.Settings, "cameras"))
        {
            double N(string key, double fallback) => Number(m.Settings, id + "." + key, Number(m.Settings, key, fallback));
            var spectral = (uint)N("spectral", 8);
            var start = N("wavelength_start", 3000);
            var end = N("wavelength_end", 5000);
            m.Cameras.Add(new SimFtirCamera
            {
                Settings = m.Settings,
                Id = id,
                Spatial = (uint)N("spatial", 16),
                Lines = (uint)N("lines", 4),
                Spectral = spectral,
                Wavelengths = Enumerable.Range(0, (int)spectral).Select(i => start + (spectral > 1 ? i * (end - start) / (spectral - 1) : 0)).ToArray(),
                Temperature = N("temperature", -180),
                OutputDir = m.Settings.GetValueOrDefault(id + ".output_dir") ?? m.Settings.GetValueOrDefault("output_dir") ??
                    Path.Combine(Path.GetTempPath(), "zalnetia_ftir", id),
            });
        }
        return m.Cameras.Count > 0;
    }

    public static uint FTIRCameraManager_getCameraCount(HandleRef h) => (uint)Get<SimFtirManager>(h).Cameras.Count;
    public static IntPtr FTIRCameraManager_getCameraByIndex(HandleRef h, uint i) =>
        i < Get<SimFtirManager>(h).Cameras.Count ? Add(Get<SimFtirManager>(h).Cameras[(int)i]) : IntPtr.Zero;

    public static void delete_FTIRCamera(HandleRef h) => Delete(h);
    public static bool FTIRCamera_lessThan(HandleRef h, HandleRef other) =>
        Ftir(other) == null ? Fail("null camera", false) : string.CompareOrdinal(Ftir(h).Id, Ftir(other).Id) < 0;
    public static bool FTIRCamera_equals(HandleRef h, HandleRef other) =>
        Ftir(other) == null ? Fail("null camera", false) : Ftir(h).Id == Ftir(other).Id;

    public static int FTIRCamera_startCalibration(HandleRef h)
    {
        var c = Ftir(h);
        if (c.State != StateSpectrometer || c.Measuring) return Error;
        c.State = StateCalibrating;
        c.CalibrationStatus = FtirCalibrationOngoing;
        Task.Delay(200).ContinueWith(_ =>
        {
            if (c.State != StateCalibrating) return;
            c.CalibrationStatus = FtirCalibrationOk;
            c.State = StateSpectrometer;
        });
        return Ok;
    }
    public static int FTIRCamera_stopCalibration(HandleRef h)
    {
        var c = Ftir(h);
        if (c.State != StateCalibrating) return Error;
        c.State = StateSpectrometer;
        c.CalibrationStatus = 1;
        return Ok;
    }
    public static int FTIRCamera_getCalibrationStatus(HandleRef h) => Ftir(h).CalibrationStatus;
    public static int FTIRCamera_setPrefix(HandleRef h, string prefix)
    {
        if (string.IsNullOrEmpty(prefix) || prefix.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return InvalidArgument;
        Ftir(h).Prefix = prefix;
        return Ok;
    }
    public static string FTIRCamera_getPrefix(HandleRef h) => Ftir(h).Prefix;

    /// <summary>Starts a measurement: one cube is recorded after the integration time.</summary>
    public static int FTIRCamera_startMeasurement(HandleRef h)
    {
        var c = Ftir(h);
        if (c.State != StateSpectrometer) return Error;
        c.Measuring = true;
        Task.Delay(TimeSpan.FromMilliseconds(10 + c.IntegrationTime / 1000)).ContinueWith(_ =>
        {
            if (c.Measuring) c.Measure();
        });
        return Ok;
    }
    public static int FTIRCamera_stopMeasurement(HandleRef h)
    {
        Ftir(h).Measuring = false;
        return Ok;
    }
    public static int FTIRCamera_startRecording(HandleRef h)
    {
        Ftir(h).Recording = true;
        return Ok;
    }
    public static int FTIRCamera_stopRecording(HandleRef h)
    {
        Ftir(h).Recording = false;
        return Ok;
    }
    public static int FTIRCamera_setIntegrationTime(HandleRef h, double us)
    {
        if (us <= 0) return InvalidArgument;
        Ftir(h).IntegrationTime = us;
        return Ok;
    }
    public static int FTIRCamera_getIntegrationTime(HandleRef h, ref double us) => Out(Ftir(h).IntegrationTime, ref us);
    public static int FTIRCamera_setUseAutomaticIntegrationTime(HandleRef h, bool enabled)
    {
        Ftir(h).AutoIntegration = enabled;
        return Ok;
    }
    public static int FTIRCamera_getUseAutomaticIntegrationTime(HandleRef h, ref bool enabled)
    {
        enabled = Ftir(h).AutoIntegration;
        return Ok;
    }
    public static int FTIRCamera_setSpectralResolution(HandleRef h, double cm)
    {
        if (cm <= 0) return InvalidArgument;
        Ftir(h).SpectralResolution = cm;
        return Ok;
    }
    public static int FTIRCamera_getSpectralResolution(HandleRef h, ref double cm) => Out(Ftir(h).SpectralResolution, ref cm);
    public static int FTIRCamera_getTemperature(HandleRef h, ref double t) => Out(Ftir(h).Temperature, ref t);
    public static int FTIRCamera_getInstrumentTemperature(HandleRef h, ref double t) => Out(25, ref t);
    public static IntPtr FTIRCamera_getFullSpectralCalibration(HandleRef h) =>
        Ftir(h).Views.TryGetValue("calibration", out var v) ? Add(v) : Add(Ftir(h).Views["calibration"] = new Buffer<double>(Ftir(h).Wavelengths));
    public static int FTIRCamera_startPreview(HandleRef h)
    {
        Ftir(h).Previewing = true;
        return Ok;
    }
    public static int FTIRCamera_stopPreview(HandleRef h)
    {
        Ftir(h).Previewing = false;
        return Ok;
    }

    /// <summary>An 8-bit broadband image (radiance summed over bands) of one line while previewing, else empty.</summary>
    public static IntPtr FTIRCamera_getPreview(HandleRef h)
    {
        var c = Ftir(h);
        var image = new byte[c.Previewing ? c.Spatial * c.Lines : 0];
        for (var i = 0; i < image.Length; i++)
            image[i] = (byte)(Enumerable.Range(0, (int)c.Spectral).Sum(b => c.Radiance(c.CubeNumber, i / (int)c.Spatial, i % (int)c.Spatial, b)) / c.Spectral % 256);
        if (c.Views.Remove("preview", out var old)) Delete(new HandleRef(null, Add(old)));
        return Add(c.Views["preview"] = new Buffer<byte>(image));
    }
    public static uint FTIRCamera_getPreviewWidth(HandleRef h) => Ftir(h).Spatial;
    public static uint FTIRCamera_getPreviewHeight(HandleRef h) => Ftir(h).Lines;
    public static int FTIRCamera_setDistanceSetpoint(HandleRef h, double cm)
    {
        if (cm <= 0) return InvalidArgument;
        Ftir(h).DistanceSetpoint = cm;
        return Ok;
    }
    public static int FTIRCamera_getDistanceSetpoint(HandleRef h, ref double cm) => Out(Ftir(h).DistanceSetpoint, ref cm);
    public static int FTIRCamera_setKeepDistanceSetpoint(HandleRef h, bool keep)
    {
        Ftir(h).KeepDistance = keep;
        return Ok;
    }
    public static int FTIRCamera_getKeepDistanceSetpoint(HandleRef h, ref bool keep)
    {
        keep = Ftir(h).KeepDistance;
        return Ok;
    }
    public static int FTIRCamera_getState(HandleRef h) => Ftir(h).State;
    public static string FTIRCamera_getId(HandleRef h) => Ftir(h).Id;
    public static int FTIRCamera_clearDatacubes(HandleRef h)
    {
        lock (Ftir(h).Datacubes) Ftir(h).Datacubes.Clear();
        return Ok;
    }
    public static uint FTIRCamera_getDatacubeCount(HandleRef h)
    {
        lock (Ftir(h).Datacubes) return (uint)Ftir(h).Datacubes.Count;
    }
    public static string FTIRCamera_getDatacube(HandleRef h, uint i)
    {
        lock (Ftir(h).Datacubes) return i < Ftir(h).Datacubes.Count ? Ftir(h).Datacubes[(int)i] : "";
    }
    public static IntPtr FTIRCamera_getDatacubes(HandleRef h)
    {
        lock (Ftir(h).Datacubes) return Add(Ftir(h).Datacubes.ToList());
    }

    // FTIRReader
    internal sealed class FtirReader
    {
        public Cube Cube;
        public double[] Excluded;
    }

    private static Cube ReaderCube(HandleRef h) => Get<FtirReader>(h).Cube;

    public static IntPtr new_FTIRReader() => Add(new FtirReader());
    public static void delete_FTIRReader(HandleRef h) => Delete(h);
    public static bool FTIRReader_open__SWIG_0(HandleRef h, string fileName, bool convertRadiance)
    {
        var r = Get<FtirReader>(h);
        r.Cube = Cube.Read(fileName)?.Exclude(r.Excluded);
        return r.Cube != null;
    }
    public static bool FTIRReader_open__SWIG_1(HandleRef h, string fileName) => FTIRReader_open__SWIG_0(h, fileName, true);
    public static bool FTIRReader_setExcludedSpectralRanges(HandleRef h, double[] ranges, uint size)
    {
        if (ranges == null || size % 2 != 0 || size > ranges.Length) return false;
        Get<FtirReader>(h).Excluded = ranges[..(int)size];
        return true;
    }
    public static bool FTIRReader_close(HandleRef h)
    {
        var open = ReaderCube(h) != null;
        Get<FtirReader>(h).Cube = null;
        return open;
    }
    public static uint FTIRReader_getImageCount(HandleRef h) => ReaderCube(h)?.Lines ?? 0;
    public static uint FTIRReader_getSpatialSize(HandleRef h) => ReaderCube(h)?.Spatial ?? 0;
    public static uint FTIRReader_getSpectralSize(HandleRef h) => ReaderCube(h)?.Spectral ?? 0;
    public static long FTIRReader_getDatacubeId(HandleRef h) => ReaderCube(h)?.Id ?? -1;
    public static IntPtr FTIRReader_getSpectralCalibrationMatrix(HandleRef h) => NewBuffer(ReaderCube(h)?.Wavelengths ?? []);
    public static IntPtr FTIRReader_getImage(HandleRef h, uint index) =>
        NewBuffer(ReaderCube(h) is { } c && index < c.Lines ? c.Frame((int)index) : []);
    public static IntPtr FTIRReader_getFullImage(HandleRef h) => NewBuffer((float[])ReaderCube(h)?.Data.Clone() ?? []);

    // AverageFTIRtoMatrix
    internal sealed class FtirAverage
    {
        public readonly List<string> Files = new();
        public Buffer<double> Calibration = new([]);
        public Buffer<float> Average = new([]);
    }

    public static IntPtr new_AverageFTIRtoMatrix() => Add(new FtirAverage());
    public static void delete_AverageFTIRtoMatrix(HandleRef h) => Delete(h);
    public static bool AverageFTIRtoMatrix_addFile(HandleRef h, string fileName)
    {
        if (!System.IO.File.Exists(fileName)) return false;
        Get<FtirAverage>(h).Files.Add(fileName);
        return true;
    }
    public static bool AverageFTIRtoMatrix_clear(HandleRef h)
    {
        var a = Get<FtirAverage>(h);
        a.Files.Clear();
        a.Calibration.Data = [];
        a.Average.Data = [];
        return true;
    }

    /// <summary>The mean over every line of every added cube: one spectral x spatial matrix.</summary>
    public static bool AverageFTIRtoMatrix_calculateAverage(HandleRef h)
    {
        var a = Get<FtirAverage>(h);
        var cubes = a.Files.Select(Cube.Read).ToList();
        if (cubes.Count == 0 || cubes.Any(c => c == null) ||
            cubes.Any(c => c.Spatial != cubes[0].Spatial || c.Spectral != cubes[0].Spectral)) return false;
        var sum = new double[cubes[0].FrameValues];
        long n = 0;
        foreach (var c in cubes)
        for (var l = 0; l < c.Lines; l++, n++)
        for (var i = 0; i < sum.Length; i++)
            sum[i] += c.Data[l * c.FrameValues + i];
        if (n == 0) return false;
        a.Average.Data = sum.Select(s => (float)(s / n)).ToArray();
        a.Calibration.Data = cubes[0].Wavelengths;
        return true;
    }
    public static IntPtr AverageFTIRtoMatrix_getSpectralCalibrationMatrix(HandleRef h) => Add(Get<FtirAverage>(h).Calibration);
    public static IntPtr AverageFTIRtoMatrix_getAverageMatrix(HandleRef h) => Add(Get<FtirAverage>(h).Average);

    // FTIRReflectanceConverter
    internal sealed class ReflectanceConverter
    {
        public double[] Calibration;
        public float[] High, Low;
        public Cube HighMap, EmissivityMap;
        public Buffer<float> Result = new([]);

        private static float Map(Cube map, int band, int pixel, float fallback)
        {
            if (map == null) return fallback;
            var b = map.Spectral == 1 ? 0 : band;
            var p = map.Spatial == 1 ? 0 : pixel;
            return b < map.Spectral && p < map.Spatial ? map.Data[b * map.Spatial + p] : fallback;
        }

        public float[] Convert(float[] m, uint spatial)
        {
            if (High == null || Low == null || m.Length != High.Length || m.Length != Low.Length || spatial == 0) return null;
            var r = new float[m.Length];
            for (var i = 0; i < m.Length; i++)
            {
                int band = (int)(i / spatial), pixel = (int)(i % spatial);
                var rh = Map(HighMap, band, pixel, 1f);
                var rl = 1f - Map(EmissivityMap, band, pixel, 1f);
                var d = High[i] - Low[i];
                r[i] = d == 0 ? FtirIgnoreValue : rl + (rh - rl) * (m[i] - Low[i]) / d;
            }
            return r;
        }

        public uint Spatial(uint fallback) => HighMap?.Spatial > 1 ? HighMap.Spatial : fallback;
    }

    private static ReflectanceConverter Conv(HandleRef h) => Get<ReflectanceConverter>(h);

    public static IntPtr new_FTIRReflectanceConverter() => Add(new ReflectanceConverter());
    public static void delete_FTIRReflectanceConverter(HandleRef h) => Delete(h);
    public static bool FTIRReflectanceConverter_setSpectralCalibration(HandleRef h, HandleRef calibration) =>
        BufferData<double>(calibration) is { Length: > 0 } d ? (Conv(h).Calibration = d) != null : Fail("empty spectral calibration", false);
    public static bool FTIRReflectanceConverter_setHighReflectivityMeasurement(HandleRef h, HandleRef m) =>
        BufferData<float>(m) is { Length: > 0 } d ? (Conv(h).High = d) != null : Fail("empty high reflectivity measurement", false);
    public static bool FTIRReflectanceConverter_setLowReflectivityMeasurement(HandleRef h, HandleRef m) =>
        BufferData<float>(m) is { Length: > 0 } d ? (Conv(h).Low = d) != null : Fail("empty low reflectivity measurement", false);
    public static bool FTIRReflectanceConverter_setHighReflectivityCorrectionMap(HandleRef h, string fileName) =>
        (Conv(h).HighMap = Cube.Read(fileName)) != null;
    public static bool FTIRReflectanceConverter_setLowReflectivityCorrectionMap(HandleRef h, string fileName) =>
        (Conv(h).EmissivityMap = Cube.Read(fileName)) != null;

    /// <summary>Converts one line (spectral rows of spatial radiances); the result belongs to the converter.</summary>
    public static IntPtr FTIRReflectanceConverter_convertRadianceToReflectance(HandleRef h, HandleRef measurement)
    {
        var c = Conv(h);
        var m = BufferData<float>(measurement);
        var spatial = c.Calibration is { Length: > 0 } cal && m != null && m.Length % cal.Length == 0 ? (uint)(m.Length / cal.Length) : 0;
        var r = m == null ? null : c.Convert(m, spatial);
        if (r == null) return Fail("measurement does not match the references", Add(c.Result));
        c.Result.Data = r;
        return Add(c.Result);
    }

    // ConvertFTIRtoENVI
    internal sealed class FtirToEnvi
    {
        public uint SerialNumber;
        public ReflectanceConverter Converter;
    }

    public static IntPtr new_ConvertFTIRtoENVI() => Add(new FtirToEnvi());
    public static void delete_ConvertFTIRtoENVI(HandleRef h) => Delete(h);
    public static bool ConvertFTIRtoENVI_setSerialNumber(HandleRef h, uint serial)
    {
        Get<FtirToEnvi>(h).SerialNumber = serial;
        return true;
    }
    public static bool ConvertFTIRtoENVI_setReflectanceConverter(HandleRef h, HandleRef converter)
    {
        if (Conv(converter) == null) return Fail("null converter", false);
        Get<FtirToEnvi>(h).Converter = Conv(converter);
        return true;
    }

    /// <summary>
    /// Writes the cube as ENVI float32 BIP (the header beside it, extension .hdr): reflectance when
    /// a converter with references is set, radiance otherwise.
    /// </summary>
    public static bool ConvertFTIRtoENVI_convertImage(HandleRef h, string source, string destination)
    {
        var e = Get<FtirToEnvi>(h);
        var cube = Cube.Read(source);
        if (cube == null) return false;
        var reflectance = e.Converter is { High: not null, Low: not null };
        var data = new float[cube.Data.Length];
        for (var l = 0; l < cube.Lines; l++)
        {
            var frame = cube.Frame(l);
            var converted = reflectance ? e.Converter.Convert(frame, cube.Spatial) : frame;
            if (converted == null) return false;
            // Pixel after pixel, each with its bands.
            for (var b = 0; b < cube.Spectral; b++)
            for (var p = 0; p < cube.Spatial; p++)
                data[l * cube.FrameValues + p * cube.Spectral + b] = converted[b * cube.Spatial + p];
        }
        try
        {
            System.IO.File.WriteAllBytes(destination, MemoryMarshal.AsBytes(data.AsSpan()).ToArray());
            Envi.WriteHeader(destination, cube.Spatial, cube.Lines, cube.Spectral, Envi.Float32, "bip", cube.Wavelengths, FtirIgnoreValue,
                $"{{Serial number = {e.SerialNumber}, Converted to = {(reflectance ? "Reflectance" : "Radiance")}}}");
            return true;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

/// <summary>ENVI header writing, as the SDK's converters produce it.</summary>
internal static class Envi
{
    public const int UInt16 = 12, Float32 = 4;

    public static string HeaderPath(string dataFile) =>
        Path.Combine(Path.GetDirectoryName(dataFile) ?? "", Path.GetFileNameWithoutExtension(dataFile)) + ".hdr";

    public static void WriteHeader(string dataFile, uint samples, uint lines, uint bands, int dataType, string interleave,
        double[] wavelengths, float dataIgnoreValue, string description)
    {
        var inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder("ENVI\n");
        sb.Append($"description = {description}\n");
        sb.Append($"samples = {samples}\nlines = {lines}\nbands = {bands}\nheader offset = 0\nfile type = ENVI Standard\n");
        sb.Append($"data type = {dataType}\ninterleave = {interleave}\nbyte order = 0\n");
        sb.Append($"data ignore value = {dataIgnoreValue.ToString(inv)}\n");
        sb.Append("wavelength = {").Append(string.Join(", ", wavelengths.Select(w => w.ToString(inv)))).Append("}\n");
        System.IO.File.WriteAllText(HeaderPath(dataFile), sb.ToString());
    }
}
