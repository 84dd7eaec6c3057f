// Stand-in for PostProcessingCSharpWrapperPINVOKE (see Core.cs). This part: the in-place frame
// conversion (Convert) and the resampler (HSIResampler).
using System.Runtime.InteropServices;

namespace ppsdk;

public static partial class PostProcessingCSharpWrapperPINVOKE
{
    private const int Ok = 1, NotInitialized = 0, WrongSize = -4, OutputSizeNotMatch = -1302;
    private const int IllegalDirection = -1002, IllegalMethod = -804;

    // Convert: one frame transposed in place between [spectral][spatial] (BIL) and [spatial][spectral].
    internal sealed record FrameShape(uint Spatial, uint Spectral);

    public static IntPtr new_Convert(uint spatial, uint spectral) => Add(new FrameShape(spatial, spectral));
    public static void delete_Convert(HandleRef h) => Delete(h);

    private static bool Transpose<T>(Span<T> frame, int rows, int columns)
    {
        if (rows == 0 || columns == 0) return false;
        var copy = frame[..(rows * columns)].ToArray();
        for (var r = 0; r < rows; r++)
        for (var c = 0; c < columns; c++)
            frame[c * rows + r] = copy[r * columns + c];
        return true;
    }

    private static unsafe Span<ushort> Frame(HandleRef h, HandleRef pointer) =>
        pointer.Handle == IntPtr.Zero ? [] : new Span<ushort>((void*)pointer.Handle, (int)(Get<FrameShape>(h).Spatial * Get<FrameShape>(h).Spectral));

    private static Span<float> Frame(HandleRef h, ref float first) =>
        MemoryMarshal.CreateSpan(ref first, (int)(Get<FrameShape>(h).Spatial * Get<FrameShape>(h).Spectral));

    public static bool Convert_convertBILtoBSQ__SWIG_0(HandleRef h, HandleRef frame) =>
        Frame(h, frame) is { Length: > 0 } f && Transpose(f, (int)Get<FrameShape>(h).Spectral, (int)Get<FrameShape>(h).Spatial);
    public static bool Convert_convertBILtoBSQ__SWIG_1(HandleRef h, ref float first) =>
        Transpose(Frame(h, ref first), (int)Get<FrameShape>(h).Spectral, (int)Get<FrameShape>(h).Spatial);
    public static bool Convert_convertBSQtoBIL__SWIG_0(HandleRef h, HandleRef frame) =>
        Frame(h, frame) is { Length: > 0 } f && Transpose(f, (int)Get<FrameShape>(h).Spatial, (int)Get<FrameShape>(h).Spectral);
    public static bool Convert_convertBSQtoBIL__SWIG_1(HandleRef h, ref float first) =>
        Transpose(Frame(h, ref first), (int)Get<FrameShape>(h).Spatial, (int)Get<FrameShape>(h).Spectral);

    // HSIResampler
    internal sealed class Resampler
    {
        public int Threads = Environment.ProcessorCount;
        public float Offset, SizeFromOffset;
        public uint NewSize, Spatial, Spectral;
        public int Direction = 1;
        public bool ResizeReady, AlongTrackReady;
        public double Saturated;
        public int AlongTrackMethod;
    }

    /// <summary>Weights: for each output value the lower source index and the weight of the upper one.</summary>
    internal sealed class Weights
    {
        public uint Spatial, Spectral, Resampled;
        public int Type;
        public int[] Index = [];
        public double[] Weight = [];
    }

    private static Resampler Rs(HandleRef h) => Get<Resampler>(h);

    public static IntPtr new_HSIResampler() => Add(new Resampler());
    public static void delete_HSIResampler(HandleRef h) => Delete(h);
    public static void HSIResampler_setNumberOfThreads__SWIG_0(HandleRef h, int threads) => Rs(h).Threads = Math.Max(1, threads);
    public static void HSIResampler_setNumberOfThreads__SWIG_1(HandleRef h) => Rs(h).Threads = Environment.ProcessorCount;
    public static string HSIResampler_getMessage(HandleRef h, int code) => Message(code);

    public static IntPtr HSIResampler_allocateSpaceOfWeightsOfResampling(HandleRef h, uint spatial, uint spectral, uint resampled, int type) =>
        Add(new Weights { Spatial = spatial, Spectral = spectral, Resampled = resampled, Type = type });
    public static void HSIResampler_deAllocateSpaceOfWeightsOfResampling(HandleRef h, HandleRef weights) => Delete(weights);

    /// <summary>
    /// The lower neighbour and upper weight of each target among ascending source centres
    /// (linear), or the nearest centre with weight 0 (nearest); targets outside are clamped.
    /// </summary>
    private static (int, double) Locate(Func<int, double> centre, int count, double target, int method)
    {
        if (count == 1 || target <= centre(0)) return (0, 0);
        if (target >= centre(count - 1)) return (count - 1, 0);
        var i = 0;
        while (centre(i + 1) < target) i++;
        var w = (target - centre(i)) / (centre(i + 1) - centre(i));
        return method == 1 ? (w < 0.5 ? (i, 0) : (i + 1, 0)) : (i, w);
    }

