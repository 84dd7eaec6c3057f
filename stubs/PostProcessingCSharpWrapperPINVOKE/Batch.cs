// Stand-in for PostProcessingCSharpWrapperPINVOKE (see Core.cs). This part: PostProcessInBatch,
// the co-registration and merge of several cameras' ENVI images into one ENVI cube.
// - setConfigFile reads the processing parameters (JSON object; optional "output_interleave" bil
//   or bsq, "data_ignore_value").
// - setToPixelCorrespondenceDLL names the calibration JSON (optional per image id
//   { "<id>": { "spatial_offset": pixels, "line_offset": lines } }), the profiler file and the
//   primary image, whose pixel and line grid the result takes.
// - An input with a reflectance target is turned into reflectance: image / mean of the target's
//   frames [start..end] x the reference panel's reflectance (text file of "wavelength reflectance"
//   lines, interpolated per band). Other inputs are taken as they are.
// - Each input is resampled linearly onto the primary grid across and along track, and the bands
//   are concatenated in the order the inputs were added. Output: float32 ENVI, header beside it.
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace ppsdk;

public static partial class PostProcessingCSharpWrapperPINVOKE
{
    private const int BatchAlreadyRunning = 10, HsiOpenFail = -5700, HsiReadFail = -5701, NotEnoughImages = -6000;
    private const int PrimaryNotFound = -6001, InputsNotFound = -6004, Aborted = -6011, JsonOpenFail = -6100;
    private const int PixelCorrespondenceFail = -6500, RefPanelReadFail = -906, TargetReadFail = -952, ReflectanceFail = -980;
    private const float MergedIgnoreValue = -9999;

    private static string Message(int code) => code switch
    {
        Ok => "OK",
        NotInitialized => "Not initialized",
        BatchAlreadyRunning => "Batch already running",
        WrongSize => "Wrong size",
        OutputSizeNotMatch => "Size of output-image does not match",
        IllegalDirection => "Illegal direction for resampling type not \"spatial\" or \"spectral\"",
        IllegalMethod => "Interpolation method not found for resampled position",
        HsiOpenFail => "Failed in reading hsifile, could not open",
        HsiReadFail => "Failed in reading hsifile, could not read image",
        NotEnoughImages => "Not enough images(numberOfPostProcessings) are provided to batch",
        PrimaryNotFound => "Size of primary image not found",
        InputsNotFound => "Number of post processings not set before preparing batch file path",
        Aborted => "Error in batch preparation - Batch aborted",
        JsonOpenFail => "Could not open re configuraton file",
        PixelCorrespondenceFail => "Failed to calculate pixel correspondence",
        RefPanelReadFail => "Failed in reading reference panel reflectance",
        TargetReadFail => "Failed in reading reference target reflectance",
        ReflectanceFail => "Failed in reflectance calculation",
        _ => $"Return code {code}"
    };

    /// <summary>An ENVI image read whole, as lines of spectral rows of spatial values (BIL).</summary>
    internal sealed class Envi
    {
        public int Samples, Lines, Bands;
        public double[] Wavelengths;
        public float[] Data;

        public float At(int line, int band, int pixel) => Data[((long)line * Bands + band) * Samples + pixel];

        private static Dictionary<string, string> Header(string file)
        {
            var text = File.ReadAllText(file);
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var i = text.IndexOf('\n') + 1;
            while (i > 0 && i < text.Length)
            {
                var eq = text.IndexOf('=', i);
                var nl = text.IndexOf('\n', i);
                if (eq < 0) break;
                if (nl >= 0 && nl < eq) { i = nl + 1; continue; }
                var key = text[i..eq].Trim();
                var rest = text[(eq + 1)..].TrimStart(' ', '\t');
                string value;
                if (rest.StartsWith('{'))
                {
                    var close = rest.IndexOf('}');
                    value = rest[1..close];
                    i = text.IndexOf('}', eq) + 1;
                }
                else
                {
                    var end = rest.IndexOf('\n');
                    value = end < 0 ? rest : rest[..end];
                    i = end < 0 ? text.Length : text.IndexOf('\n', eq) + 1;
                }
                result[key] = value.Trim();
            }
            return result;
        }

