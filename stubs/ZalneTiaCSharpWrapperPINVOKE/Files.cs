// Stand-in for ZalneTiaCSharpWrapperPINVOKE (see Core.cs). This part: the binary header, the raw
// file writer and reader, and the profile writer. The binary header uses the layout that
// Jallavia.Hardware.Device's ZalneTiaHeader reads and writes (matrices indexed as calib_matrix_e).
// A raw file is the binary header (its size at offset 8) followed by the frames, each
// spatial x spectral uint16 or float32 values (imageFormat 0 or 1), each optionally followed by
// one saturation byte per value.
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace zalnetia;

public static partial class ZalneTiaCSharpWrapperPINVOKE
{
    internal const int ImageFormatUInt16 = 0;
    internal const int ImageFormatFloat = 1;

    /// <summary>A header as the SDK writes it: extended layout, version 4.</summary>
    internal static ZalneTiaHeader NewHeader(uint spectral, uint spatial)
    {
        var header = new ZalneTiaHeader(spectral, spatial) { extensionVersion = 4, supplier = "ZalneTia" };
        Array.Fill(header.availableMatrices, (byte)0);
        Array.Fill(header.availableMatrices, (byte)1, 0, 6);
        header.badPixels = [];
        return header;
    }

    private static ZalneTiaHeader Header(HandleRef h) => Get<object>(h) switch
    {
        ZalneTiaHeader header => header,
        RawFile file => file.Header,
        _ => null
    };

    private static bool SetMatrix(ZalneTiaHeader header, int matrix, double[] values)
    {
        if (header == null || matrix is < 0 or >= 32 || matrix == 4) return false;
        var target = header.GetMatrix(matrix);
        if (target == null || target.Length != values.Length) return false;
        Array.Copy(values, target, values.Length);
        header.availableMatrices[matrix] = 1;
        return true;
    }

    private static bool SetBadPixels(ZalneTiaHeader header, int[] values)
    {
        if (header == null) return false;
        header.badPixels = values;
        header.nobp = values.Length;
        header.availableMatrices[4] = 1;
        return true;
    }

    private static T[] Span<T>(ref T first, uint size) where T : unmanaged =>
        MemoryMarshal.CreateReadOnlySpan(ref first, (int)size).ToArray();

    // Header properties are the header's named scalar and text fields.
    private static FieldInfo[] PropertyFields { get; } = typeof(ZalneTiaHeader)
        .GetFields(BindingFlags.Public | BindingFlags.Instance)
        .Where(f => f.FieldType.IsPrimitive || f.FieldType == typeof(string)).ToArray();

    private static string[] MatrixKeys<T>() => typeof(ZalneTiaHeader)
        .GetFields(BindingFlags.Public | BindingFlags.Instance)
        .Where(f => f.FieldType == typeof(T[])).Select(f => f.Name).ToArray();

    private static string GetProperty(ZalneTiaHeader header, string key, ref bool ok)
    {
        var field = PropertyFields.FirstOrDefault(f => f.Name == key);
        ok = header != null && field != null;
        return ok ? System.Convert.ToString(field.GetValue(header), CultureInfo.InvariantCulture)?.TrimEnd('\0') ?? "" : "";
    }