    /// <summary>
    /// Spectral (type 2): the calibration matrix holds the wavelength of each band at each pixel
    /// (spectral x spatial); each pixel's bands are resampled to the target wavelengths. Spatial
    /// (type 1): it holds the across-track position of each pixel in each band; each band is
    /// resampled to the target positions.
    /// </summary>
    private static int CalculateWeights(Weights w, double[] calibration, double[] targets, int type, int method)
    {
        if (type is not (1 or 2)) return IllegalDirection;
        if (method is not (0 or 1)) return type == 2 ? -604 : IllegalMethod;
        if (calibration == null || targets == null || calibration.Length != w.Spatial * w.Spectral || targets.Length != w.Resampled || targets.Length == 0)
            return type == 2 ? -608 : -808;
        int lines = (int)(type == 2 ? w.Spatial : w.Spectral), count = (int)(type == 2 ? w.Spectral : w.Spatial);
        w.Type = type;
        w.Index = new int[lines * targets.Length];
        w.Weight = new double[lines * targets.Length];
        for (var l = 0; l < lines; l++)
        for (var t = 0; t < targets.Length; t++)
        {
            var line = l;
            Func<int, double> centre = type == 2 ? i => calibration[i * w.Spatial + line] : i => calibration[line * w.Spatial + i];
            (w.Index[l * targets.Length + t], w.Weight[l * targets.Length + t]) = Locate(centre, count, targets[t], method);
        }
        return Ok;
    }

    public static int HSIResampler_calculateWeightsOfResampling__SWIG_0(HandleRef h, HandleRef calibration, HandleRef positions, HandleRef weights, int type, int method) =>
        Get<Weights>(weights) is { } w ? CalculateWeights(w, BufferData<double>(calibration), BufferData<double>(positions), type, method) : Fail("weights not allocated", NotInitialized);
    public static int HSIResampler_calculateWeightsOfResampling__SWIG_1(HandleRef h, HandleRef calibration, HandleRef positions, HandleRef weights, int type) =>
        HSIResampler_calculateWeightsOfResampling__SWIG_0(h, calibration, positions, weights, type, 0);

    /// <summary>Resamples frames of spectral x spatial values (BIL) into the output buffer.</summary>
    public static int HSIResampler_resampleImage__SWIG_0(HandleRef h, HandleRef image, HandleRef calibration, HandleRef positions, uint spatial, uint spectral,
        int type, HandleRef output, uint frames, int method)
    {
        var img = BufferData<double>(image);
        var pos = BufferData<double>(positions);
        var w = new Weights { Spatial = spatial, Spectral = spectral, Resampled = (uint)(pos?.Length ?? 0) };
        var rc = CalculateWeights(w, BufferData<double>(calibration), pos, type, method);
        if (rc != Ok) return rc;
        var frameSize = (int)(spatial * spectral);
        if (img == null || frames == 0 || img.Length < frameSize * frames) return WrongSize;
        if (Get<Buffer<double>>(output) is not { } outBuffer) return Fail("output buffer missing", OutputSizeNotMatch);
        int outSpatial = (int)(type == 1 ? w.Resampled : spatial), outSpectral = (int)(type == 2 ? w.Resampled : spectral);
        var result = new double[outSpatial * outSpectral * frames];
        for (var f = 0; f < frames; f++)
        for (var b = 0; b < outSpectral; b++)
        for (var p = 0; p < outSpatial; p++)
        {
            var (line, t) = type == 2 ? (p, b) : (b, p);
            var k = line * (int)w.Resampled + t;
            var (i, wt) = (w.Index[k], w.Weight[k]);
            double Value(int j) => type == 2 ? img[f * frameSize + j * spatial + p] : img[f * frameSize + b * spatial + j];
            var upper = Math.Min(i + 1, (type == 2 ? (int)spectral : (int)spatial) - 1);
            result[f * outSpatial * outSpectral + b * outSpatial + p] = Value(i) * (1 - wt) + Value(upper) * wt;
        }
        outBuffer.Data = result;
        return Ok;
    }

    public static int HSIResampler_resampleImage__SWIG_1(HandleRef h, HandleRef image, HandleRef calibration, HandleRef positions, uint spatial, uint spectral,
        int type, HandleRef output, uint frames) =>
        HSIResampler_resampleImage__SWIG_0(h, image, calibration, positions, spatial, spectral, type, output, frames, 0);
    public static int HSIResampler_resampleImage__SWIG_2(HandleRef h, HandleRef image, HandleRef calibration, HandleRef positions, uint spatial, uint spectral,
        int type, HandleRef output) =>
        HSIResampler_resampleImage__SWIG_0(h, image, calibration, positions, spatial, spectral, type, output, 1, 0);

    public static void HSIResampler_initializeResizingOfImageFrame__SWIG_0(HandleRef h, float offset, float sizeFromOffset, uint newSize, uint spatial, uint spectral,
        out int rc, int direction)
    {
        var r = Rs(h);
        var length = direction == 2 ? spectral : spatial;
        rc = direction is not (1 or 2) ? IllegalDirection
            : newSize == 0 || sizeFromOffset <= 0 || offset < 0 || offset + sizeFromOffset > length ? WrongSize : Ok;
        r.ResizeReady = rc == Ok;
        (r.Offset, r.SizeFromOffset, r.NewSize, r.Spatial, r.Spectral, r.Direction) = (offset, sizeFromOffset, newSize, spatial, spectral, direction);
    }