        public static string HeaderPath(string dataFile) =>
            Path.Combine(Path.GetDirectoryName(dataFile) ?? "", Path.GetFileNameWithoutExtension(dataFile)) + ".hdr";

        public static Envi Read(string dataFile, out int rc)
        {
            rc = HsiOpenFail;
            var headerFile = HeaderPath(dataFile);
            if (!File.Exists(headerFile) || !File.Exists(dataFile)) return null;
            rc = HsiReadFail;
            try
            {
                var h = Header(headerFile);
                int I(string k) => int.Parse(h[k], CultureInfo.InvariantCulture);
                var e = new Envi { Samples = I("samples"), Lines = I("lines"), Bands = I("bands") };
                var type = I("data type");
                var offset = h.ContainsKey("header offset") ? I("header offset") : 0;
                var bigEndian = h.ContainsKey("byte order") && I("byte order") == 1;
                var interleave = h.GetValueOrDefault("interleave", "bil").ToLowerInvariant();
                e.Wavelengths = h.TryGetValue("wavelength", out var wl)
                    ? wl.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray()
                    : Enumerable.Range(0, e.Bands).Select(b => (double)b).ToArray();
                var bytes = File.ReadAllBytes(dataFile).AsSpan(offset);
                var n = (long)e.Samples * e.Lines * e.Bands;
                var size = type switch { 1 => 1, 2 or 12 => 2, 3 or 4 or 13 => 4, 5 => 8, _ => 0 };
                if (size == 0 || bytes.Length < n * size || e.Wavelengths.Length != e.Bands) return null;
                var values = new float[n];
                for (long k = 0; k < n; k++)
                {
                    var s = bytes.Slice((int)(k * size), size).ToArray();
                    if (bigEndian) Array.Reverse(s);
                    values[k] = type switch
                    {
                        1 => s[0], 2 => BitConverter.ToInt16(s), 12 => BitConverter.ToUInt16(s), 3 => BitConverter.ToInt32(s),
                        13 => BitConverter.ToUInt32(s), 4 => BitConverter.ToSingle(s), _ => (float)BitConverter.ToDouble(s)
                    };
                }
                e.Data = new float[n];
                for (var l = 0; l < e.Lines; l++)
                for (var b = 0; b < e.Bands; b++)
                for (var p = 0; p < e.Samples; p++)
                {
                    long source = interleave switch
                    {
                        "bsq" => ((long)b * e.Lines + l) * e.Samples + p,
                        "bip" => ((long)l * e.Samples + p) * e.Bands + b,
                        _ => ((long)l * e.Bands + b) * e.Samples + p
                    };
                    e.Data[((long)l * e.Bands + b) * e.Samples + p] = values[source];
                }
                rc = Ok;
                return e;
            }
            catch (Exception x) when (x is FormatException or KeyNotFoundException or IOException or OverflowException or ArgumentException)
            {
                return null;
            }
        }
    }

    internal sealed class Batch : IDisposable
    {
        public JsonElement? Config;
        public JsonElement? Correspondence;
        public string CalibrationFile, ProfilerFile, PrimaryFile;
        public readonly List<(string Id, Struct Input)> Inputs = new();
        public bool PrintDebug;
        public int Frames, Spatial;
        public List<double> Wavelengths;
        public Task<int> Worker;
        public CancellationTokenSource Cancel;
        public int Processed;

        public void Dispose() => Cancel?.Cancel();
    }

    private static Batch B(HandleRef h) => Get<Batch>(h);

    public static IntPtr new_PostProcessInBatch() => Add(new Batch());
    public static void delete_PostProcessInBatch(HandleRef h) => Delete(h);
    /// <summary>
    /// This stub returns fixed version strings here and on the next line. In a SWIG-generated
    /// PINVOKE class, each such method is an extern call into the native library, so the version
    /// comes from whichever build is loaded.
    /// </summary>
    public static string PostProcessInBatch_getVersion() => "2.3.0-standin";
    public static string PostProcessInBatch_getPixelCorrespondenceVersion() => "1.1.0-standin";
    public static string PostProcessInBatch_getMessage(HandleRef h, int code) => Message(code);
    public static void PostProcessInBatch_setPrintDebugInfo(HandleRef h, bool flag) => B(h).PrintDebug = flag;