    private static bool SetProperty(ZalneTiaHeader header, string key, string value)
    {
        var field = PropertyFields.FirstOrDefault(f => f.Name == key);
        if (header == null || field == null) return false;
        try
        {
            field.SetValue(header, System.Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture));
            return true;
        }
        catch (Exception e) when (e is FormatException or OverflowException or InvalidCastException)
        {
            return false;
        }
    }

    private static T[] Matrix<T>(ZalneTiaHeader header, string key, ref bool ok)
    {
        var field = typeof(ZalneTiaHeader).GetField(key, BindingFlags.Public | BindingFlags.Instance);
        var value = header != null && field?.FieldType == typeof(T[]) ? (T[])field.GetValue(header) : null;
        ok = value != null;
        return value ?? [];
    }

    private static IntPtr CalibrationParameters(ZalneTiaHeader header)
    {
        var s = new Struct();
        s.Set("pixelsize_x", header.pixelSizeX);
        s.Set("pixelsize_y", header.pixelSizeY);
        s.Set("aperture_size", header.apertureSize);
        s.Set("SF", header.SF);
        s.Set("dw", (uint)header.dw);
        s.Set("integration_time", header.integrationtime);
        s.Set("bitshift", (ushort)header.bitshift);
        return Add(s);
    }

    private static IntPtr DefaultBands(ZalneTiaHeader header)
    {
        var s = new Struct();
        s.Set("r", header.defaultR);
        s.Set("g", header.defaultG);
        s.Set("b", header.defaultB);
        return Add(s);
    }

    // BinaryHeader
    public static IntPtr new_BinaryHeader(byte[] raw, uint size)
    {
        try
        {
            return Add(new ZalneTiaHeader(raw.AsSpan(0, (int)Math.Min(size, (uint)raw.Length)).ToArray()));
        }
        catch (Exception e) when (e is EndOfStreamException or ArgumentException or IOException)
        {
            return Fail("Invalid binary header: " + e.Message, Add(NewHeader(0, 0)));
        }
    }

    public static void delete_BinaryHeader(HandleRef h) => Delete(h);
    public static IntPtr BinaryHeader_getRawBinaryHeader(HandleRef h) => NewBuffer(Header(h).CreateHeader());
    public static bool BinaryHeader_setCalibrationMatrix__SWIG_0(HandleRef h, int matrix, HandleRef buffer) =>
        BufferData<double>(buffer) is { } d ? SetMatrix(Header(h), matrix, d) : Fail("null buffer", false);
    public static bool BinaryHeader_setCalibrationMatrix__SWIG_1(HandleRef h, int matrix, ref double first, uint size) =>
        SetMatrix(Header(h), matrix, Span(ref first, size));
    public static IntPtr BinaryHeader_getCalibrationMatrix(HandleRef h, int matrix) =>
        NewBuffer(matrix is >= 0 and < 32 && Header(h).availableMatrices[matrix] > 0 ? (double[])Header(h).GetMatrix(matrix)?.Clone() ?? [] : []);
    public static bool BinaryHeader_setCalibrationMatrixAvailable(HandleRef h, int matrix, bool available)
    {
        if (matrix is < 0 or >= 32) return false;
        Header(h).availableMatrices[matrix] = (byte)(available ? 1 : 0);
        return true;
    }
    public static bool BinaryHeader_getCalibrationMatrixAvailable(HandleRef h, int matrix) =>
        matrix is >= 0 and < 32 && Header(h).availableMatrices[matrix] > 0;
    public static bool BinaryHeader_setBackgroundAtStart__SWIG_0(HandleRef h, HandleRef buffer) =>
        BufferData<double>(buffer) is { } d ? SetMatrix(Header(h), 3, d) : Fail("null buffer", false);
    public static bool BinaryHeader_setBackgroundAtStart__SWIG_1(HandleRef h, ref double first, uint size) => SetMatrix(Header(h), 3, Span(ref first, size));
    public static IntPtr BinaryHeader_getBackgroundAtStart(HandleRef h) => BinaryHeader_getCalibrationMatrix(h, 3);
    public static bool BinaryHeader_setBackgroundAtEnd__SWIG_0(HandleRef h, HandleRef buffer) =>
        BufferData<double>(buffer) is { } d ? SetMatrix(Header(h), 5, d) : Fail("null buffer", false);
    public static bool BinaryHeader_setBackgroundAtEnd__SWIG_1(HandleRef h, ref double first, uint size) => SetMatrix(Header(h), 5, Span(ref first, size));
    public static IntPtr BinaryHeader_getBackgroundAtEnd(HandleRef h) => BinaryHeader_getCalibrationMatrix(h, 5);
    public static bool BinaryHeader_setBadPixels__SWIG_0(HandleRef h, HandleRef buffer) =>
        BufferData<int>(buffer) is { } d ? SetBadPixels(Header(h), d) : Fail("null buffer", false);
    public static bool BinaryHeader_setBadPixels__SWIG_1(HandleRef h, ref int first, uint size) => SetBadPixels(Header(h), Span(ref first, size));
    public static IntPtr BinaryHeader_getBadPixels(HandleRef h) => NewBuffer(Header(h).badPixels ?? []);
    public static bool BinaryHeader_setSpatialSize(HandleRef h, uint size)
    {
        Header(h).spatialSize = size;
        return true;
    }
    public static uint BinaryHeader_getSpatialSize(HandleRef h) => Header(h).spatialSize;
    public static bool BinaryHeader_setSpectralSize(HandleRef h, uint size)
    {
        Header(h).spectralSize = size;
        return true;
    }
    public static uint BinaryHeader_getSpectralSize(HandleRef h) => Header(h).spectralSize;
    public static uint BinaryHeader_getResampledSpatialSize(HandleRef h) => Header(h).resampled_spatial_size;
    public static uint BinaryHeader_getResampledSpectralSize(HandleRef h) => Header(h).resampled_spectral_size;
    public static uint BinaryHeader_getIntegrationTime(HandleRef h) => Header(h).integrationtime;
    public static uint BinaryHeader_getFramePeriod(HandleRef h) => Header(h).frameperiod;
    public static IntPtr BinaryHeader_getCalibrationParameters(HandleRef h) => CalibrationParameters(Header(h));
    public static double BinaryHeader_getCalibrationTemperature(HandleRef h) => Header(h).temperature_calibration;
    public static double BinaryHeader_getTemperatureAtStart(HandleRef h) => Header(h).temperature_start;
    public static double BinaryHeader_getTemperatureAtEnd(HandleRef h) => Header(h).temperature_end;
    public static uint BinaryHeader_getFramesSkippedAtStart(HandleRef h) => Header(h).frames_skipped_at_start;
    public static uint BinaryHeader_getFramesSkippedAtEnd(HandleRef h) => Header(h).frames_skipped_at_end;
    public static string BinaryHeader_getPropertyValue__SWIG_0(HandleRef h, string key, ref bool ok) => GetProperty(Header(h), key, ref ok);
    public static string BinaryHeader_getPropertyValue__SWIG_1(HandleRef h, string key)
    {
        var ok = false;
        return GetProperty(Header(h), key, ref ok);
    }
    public static bool BinaryHeader_setPropertyValue(HandleRef h, string key, string value) => SetProperty(Header(h), key, value);
    public static uint BinaryHeader_getPropertyCount(HandleRef h) => (uint)PropertyFields.Length;
    public static string BinaryHeader_getPropertyNameByIndex(HandleRef h, uint index) =>
        index < PropertyFields.Length ? PropertyFields[index].Name : "";
    public static IntPtr BinaryHeader_getPropertyList(HandleRef h) => Add(PropertyFields.Select(f => f.Name).ToList());

    /// <summary>A raw file being written or read.</summary>
    internal sealed class RawFile
    {
        public string Path;
        public bool IncludeSaturation;
        public ZalneTiaHeader Header;
        public readonly List<byte[]> Frames = new();
        public int ImageFormat = -1;
        // reader
        public byte[] Content;
        public uint FrameCount;
        public long Stride;
        public int ValueSize => Header.imageFormat == ImageFormatFloat ? 4 : 2;
        public int FrameValues => (int)(Header.spatialSize * Header.spectralSize);
    }

    private static RawFile File(HandleRef h) => Get<RawFile>(h);

    // FileWriter
    public static IntPtr new_FileWriter__SWIG_0(bool includeSaturation) => Add(new RawFile { IncludeSaturation = includeSaturation });
    public static IntPtr new_FileWriter__SWIG_1() => Add(new RawFile());
    public static void delete_FileWriter(HandleRef h) => Delete(h);

    public static bool FileWriter_open__SWIG_0(HandleRef h, string fileName, bool includeSaturation)
    {
        var f = File(h);
        f.Path = fileName;
        f.IncludeSaturation = includeSaturation;
        f.Header = null;
        f.Frames.Clear();
        f.ImageFormat = -1;
        try
        {
            System.IO.File.WriteAllBytes(fileName, []);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            f.Path = null;
            return false;
        }
    }

    public static bool FileWriter_open__SWIG_1(HandleRef h, string fileName) => FileWriter_open__SWIG_0(h, fileName, File(h).IncludeSaturation);

    private static bool WriteHeader(HandleRef h, ZalneTiaHeader source, string comment, bool reCorrected)
    {
        var f = File(h);
        if (f?.Path == null || source == null) return false;
        f.Header = source.Copy();
        f.Header.comment = comment ?? "";
        if (reCorrected) f.Header.methodUsed[0] = 1;
        return true;
    }

    public static bool FileWriter_writeHeader__SWIG_0(HandleRef h, HandleRef camera, string comment, bool reCorrected) =>
        WriteHeader(h, Get<SimCamera>(camera)?.BuildHeader(), comment, reCorrected);
    public static bool FileWriter_writeHeader__SWIG_1(HandleRef h, HandleRef camera, string comment) =>
        FileWriter_writeHeader__SWIG_0(h, camera, comment, false);
    public static bool FileWriter_writeHeader__SWIG_2(HandleRef h, HandleRef reader, string comment, bool reCorrected) =>
        WriteHeader(h, File(reader)?.Header, comment, reCorrected);
    public static bool FileWriter_writeHeader__SWIG_3(HandleRef h, HandleRef reader, string comment) =>
        FileWriter_writeHeader__SWIG_2(h, reader, comment, false);
    public static bool FileWriter_writeHeader__SWIG_4(HandleRef h, byte[] raw, uint size)
    {
        try
        {
            var header = new ZalneTiaHeader(raw.AsSpan(0, (int)Math.Min(size, (uint)raw.Length)).ToArray());
            return WriteHeader(h, header, header.comment, false);
        }
        catch (Exception e) when (e is EndOfStreamException or ArgumentException or IOException)
        {
            return false;
        }
    }

    private static bool WriteFrame<T>(HandleRef h, T[] data, uint size, int format) where T : unmanaged
    {
        var f = File(h);
        if (f?.Header == null || data == null || size > data.Length || size != f.FrameValues) return false;
        if (f.ImageFormat != -1 && f.ImageFormat != format) return false;
        f.ImageFormat = format;
        f.Frames.Add(MemoryMarshal.AsBytes(data.AsSpan(0, (int)size)).ToArray());
        return true;
    }

    public static bool FileWriter_writeImage(HandleRef h, ushort[] data, uint size) => WriteFrame(h, data, size, ImageFormatUInt16);
    public static bool FileWriter_writeFloatImage(HandleRef h, float[] data, uint size) => WriteFrame(h, data, size, ImageFormatFloat);

    public static bool FileWriter_writeSaturated(HandleRef h, ref byte first, uint size)
    {
        var f = File(h);
        if (f?.Header == null || !f.IncludeSaturation || f.Frames.Count == 0 || size != f.FrameValues) return false;
        f.Frames[^1] = [.. f.Frames[^1], .. Span(ref first, size)];
        return true;
    }

    private static bool WithHeader(HandleRef h, Action<ZalneTiaHeader> action)
    {
        var header = File(h)?.Header;
        if (header == null) return false;
        action(header);
        return true;
    }

    public static bool FileWriter_replaceMatrix(HandleRef h, string name, ref double first, uint size)
    {
        var header = File(h)?.Header;
        var field = typeof(ZalneTiaHeader).GetField(name, BindingFlags.Public | BindingFlags.Instance);
        if (header == null || field?.FieldType != typeof(double[])) return false;
        field.SetValue(header, Span(ref first, size));
        return true;
    }

    public static bool FileWriter_writeBackgroundAtStart(HandleRef h, ref double first, uint size) => SetMatrix(File(h)?.Header, 3, Span(ref first, size));
    public static bool FileWriter_writeBackgroundAtEnd(HandleRef h, ref double first, uint size) => SetMatrix(File(h)?.Header, 5, Span(ref first, size));
    public static bool FileWriter_writeStartTemperature(HandleRef h, double t) => WithHeader(h, x => x.temperature_start = t);
    public static bool FileWriter_writeEndTemperature(HandleRef h, double t) => WithHeader(h, x => x.temperature_end = t);
    public static bool FileWriter_setAcquisitionDate(HandleRef h, ushort y, ushort m, ushort d) =>
        WithHeader(h, x => x.acquisition_date = new ZalneTiaHeader.Hyspexdate_t { Year = y, Month = m, Day = d });
    public static bool FileWriter_setAcquisitionStartTime(HandleRef h, ushort hh, ushort mm, ushort ss) =>
        WithHeader(h, x => x.acquisition_starttime = new ZalneTiaHeader.Hyspextime_t { Hour = hh, Minute = mm, Second = ss });
    public static bool FileWriter_setAcquisitionStopTime(HandleRef h, ushort hh, ushort mm, ushort ss) =>
        WithHeader(h, x => x.acquisition_stoptime = new ZalneTiaHeader.Hyspextime_t { Hour = hh, Minute = mm, Second = ss });
    public static bool FileWriter_writeFramesSkippedAtStart(HandleRef h, uint n) => WithHeader(h, x => x.frames_skipped_at_start = n);
    public static bool FileWriter_writeFramesSkippedAtEnd(HandleRef h, uint n) => WithHeader(h, x => x.frames_skipped_at_end = n);

    /// <summary>Writes the header, now holding the frame count and image format, and the frames.</summary>
    public static bool FileWriter_close(HandleRef h)
    {
        var f = File(h);
        if (f?.Path == null || f.Header == null) return false;
        f.Header.numberOfFrames = f.Frames.Count;
        f.Header.imageFormat = Math.Max(f.ImageFormat, 0);
        using (var stream = new FileStream(f.Path, FileMode.Create, FileAccess.Write))
        {
            stream.Write(f.Header.CreateHeader());
            foreach (var frame in f.Frames) stream.Write(frame);
        }
        f.Path = null;
        f.Frames.Clear();
        return true;
    }

    // FileReader
    public static IntPtr new_FileReader() => Add(new RawFile());
    public static void delete_FileReader(HandleRef h) => Delete(h);

    public static bool FileReader_open(HandleRef h, string fileName)
    {
        var f = File(h);
        try
        {
            var content = System.IO.File.ReadAllBytes(fileName);
            var header = new ZalneTiaHeader(content);
            f.Path = fileName;
            f.Header = header;
            f.Content = content;
            var dataBytes = content.LongLength - header.headerSize;
            f.FrameCount = (uint)Math.Max(header.numberOfFrames, 0);
            f.Stride = f.FrameCount > 0 ? dataBytes / f.FrameCount : (long)f.FrameValues * f.ValueSize;
            return dataBytes >= 0 && f.Stride >= (long)f.FrameValues * f.ValueSize;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException or EndOfStreamException)
        {
            return false;
        }
    }

    public static bool FileReader_close(HandleRef h)
    {
        var f = File(h);
        var open = f.Content != null;
        f.Content = null;
        f.FrameCount = 0;
        return open;
    }

    public static uint FileReader_getImageCount(HandleRef h) => File(h).Content == null ? 0 : File(h).FrameCount;

    private static T[] ReadFrame<T>(HandleRef h, uint index, int format) where T : unmanaged
    {
        var f = File(h);
        if (f.Content == null || index >= f.FrameCount || f.Header.imageFormat != format) return [];
        var start = f.Header.headerSize + index * f.Stride;
        return MemoryMarshal.Cast<byte, T>(f.Content.AsSpan((int)start, f.FrameValues * f.ValueSize)).ToArray();
    }

    public static IntPtr FileReader_getImage(HandleRef h, uint index) => NewBuffer(ReadFrame<ushort>(h, index, ImageFormatUInt16));
    public static IntPtr FileReader_getFloatImage(HandleRef h, uint index) => NewBuffer(ReadFrame<float>(h, index, ImageFormatFloat));
    public static uint FileReader_getImageOffsetInBytes(HandleRef h) => File(h).Header?.headerSize ?? 0;
    public static IntPtr FileReader_getRawBinaryHeader(HandleRef h) =>
        NewBuffer(File(h).Content?[..(int)File(h).Header.headerSize] ?? []);
    public static string FileReader_getPropertyValue__SWIG_0(HandleRef h, string key, ref bool ok) => GetProperty(File(h).Header, key, ref ok);
    public static string FileReader_getPropertyValue__SWIG_1(HandleRef h, string key)
    {
        var ok = false;
        return GetProperty(File(h).Header, key, ref ok);
    }
    public static IntPtr FileReader_getCalibrationMatrix(HandleRef h, int matrix) =>
        File(h).Header == null ? NewBuffer(Array.Empty<double>()) : BinaryHeader_getCalibrationMatrix(h, matrix);
    public static bool FileReader_getCalibrationMatrixAvailable(HandleRef h, int matrix) =>
        File(h).Header != null && BinaryHeader_getCalibrationMatrixAvailable(h, matrix);
    public static IntPtr FileReader_getBackgroundAtStart(HandleRef h) => FileReader_getCalibrationMatrix(h, 3);
    public static IntPtr FileReader_getBackgroundAtEnd(HandleRef h) => FileReader_getCalibrationMatrix(h, 5);
    public static IntPtr FileReader_getBadPixels(HandleRef h) => NewBuffer(File(h).Header?.badPixels ?? []);
    public static uint FileReader_getSpatialSize(HandleRef h) => File(h).Header?.spatialSize ?? 0;
    public static uint FileReader_getSpectralSize(HandleRef h) => File(h).Header?.spectralSize ?? 0;
    public static uint FileReader_getResampledSpatialSize(HandleRef h) => File(h).Header?.resampled_spatial_size ?? 0;
    public static uint FileReader_getResampledSpectralSize(HandleRef h) => File(h).Header?.resampled_spectral_size ?? 0;
    public static uint FileReader_getIntegrationTime(HandleRef h) => File(h).Header?.integrationtime ?? 0;
    public static uint FileReader_getFramePeriod(HandleRef h) => File(h).Header?.frameperiod ?? 0;
    public static IntPtr FileReader_getCalibrationParameters(HandleRef h) => CalibrationParameters(File(h).Header ?? NewHeader(0, 0));
    public static IntPtr FileReader_getDefaultBands(HandleRef h) => DefaultBands(File(h).Header ?? NewHeader(0, 0));
    public static double FileReader_getCalibrationTemperature(HandleRef h) => File(h).Header?.temperature_calibration ?? 0;
    public static double FileReader_getTemperatureAtStart(HandleRef h) => File(h).Header?.temperature_start ?? 0;
    public static double FileReader_getTemperatureAtEnd(HandleRef h) => File(h).Header?.temperature_end ?? 0;
    public static uint FileReader_getFramesSkippedAtStart(HandleRef h) => File(h).Header?.frames_skipped_at_start ?? 0;
    public static uint FileReader_getFramesSkippedAtEnd(HandleRef h) => File(h).Header?.frames_skipped_at_end ?? 0;
    public static float FileReader_getDataIgnoreValue__SWIG_0(HandleRef h, ref bool valid)
    {
        valid = File(h).Header is { extensionVersion: > 0 };
        return File(h).Header?.data_ignore_value ?? 0;
    }
    public static float FileReader_getDataIgnoreValue__SWIG_1(HandleRef h) => File(h).Header?.data_ignore_value ?? 0;
    public static ulong FileReader_getPropertyKeyCount(HandleRef h) => (ulong)PropertyFields.Length;
    public static string FileReader_getPropertyKeyNameByIndex(HandleRef h, ulong index) =>
        index < (ulong)PropertyFields.Length ? PropertyFields[index].Name : "";
    public static ulong FileReader_getDoubleMatrixCount(HandleRef h) => (ulong)MatrixKeys<double>().Length;
    public static string FileReader_getDoubleMatrixKeyNameByIndex(HandleRef h, ulong index) =>
        index < (ulong)MatrixKeys<double>().Length ? MatrixKeys<double>()[index] : "";
    public static ulong FileReader_getIntMatrixCount(HandleRef h) => (ulong)MatrixKeys<int>().Length;
    public static string FileReader_getIntMatrixKeyNameByIndex(HandleRef h, ulong index) =>
        index < (ulong)MatrixKeys<int>().Length ? MatrixKeys<int>()[index] : "";
    public static IntPtr FileReader_getIntMatrix__SWIG_0(HandleRef h, string key, ref bool ok) => NewBuffer(Matrix<int>(File(h).Header, key, ref ok));
    public static IntPtr FileReader_getIntMatrix__SWIG_1(HandleRef h, string key)
    {
        var ok = false;
        return NewBuffer(Matrix<int>(File(h).Header, key, ref ok));
    }
    public static IntPtr FileReader_getDoubleMatrix__SWIG_0(HandleRef h, string key, ref bool ok) => NewBuffer(Matrix<double>(File(h).Header, key, ref ok));
    public static IntPtr FileReader_getDoubleMatrix__SWIG_1(HandleRef h, string key)
    {
        var ok = false;
        return NewBuffer(Matrix<double>(File(h).Header, key, ref ok));
    }

    // ProfileWriter: a FileHeader (40-byte text, version, profile count, points and intensities per
    // line, profile size), then one line of float heights per profile.
    internal sealed class ProfileFile
    {
        public FileStream Stream;
        public uint Count;
        public uint Points;
    }

    private const int ProfileHeaderText = 40;

    public static IntPtr new_ProfileWriter() => Add(new ProfileFile());
    public static void delete_ProfileWriter(HandleRef h)
    {
        ProfileWriter_close(h);
        Delete(h);
    }

    public static bool ProfileWriter_open(HandleRef h, string fileName)
    {
        var p = Get<ProfileFile>(h);
        ProfileWriter_close(h);
        try
        {
            p.Stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite);
            p.Count = 0;
            p.Points = 0;
            WriteProfileHeader(p);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return false;
        }
    }

    private static void WriteProfileHeader(ProfileFile p)
    {
        p.Stream.Seek(0, SeekOrigin.Begin);
        using var w = new BinaryWriter(p.Stream, System.Text.Encoding.ASCII, true);
        var text = new byte[ProfileHeaderText];
        System.Text.Encoding.ASCII.GetBytes("ZALNETIA PROFILES").CopyTo(text, 0);
        w.Write(text);
        w.Write(1u);
        w.Write(p.Count);
        w.Write(p.Points);
        w.Write(0u);
        w.Write(p.Points * sizeof(float));
        p.Stream.Seek(0, SeekOrigin.End);
    }

    public static bool ProfileWriter_addUniformProfileLine(HandleRef h, HandleRef profile)
    {
        var p = Get<ProfileFile>(h);
        var z = (Get<Struct>(profile)?.Get<object>("z_values") as Buffer<float>)?.Data;
        if (z == null) return Fail("invalid profile", false);
        if (p.Stream == null || (p.Count > 0 && z.Length != p.Points)) return false;
        p.Points = (uint)z.Length;
        p.Stream.Write(MemoryMarshal.AsBytes(z.AsSpan()));
        p.Count++;
        return true;
    }

    public static bool ProfileWriter_close(HandleRef h)
    {
        var p = Get<ProfileFile>(h);
        if (p?.Stream == null) return false;
        WriteProfileHeader(p);
        p.Stream.Dispose();
        p.Stream = null;
        return true;
    }
}