    public static void HSIResampler_initializeResizingOfImageFrame__SWIG_1(HandleRef h, float offset, float sizeFromOffset, uint newSize, uint spatial, uint spectral,
        out int rc) =>
        HSIResampler_initializeResizingOfImageFrame__SWIG_0(h, offset, sizeFromOffset, newSize, spatial, spectral, out rc, 1);

    /// <summary>Crops [offset, offset + size] of one frame along the direction and resizes it linearly to the new size.</summary>
    public static IntPtr HSIResampler_resizeImageFrame(HandleRef h, HandleRef image, out int rc)
    {
        var r = Rs(h);
        var img = BufferData<float>(image);
        if (!r.ResizeReady) { rc = NotInitialized; return Add(new Buffer<float>([])); }
        if (img == null || img.Length != r.Spatial * r.Spectral) { rc = WrongSize; return Add(new Buffer<float>([])); }
        int outSpatial = (int)(r.Direction == 1 ? r.NewSize : r.Spatial), outSpectral = (int)(r.Direction == 2 ? r.NewSize : r.Spectral);
        var result = new float[outSpatial * outSpectral];
        var length = (int)(r.Direction == 1 ? r.Spatial : r.Spectral);
        for (var b = 0; b < outSpectral; b++)
        for (var p = 0; p < outSpatial; p++)
        {
            var o = r.Direction == 1 ? p : b;
            var x = Math.Clamp(r.Offset + (o + 0.5) * r.SizeFromOffset / r.NewSize - 0.5, 0, length - 1);
            var i = (int)Math.Floor(x);
            var j = Math.Min(i + 1, length - 1);
            var wt = x - i;
            float At(int k) => r.Direction == 1 ? img[b * r.Spatial + k] : img[k * r.Spatial + p];
            result[b * outSpatial + p] = (float)(At(i) * (1 - wt) + At(j) * wt);
        }
        rc = Ok;
        return Add(new Buffer<float>(result));
    }

    public static void HSIResampler_initializeAlongTrackInterpolation__SWIG_0(HandleRef h, uint spatial, uint spectral, double saturated, out int rc, int method)
    {
        var r = Rs(h);
        rc = spatial == 0 || spectral == 0 ? WrongSize : method is not (0 or 1) ? IllegalMethod : Ok;
        (r.Spatial, r.Spectral, r.Saturated, r.AlongTrackMethod, r.AlongTrackReady) = (spatial, spectral, saturated, method, rc == Ok);
    }

    public static void HSIResampler_initializeAlongTrackInterpolation__SWIG_1(HandleRef h, uint spatial, uint spectral, double saturated, out int rc) =>
        HSIResampler_initializeAlongTrackInterpolation__SWIG_0(h, spatial, spectral, saturated, out rc, 0);

    /// <summary>
    /// Interpolates the input rows (frames at the given along-track positions) to the target
    /// positions; a value next to a saturated one stays saturated.
    /// </summary>
    private static IntPtr AlongTrack(Resampler r, float[] img, double[] rows, double[] targets, uint frameSize, out int rc)
    {
        if (!r.AlongTrackReady) { rc = NotInitialized; return Add(new Buffer<float>([])); }
        if (img == null || rows == null || targets == null || rows.Length == 0 || frameSize != r.Spatial * r.Spectral || img.Length < rows.Length * frameSize)
        {
            rc = WrongSize;
            return Add(new Buffer<float>([]));
        }
        var result = new float[targets.Length * frameSize];
        for (var t = 0; t < targets.Length; t++)
        {
            var (i, wt) = Locate(k => rows[k], rows.Length, targets[t], r.AlongTrackMethod);
            var j = Math.Min(i + 1, rows.Length - 1);
            for (var v = 0; v < frameSize; v++)
            {
                float a = img[i * frameSize + v], b = img[j * frameSize + v];
                result[t * frameSize + v] = a >= r.Saturated || (wt > 0 && b >= r.Saturated) ? (float)r.Saturated : (float)(a * (1 - wt) + b * wt);
            }
        }
        rc = Ok;
        return Add(new Buffer<float>(result));
    }

    public static IntPtr HSIResampler_doAlongTrackInterpolation__SWIG_0(HandleRef h, HandleRef image, HandleRef rows, HandleRef targets, uint frameSize, out int rc) =>
        AlongTrack(Rs(h), BufferData<ushort>(image)?.Select(v => (float)v).ToArray(), BufferData<double>(rows), BufferData<double>(targets), frameSize, out rc);
    public static IntPtr HSIResampler_doAlongTrackInterpolation__SWIG_1(HandleRef h, HandleRef image, HandleRef rows, HandleRef targets, uint frameSize, out int rc) =>
        AlongTrack(Rs(h), BufferData<float>(image), BufferData<double>(rows), BufferData<double>(targets), frameSize, out rc);
}