    private static JsonElement? ReadJson(string file)
    {
        try
        {
            var e = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
            return e.ValueKind == JsonValueKind.Object ? e : null;
        }
        catch (Exception x) when (x is IOException or JsonException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    public static void PostProcessInBatch_setConfigFile__SWIG_0(HandleRef h, string file, out int rc)
    {
        B(h).Config = ReadJson(file);
        rc = B(h).Config == null ? JsonOpenFail : Ok;
    }

    public static void PostProcessInBatch_addProcessingInputs(HandleRef h, string id, HandleRef input, out int rc)
    {
        var source = Get<Struct>(input);
        if (source == null)
        {
            rc = Fail("null processing input", InputsNotFound);
            return;
        }
        var copy = new Struct();
        foreach (var f in new[] { "image_file", "out_image_file", "reference_reflectance_file", "reflectance_target_file" }) copy.Set(f, source.Get<string>(f));
        foreach (var f in new[] { "start_frame_reflectance_target", "end_frame_reflectance_target" }) copy.Set(f, source.Get<uint>(f));
        var image = copy.Get<string>("image_file");
        if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(image) || !File.Exists(image))
        {
            rc = HsiOpenFail;
            return;
        }
        B(h).Inputs.RemoveAll(i => i.Id == id);
        B(h).Inputs.Add((id, copy));
        rc = Ok;
    }

    public static void PostProcessInBatch_removeProcessingInputs__SWIG_0(HandleRef h, string id) => B(h).Inputs.RemoveAll(i => i.Id == id);

    public static void PostProcessInBatch_setToPixelCorrespondenceDLL__SWIG_0(HandleRef h, string calibration, string profiler, string primary)
    {
        var b = B(h);
        (b.CalibrationFile, b.ProfilerFile, b.PrimaryFile) = (calibration, profiler, primary);
        b.Correspondence = ReadJson(calibration);
    }

    private static string HeaderValue(string dataFile, string key)
    {
        foreach (var line in File.ReadLines(Envi.HeaderPath(dataFile)))
        {
            var parts = line.Split('=', 2);
            if (parts.Length == 2 && parts[0].Trim().Equals(key, StringComparison.OrdinalIgnoreCase)) return parts[1].Trim();
        }
        return null;
    }

    /// <summary>Reads the inputs' headers and returns the merged image's size and wavelengths.</summary>
    public static IntPtr PostProcessInBatch_initializeAll(HandleRef h, out int rc)
    {
        var b = B(h);
        var info = new Struct();
        rc = b.Config == null ? JsonOpenFail
            : b.Inputs.Count == 0 ? NotEnoughImages
            : b.Correspondence == null || !File.Exists(b.ProfilerFile ?? "") ? PixelCorrespondenceFail
            : b.Inputs.All(i => !SamePath(i.Input.Get<string>("image_file"), b.PrimaryFile)) ? PrimaryNotFound
            : Ok;
        if (rc != Ok) return Add(info);
        try
        {
            b.Wavelengths = new List<double>();
            foreach (var (_, input) in b.Inputs)
            {
                var file = input.Get<string>("image_file");
                var wl = HeaderValue(file, "wavelength");
                var bands = int.Parse(HeaderValue(file, "bands"), CultureInfo.InvariantCulture);
                b.Wavelengths.AddRange(wl == null
                    ? Enumerable.Range(0, bands).Select(x => (double)x)
                    : wl.Trim('{', '}').Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)));
            }
            b.Spatial = int.Parse(HeaderValue(b.PrimaryFile, "samples"), CultureInfo.InvariantCulture);
            b.Frames = int.Parse(HeaderValue(b.PrimaryFile, "lines"), CultureInfo.InvariantCulture);
        }
        catch (Exception x) when (x is FormatException or IOException or ArgumentNullException)
        {
            rc = HsiReadFail;
            return Add(info);
        }
        info.Set("spatial_size", (uint)b.Spatial);
        info.Set("spectral_size", (uint)b.Wavelengths.Count);
        info.Set("number_of_frames", (uint)b.Frames);
        info.Set("size", (uint)(b.Spatial * b.Wavelengths.Count));
        info.Set("interleave_data_type", OutputInterleave(b) == "bsq" ? 1 : 0);
        info.Set("saturated_value", (double)MergedIgnoreValue);
        info.Set("wavelengths", new Buffer<double>(b.Wavelengths.ToArray()));
        return Add(info);
    }

    private static bool SamePath(string a, string b) =>
        a != null && b != null && Path.GetFullPath(a) == Path.GetFullPath(b);

    private static string OutputInterleave(Batch b) =>
        b.Config is { } c && c.TryGetProperty("output_interleave", out var v) && v.ValueKind == JsonValueKind.String ? v.GetString().ToLowerInvariant() : "bil";

    private static double Offset(Batch b, string id, string key) =>
        b.Correspondence is { } c && c.TryGetProperty(id, out var e) && e.ValueKind == JsonValueKind.Object &&
        e.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    public static int PostProcessInBatch_startProcessImages__SWIG_0(HandleRef h, string mergedFile)
    {
        var b = B(h);
        if (b.Worker is { IsCompleted: false }) return BatchAlreadyRunning;
        if (b.Wavelengths == null) return NotInitialized;
        b.Cancel = new CancellationTokenSource();
        b.Processed = 0;
        var token = b.Cancel.Token;
        b.Worker = Task.Run(() => Process(b, mergedFile, token));
        return Ok;
    }

    public static void PostProcessInBatch_abort(HandleRef h) => B(h).Cancel?.Cancel();
    public static int PostProcessInBatch_wait(HandleRef h) => B(h).Worker?.GetAwaiter().GetResult() ?? NotInitialized;
    public static bool PostProcessInBatch_isRunning(HandleRef h) => B(h).Worker is { IsCompleted: false };
    public static uint PostProcessInBatch_getProcessedFrameCount(HandleRef h) => (uint)Volatile.Read(ref B(h).Processed);

    /// <summary>Reflectance per (band, pixel) factor: panel reflectance / mean white target.</summary>
    private static float[] ReflectanceFactors(Envi image, Struct input, out int rc)
    {
        rc = Ok;
        var targetFile = input.Get<string>("reflectance_target_file");
        if (string.IsNullOrEmpty(targetFile)) return null;
        var target = Envi.Read(targetFile, out rc);
        if (target == null || target.Samples != image.Samples || target.Bands != image.Bands)
        {
            rc = TargetReadFail;
            return null;
        }
        int start = (int)input.Get<uint>("start_frame_reflectance_target"), end = (int)input.Get<uint>("end_frame_reflectance_target");
        end = Math.Min(end, target.Lines - 1);
        if (start > end)
        {
            rc = TargetReadFail;
            return null;
        }
        var panel = ReadPanel(input.Get<string>("reference_reflectance_file"));
        if (panel == null)
        {
            rc = RefPanelReadFail;
            return null;
        }
        var factors = new float[image.Bands * image.Samples];
        for (var band = 0; band < image.Bands; band++)
        {
            var reflectance = Interpolate(panel, image.Wavelengths[band]);
            for (var p = 0; p < image.Samples; p++)
            {
                double sum = 0;
                for (var l = start; l <= end; l++) sum += target.At(l, band, p);
                var white = sum / (end - start + 1);
                factors[band * image.Samples + p] = white > 0 ? (float)(reflectance / white) : float.NaN;
            }
        }
        return factors;
    }

    private static (double W, double R)[] ReadPanel(string file)
    {
        try
        {
            var rows = File.ReadLines(file)
                .Select(l => l.Split([' ', '\t', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
                .Where(p => p.Length >= 2 && double.TryParse(p[0], NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                .Select(p => (double.Parse(p[0], CultureInfo.InvariantCulture), double.Parse(p[1], CultureInfo.InvariantCulture)))
                .OrderBy(p => p.Item1).ToArray();
            return rows.Length > 0 ? rows : null;
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    private static double Interpolate((double W, double R)[] table, double w)
    {
        if (w <= table[0].W) return table[0].R;
        if (w >= table[^1].W) return table[^1].R;
        var i = 0;
        while (table[i + 1].W < w) i++;
        return table[i].R + (table[i + 1].R - table[i].R) * (w - table[i].W) / (table[i + 1].W - table[i].W);
    }

    /// <summary>Linear position and weight in a source of n samples for output index o of m, plus an offset.</summary>
    private static (int, int, float) Map(int o, int m, int n, double offset)
    {
        var x = Math.Clamp((o + 0.5) * n / m - 0.5 + offset, 0, n - 1);
        var i = (int)Math.Floor(x);
        return (i, Math.Min(i + 1, n - 1), (float)(x - i));
    }

    private static int Process(Batch b, string mergedFile, CancellationToken token)
    {
        var inputs = new List<(Envi Image, float[] Factors, double SpatialOffset, double LineOffset)>();
        foreach (var (id, input) in b.Inputs)
        {
            var image = Envi.Read(input.Get<string>("image_file"), out var rc);
            if (image == null) return rc;
            var factors = ReflectanceFactors(image, input, out rc);
            if (rc != Ok) return rc;
            inputs.Add((image, factors, Offset(b, id, "spatial_offset"), Offset(b, id, "line_offset")));
            if (b.PrintDebug) Console.WriteLine($"ppsdk: input {id}: {image.Samples} x {image.Lines} x {image.Bands}, reflectance {(factors != null ? "computed" : "as given")}");
        }
        var bands = inputs.Sum(i => i.Image.Bands);
        var bsq = OutputInterleave(b) == "bsq";
        var output = new float[(long)b.Frames * bands * b.Spatial];
        for (var line = 0; line < b.Frames; line++)
        {
            if (token.IsCancellationRequested) return Aborted;
            var bandOffset = 0;
            foreach (var (image, factors, spatialOffset, lineOffset) in inputs)
            {
                var (l0, l1, lw) = Map(line, b.Frames, image.Lines, lineOffset);
                for (var band = 0; band < image.Bands; band++)
                for (var p = 0; p < b.Spatial; p++)
                {
                    var (p0, p1, pw) = Map(p, b.Spatial, image.Samples, spatialOffset);
                    float V(int l, int x) => factors == null ? image.At(l, band, x) : image.At(l, band, x) * factors[band * image.Samples + x];
                    var v = (V(l0, p0) * (1 - pw) + V(l0, p1) * pw) * (1 - lw) + (V(l1, p0) * (1 - pw) + V(l1, p1) * pw) * lw;
                    var outBand = bandOffset + band;
                    var index = bsq ? ((long)outBand * b.Frames + line) * b.Spatial + p : ((long)line * bands + outBand) * b.Spatial + p;
                    output[index] = float.IsFinite(v) ? v : MergedIgnoreValue;
                }
                bandOffset += image.Bands;
            }
            Interlocked.Increment(ref b.Processed);
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(mergedFile))!);
            File.WriteAllBytes(mergedFile, MemoryMarshal.AsBytes(output.AsSpan()).ToArray());
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("ENVI\n");
            sb.Append($"description = {{generator = ZalneTia PPSDK {PostProcessInBatch_getVersion()}}}\n");
            sb.Append($"samples = {b.Spatial}\nlines = {b.Frames}\nbands = {bands}\nheader offset = 0\nfile type = ENVI Standard\n");
            sb.Append($"data type = 4\ninterleave = {(bsq ? "bsq" : "bil")}\nbyte order = 0\n");
            sb.Append($"data ignore value = {MergedIgnoreValue.ToString(inv)}\n");
            sb.Append("wavelength = {").Append(string.Join(", ", b.Wavelengths.Select(w => w.ToString(inv)))).Append("}\n");
            File.WriteAllText(Envi.HeaderPath(mergedFile), sb.ToString());
        }
        catch (Exception x) when (x is IOException or UnauthorizedAccessException)
        {
            return ReflectanceFail;
        }
        return Ok;
    }
}
