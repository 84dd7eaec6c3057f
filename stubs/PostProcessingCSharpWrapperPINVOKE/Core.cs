// Stand-in for PostProcessingCSharpWrapperPINVOKE, the native boundary of the ZalneTia
// post-processing SDK that the SWIG proxies in 009_ppsdk call. The native library is not
// available, so this managed class keeps the SDK's objects in a handle table (IntPtr handle ->
// managed object) and does the work in C#. This part: the handle table, pending exceptions,
// buffers and plain structs. Raw pointers handed in (SWIGTYPE_p_unsigned_char/short) are real
// memory addresses, as in native code.
using System.Runtime.InteropServices;

namespace ppsdk;

public static partial class PostProcessingCSharpWrapperPINVOKE
{
    private static readonly Dictionary<IntPtr, object> Objects = new();
    private static readonly Dictionary<object, IntPtr> Handles = new(ReferenceEqualityComparer.Instance);
    private static long _nextHandle = 0x1000;

    internal static IntPtr Add(object o)
    {
        if (o == null) return IntPtr.Zero;
        lock (Objects)
        {
            // Each new object gets a handle 16 above the last one, so the first is 0x1010, and an
            // object already in the table gets its earlier handle back. These values only key the
            // table here, whereas a SWIG-generated new_ function returns the address of the native
            // object it allocated.
            if (Handles.TryGetValue(o, out var h)) return h;
            h = new IntPtr(_nextHandle += 16);
            Objects[h] = o;
            Handles[o] = h;
            return h;
        }
    }

    internal static T Get<T>(HandleRef h) where T : class
    {
        // A zero, unknown or deleted handle, or an object of another type, gives null, which the
        // callers turn into a default value or an early return. In SWIG-wrapped native code the
        // handle is passed on as the object's address, with no lookup or type check.
        if (h.Handle == IntPtr.Zero) return null;
        lock (Objects)
        {
            return Objects.TryGetValue(h.Handle, out var o) ? o as T : null;
        }
    }

    internal static void Delete(HandleRef h)
    {
        lock (Objects)
        {
            if (Objects.Remove(h.Handle, out var o))
            {
                Handles.Remove(o);
                (o as IDisposable)?.Dispose();
            }
        }
    }

    public static class SWIGPendingException
    {
        [ThreadStatic] private static Exception _pending;

        public static bool Pending => _pending != null;

        /// <summary>
        /// If an exception is already pending on this thread, a new one is dropped and the first is
        /// kept. SWIG's generated SWIGPendingException.Set instead throws an ApplicationException
        /// that reports the earlier pending exception as missed.
        /// </summary>
        internal static void Set(Exception e) => _pending ??= e;

        public static Exception Retrieve()
        {
            var e = _pending;
            _pending = null;
            return e;
        }
    }

    internal static T Fail<T>(string message, T result = default)
    {
        SWIGPendingException.Set(new ApplicationException(message));
        return result;
    }

    /// <summary>A native buffer; its data is pinned once a pointer to it is handed out.</summary>
    internal sealed class Buffer<T> : IDisposable where T : unmanaged
    {
        private T[] _data;
        private GCHandle _pin;

        public Buffer(T[] data) => _data = data ?? [];

        public T[] Data
        {
            get => _data;
            set
            {
                Dispose();
                _data = value ?? [];
            }
        }

        public IntPtr Pointer
        {
            get
            {
                if (!_pin.IsAllocated) _pin = GCHandle.Alloc(_data, GCHandleType.Pinned);
                return _pin.AddrOfPinnedObject();
            }
        }

        public ulong CopyTo(T[] destination)
        {
            if (destination == null) return 0;
            var n = Math.Min(destination.Length, _data.Length);
            Array.Copy(_data, destination, n);
            return (ulong)n;
        }

        public ulong CopyToBytes(byte[] destination)
        {
            if (destination == null) return 0;
            var bytes = MemoryMarshal.AsBytes(_data.AsSpan());
            var n = Math.Min(destination.Length, bytes.Length);
            bytes[..n].CopyTo(destination);
            return (ulong)n;
        }

        public void Dispose()
        {
            if (_pin.IsAllocated) _pin.Free();
        }
    }

    internal static T[] BufferData<T>(HandleRef h) where T : unmanaged => Get<Buffer<T>>(h)?.Data;

    internal sealed class Struct
    {
        private readonly Dictionary<string, object> _fields = new();
        public T Get<T>(string name) => _fields.TryGetValue(name, out var v) && v is T t ? t : default;
        public void Set(string name, object value) => _fields[name] = value;
    }

    private static T Field<T>(HandleRef h, string name) => Get<Struct>(h) is { } s ? s.Get<T>(name) : default;
    private static void Field(HandleRef h, string name, object value) => Get<Struct>(h)?.Set(name, value);
    private static IntPtr FieldPtr(HandleRef h, string name) => Add(Field<object>(h, name));
    private static void FieldPtr(HandleRef h, string name, HandleRef value) => Field(h, name, Get<object>(value));

    public static int maxnumberframe_get() => 100000;

    // ConstBuffer*
    private static uint Size<T>(HandleRef h) where T : unmanaged => (uint)(BufferData<T>(h)?.Length ?? 0);
    private static void Resize<T>(HandleRef h, uint size) where T : unmanaged
    {
        if (Get<Buffer<T>>(h) is { } b) b.Data = b.Data.AsSpan(0, (int)Math.Min(size, (uint)b.Data.Length)).ToArray().Concat(new T[Math.Max(0, size - b.Data.Length)]).ToArray();
    }

    public static IntPtr new_ConstBufferDouble() => Add(new Buffer<double>([]));
    public static uint ConstBufferDouble_size_get(HandleRef h) => Size<double>(h);
    public static void ConstBufferDouble_size_set(HandleRef h, uint size) => Resize<double>(h, size);
    public static IntPtr ConstBufferDouble_getList(HandleRef h) => Add(new List<double>(BufferData<double>(h) ?? []));
    public static ulong ConstBufferDouble_copyToDestination(HandleRef h, double[] d) => Get<Buffer<double>>(h)?.CopyTo(d) ?? 0;
    public static ulong ConstBufferDouble_copyToBytes(HandleRef h, byte[] d) => Get<Buffer<double>>(h)?.CopyToBytes(d) ?? 0;
    public static IntPtr ConstBufferDouble_getDataPointer(HandleRef h) => Get<Buffer<double>>(h)?.Pointer ?? IntPtr.Zero;
    public static IntPtr new_ConstBufferFloat() => Add(new Buffer<float>([]));
    public static uint ConstBufferFloat_size_get(HandleRef h) => Size<float>(h);
    public static void ConstBufferFloat_size_set(HandleRef h, uint size) => Resize<float>(h, size);
    public static IntPtr ConstBufferFloat_getList(HandleRef h) => Add(new List<float>(BufferData<float>(h) ?? []));
    public static ulong ConstBufferFloat_copyToDestination(HandleRef h, float[] d) => Get<Buffer<float>>(h)?.CopyTo(d) ?? 0;
    public static ulong ConstBufferFloat_copyToBytes(HandleRef h, byte[] d) => Get<Buffer<float>>(h)?.CopyToBytes(d) ?? 0;
    public static IntPtr ConstBufferFloat_getDataPointer(HandleRef h) => Get<Buffer<float>>(h)?.Pointer ?? IntPtr.Zero;
    public static IntPtr new_ConstBufferInt() => Add(new Buffer<int>([]));
    public static uint ConstBufferInt_size_get(HandleRef h) => Size<int>(h);
    public static void ConstBufferInt_size_set(HandleRef h, uint size) => Resize<int>(h, size);
    public static IntPtr ConstBufferInt_getList(HandleRef h) => Add(new List<int>(BufferData<int>(h) ?? []));
    public static ulong ConstBufferInt_copyToDestination(HandleRef h, int[] d) => Get<Buffer<int>>(h)?.CopyTo(d) ?? 0;
    public static ulong ConstBufferInt_copyToBytes(HandleRef h, byte[] d) => Get<Buffer<int>>(h)?.CopyToBytes(d) ?? 0;
    public static IntPtr ConstBufferInt_getDataPointer(HandleRef h) => Get<Buffer<int>>(h)?.Pointer ?? IntPtr.Zero;
    public static IntPtr new_ConstBufferUnsignedShort() => Add(new Buffer<ushort>([]));
    public static uint ConstBufferUnsignedShort_size_get(HandleRef h) => Size<ushort>(h);
    public static void ConstBufferUnsignedShort_size_set(HandleRef h, uint size) => Resize<ushort>(h, size);
    public static IntPtr ConstBufferUnsignedShort_getList(HandleRef h) => Add(new List<ushort>(BufferData<ushort>(h) ?? []));
    public static ulong ConstBufferUnsignedShort_copyToDestination(HandleRef h, ushort[] d) => Get<Buffer<ushort>>(h)?.CopyTo(d) ?? 0;
    public static ulong ConstBufferUnsignedShort_copyToBytes(HandleRef h, byte[] d) => Get<Buffer<ushort>>(h)?.CopyToBytes(d) ?? 0;
    public static IntPtr ConstBufferUnsignedShort_getDataPointer(HandleRef h) => Get<Buffer<ushort>>(h)?.Pointer ?? IntPtr.Zero;
    public static IntPtr new_ConstBufferUnsignedChar() => Add(new Buffer<byte>([]));
    public static uint ConstBufferUnsignedChar_size_get(HandleRef h) => Size<byte>(h);
    public static void ConstBufferUnsignedChar_size_set(HandleRef h, uint size) => Resize<byte>(h, size);
    public static IntPtr ConstBufferUnsignedChar_getList(HandleRef h) => Add(new List<byte>(BufferData<byte>(h) ?? []));
    public static ulong ConstBufferUnsignedChar_copyToBytes(HandleRef h, byte[] d) => Get<Buffer<byte>>(h)?.CopyToBytes(d) ?? 0;
    public static IntPtr ConstBufferUnsignedChar_getDataPointer(HandleRef h) => Get<Buffer<byte>>(h)?.Pointer ?? IntPtr.Zero;

    /// <summary>Copies the buffer to the memory the pointer addresses; the caller sized it.</summary>
    public static ulong ConstBufferUnsignedChar_copyToDestination(HandleRef h, HandleRef destination)
    {
        var data = BufferData<byte>(h);
        if (data == null || destination.Handle == IntPtr.Zero) return 0;
        Marshal.Copy(data, 0, destination.Handle, data.Length);
        return (ulong)data.Length;
    }

    /// <summary>Points the buffer at size bytes of the given memory (copied, as the buffer is read-only).</summary>
    public static void ConstBufferUnsignedChar_data_set(HandleRef h, HandleRef pointer)
    {
        if (Get<Buffer<byte>>(h) is not { } b) return;
        var data = new byte[b.Data.Length];
        if (pointer.Handle != IntPtr.Zero) Marshal.Copy(pointer.Handle, data, 0, data.Length);
        b.Data = data;
    }

    public static IntPtr ConstBufferUnsignedChar_data_get(HandleRef h) => ConstBufferUnsignedChar_getDataPointer(h);

    // plain structs and vectors
    public static double CalibrationParameters_t_SF_get(HandleRef h) => Field<double>(h, "SF");
    public static void CalibrationParameters_t_SF_set(HandleRef h, double v) => Field(h, "SF", v);
    public static double CalibrationParameters_t_aperture_size_get(HandleRef h) => Field<double>(h, "aperture_size");
    public static void CalibrationParameters_t_aperture_size_set(HandleRef h, double v) => Field(h, "aperture_size", v);
    public static ushort CalibrationParameters_t_bitshift_get(HandleRef h) => Field<ushort>(h, "bitshift");
    public static void CalibrationParameters_t_bitshift_set(HandleRef h, ushort v) => Field(h, "bitshift", v);
    public static uint CalibrationParameters_t_calib_available_get(HandleRef h) => Field<uint>(h, "calib_available");
    public static void CalibrationParameters_t_calib_available_set(HandleRef h, uint v) => Field(h, "calib_available", v);
    public static uint CalibrationParameters_t_dw_get(HandleRef h) => Field<uint>(h, "dw");
    public static void CalibrationParameters_t_dw_set(HandleRef h, uint v) => Field(h, "dw", v);
    public static uint CalibrationParameters_t_integration_time_get(HandleRef h) => Field<uint>(h, "integration_time");
    public static void CalibrationParameters_t_integration_time_set(HandleRef h, uint v) => Field(h, "integration_time", v);
    public static ushort CalibrationParameters_t_max_pixel_value_get(HandleRef h) => Field<ushort>(h, "max_pixel_value");
    public static void CalibrationParameters_t_max_pixel_value_set(HandleRef h, ushort v) => Field(h, "max_pixel_value", v);
    public static double CalibrationParameters_t_pixelsize_x_get(HandleRef h) => Field<double>(h, "pixelsize_x");
    public static void CalibrationParameters_t_pixelsize_x_set(HandleRef h, double v) => Field(h, "pixelsize_x", v);
    public static double CalibrationParameters_t_pixelsize_y_get(HandleRef h) => Field<double>(h, "pixelsize_y");
    public static void CalibrationParameters_t_pixelsize_y_set(HandleRef h, double v) => Field(h, "pixelsize_y", v);
    public static uint DefaultRGBBands_t_defaultB_get(HandleRef h) => Field<uint>(h, "defaultB");
    public static void DefaultRGBBands_t_defaultB_set(HandleRef h, uint v) => Field(h, "defaultB", v);
    public static uint DefaultRGBBands_t_defaultG_get(HandleRef h) => Field<uint>(h, "defaultG");
    public static void DefaultRGBBands_t_defaultG_set(HandleRef h, uint v) => Field(h, "defaultG", v);
    public static uint DefaultRGBBands_t_defaultR_get(HandleRef h) => Field<uint>(h, "defaultR");
    public static void DefaultRGBBands_t_defaultR_set(HandleRef h, uint v) => Field(h, "defaultR", v);
    public static IntPtr ImageLineDouble_buffer_get(HandleRef h) => FieldPtr(h, "buffer");
    public static void ImageLineDouble_buffer_set(HandleRef h, HandleRef v) => FieldPtr(h, "buffer", v);
    public static uint ImageLineDouble_frame_index_get(HandleRef h) => Field<uint>(h, "frame_index");
    public static void ImageLineDouble_frame_index_set(HandleRef h, uint v) => Field(h, "frame_index", v);
    public static uint ImageLineDouble_number_of_frames_get(HandleRef h) => Field<uint>(h, "number_of_frames");
    public static uint ImageLineDouble_number_of_frames_in_block_get(HandleRef h) => Field<uint>(h, "number_of_frames_in_block");
    public static void ImageLineDouble_number_of_frames_in_block_set(HandleRef h, uint v) => Field(h, "number_of_frames_in_block", v);
    public static void ImageLineDouble_number_of_frames_set(HandleRef h, uint v) => Field(h, "number_of_frames", v);
    public static uint ImageLineDouble_spatial_size_get(HandleRef h) => Field<uint>(h, "spatial_size");
    public static void ImageLineDouble_spatial_size_set(HandleRef h, uint v) => Field(h, "spatial_size", v);
    public static uint ImageLineDouble_spectral_size_get(HandleRef h) => Field<uint>(h, "spectral_size");
    public static void ImageLineDouble_spectral_size_set(HandleRef h, uint v) => Field(h, "spectral_size", v);
    public static IntPtr ImageLineFloat_buffer_get(HandleRef h) => FieldPtr(h, "buffer");
    public static void ImageLineFloat_buffer_set(HandleRef h, HandleRef v) => FieldPtr(h, "buffer", v);
    public static uint ImageLineFloat_frame_index_get(HandleRef h) => Field<uint>(h, "frame_index");
    public static void ImageLineFloat_frame_index_set(HandleRef h, uint v) => Field(h, "frame_index", v);
    public static uint ImageLineFloat_number_of_frames_get(HandleRef h) => Field<uint>(h, "number_of_frames");
    public static uint ImageLineFloat_number_of_frames_in_block_get(HandleRef h) => Field<uint>(h, "number_of_frames_in_block");
    public static void ImageLineFloat_number_of_frames_in_block_set(HandleRef h, uint v) => Field(h, "number_of_frames_in_block", v);
    public static void ImageLineFloat_number_of_frames_set(HandleRef h, uint v) => Field(h, "number_of_frames", v);
    public static uint ImageLineFloat_spatial_size_get(HandleRef h) => Field<uint>(h, "spatial_size");
    public static void ImageLineFloat_spatial_size_set(HandleRef h, uint v) => Field(h, "spatial_size", v);
    public static uint ImageLineFloat_spectral_size_get(HandleRef h) => Field<uint>(h, "spectral_size");
    public static void ImageLineFloat_spectral_size_set(HandleRef h, uint v) => Field(h, "spectral_size", v);
    public static IntPtr ImageLineUnsignedShort_buffer_get(HandleRef h) => FieldPtr(h, "buffer");
    public static void ImageLineUnsignedShort_buffer_set(HandleRef h, HandleRef v) => FieldPtr(h, "buffer", v);
    public static uint ImageLineUnsignedShort_frame_index_get(HandleRef h) => Field<uint>(h, "frame_index");
    public static void ImageLineUnsignedShort_frame_index_set(HandleRef h, uint v) => Field(h, "frame_index", v);
    public static uint ImageLineUnsignedShort_number_of_frames_get(HandleRef h) => Field<uint>(h, "number_of_frames");
    public static uint ImageLineUnsignedShort_number_of_frames_in_block_get(HandleRef h) => Field<uint>(h, "number_of_frames_in_block");
    public static void ImageLineUnsignedShort_number_of_frames_in_block_set(HandleRef h, uint v) => Field(h, "number_of_frames_in_block", v);
    public static void ImageLineUnsignedShort_number_of_frames_set(HandleRef h, uint v) => Field(h, "number_of_frames", v);
    public static uint ImageLineUnsignedShort_spatial_size_get(HandleRef h) => Field<uint>(h, "spatial_size");
    public static void ImageLineUnsignedShort_spatial_size_set(HandleRef h, uint v) => Field(h, "spatial_size", v);
    public static uint ImageLineUnsignedShort_spectral_size_get(HandleRef h) => Field<uint>(h, "spectral_size");
    public static void ImageLineUnsignedShort_spectral_size_set(HandleRef h, uint v) => Field(h, "spectral_size", v);
    public static uint ImageSize_t_number_of_frames_get(HandleRef h) => Field<uint>(h, "number_of_frames");
    public static void ImageSize_t_number_of_frames_set(HandleRef h, uint v) => Field(h, "number_of_frames", v);
    public static uint ImageSize_t_spatial_size_get(HandleRef h) => Field<uint>(h, "spatial_size");
    public static void ImageSize_t_spatial_size_set(HandleRef h, uint v) => Field(h, "spatial_size", v);
    public static uint ImageSize_t_spectral_size_get(HandleRef h) => Field<uint>(h, "spectral_size");
    public static void ImageSize_t_spectral_size_set(HandleRef h, uint v) => Field(h, "spectral_size", v);
    public static IntPtr ProcessedImageInfo_t_applied_methods_get(HandleRef h) => FieldPtr(h, "applied_methods");
    public static void ProcessedImageInfo_t_applied_methods_set(HandleRef h, HandleRef v) => FieldPtr(h, "applied_methods", v);
    public static int ProcessedImageInfo_t_calibration_method_get(HandleRef h) => Field<int>(h, "calibration_method");
    public static void ProcessedImageInfo_t_calibration_method_set(HandleRef h, int v) => Field(h, "calibration_method", v);
    public static int ProcessedImageInfo_t_interleave_data_type_get(HandleRef h) => Field<int>(h, "interleave_data_type");
    public static void ProcessedImageInfo_t_interleave_data_type_set(HandleRef h, int v) => Field(h, "interleave_data_type", v);
    public static int ProcessedImageInfo_t_resampling_direction_get(HandleRef h) => Field<int>(h, "resampling_direction");
    public static void ProcessedImageInfo_t_resampling_direction_set(HandleRef h, int v) => Field(h, "resampling_direction", v);
    public static double ProcessedImageInfo_t_saturated_value_get(HandleRef h) => Field<double>(h, "saturated_value");
    public static void ProcessedImageInfo_t_saturated_value_set(HandleRef h, double v) => Field(h, "saturated_value", v);
    public static uint ProcessedImageInfo_t_size_get(HandleRef h) => Field<uint>(h, "size");
    public static void ProcessedImageInfo_t_size_set(HandleRef h, uint v) => Field(h, "size", v);
    public static uint ProcessedImageInfo_t_spatial_bin_get(HandleRef h) => Field<uint>(h, "spatial_bin");
    public static void ProcessedImageInfo_t_spatial_bin_set(HandleRef h, uint v) => Field(h, "spatial_bin", v);
    public static uint ProcessedImageInfo_t_spatial_size_get(HandleRef h) => Field<uint>(h, "spatial_size");
    public static void ProcessedImageInfo_t_spatial_size_set(HandleRef h, uint v) => Field(h, "spatial_size", v);
    public static uint ProcessedImageInfo_t_spectral_bin_get(HandleRef h) => Field<uint>(h, "spectral_bin");
    public static void ProcessedImageInfo_t_spectral_bin_set(HandleRef h, uint v) => Field(h, "spectral_bin", v);
    public static uint ProcessedImageInfo_t_spectral_size_get(HandleRef h) => Field<uint>(h, "spectral_size");
    public static void ProcessedImageInfo_t_spectral_size_set(HandleRef h, uint v) => Field(h, "spectral_size", v);
    public static IntPtr ProcessedImageInfo_t_wavelengths_get(HandleRef h) => FieldPtr(h, "wavelengths");
    public static void ProcessedImageInfo_t_wavelengths_set(HandleRef h, HandleRef v) => FieldPtr(h, "wavelengths", v);
    public static int ProcessedMergedImageInfo_t_interleave_data_type_get(HandleRef h) => Field<int>(h, "interleave_data_type");
    public static void ProcessedMergedImageInfo_t_interleave_data_type_set(HandleRef h, int v) => Field(h, "interleave_data_type", v);
    public static uint ProcessedMergedImageInfo_t_number_of_frames_get(HandleRef h) => Field<uint>(h, "number_of_frames");
    public static void ProcessedMergedImageInfo_t_number_of_frames_set(HandleRef h, uint v) => Field(h, "number_of_frames", v);
    public static double ProcessedMergedImageInfo_t_saturated_value_get(HandleRef h) => Field<double>(h, "saturated_value");
    public static void ProcessedMergedImageInfo_t_saturated_value_set(HandleRef h, double v) => Field(h, "saturated_value", v);
    public static uint ProcessedMergedImageInfo_t_size_get(HandleRef h) => Field<uint>(h, "size");
    public static void ProcessedMergedImageInfo_t_size_set(HandleRef h, uint v) => Field(h, "size", v);
    public static uint ProcessedMergedImageInfo_t_spatial_size_get(HandleRef h) => Field<uint>(h, "spatial_size");
    public static void ProcessedMergedImageInfo_t_spatial_size_set(HandleRef h, uint v) => Field(h, "spatial_size", v);
    public static uint ProcessedMergedImageInfo_t_spectral_size_get(HandleRef h) => Field<uint>(h, "spectral_size");
    public static void ProcessedMergedImageInfo_t_spectral_size_set(HandleRef h, uint v) => Field(h, "spectral_size", v);
    public static IntPtr ProcessedMergedImageInfo_t_wavelengths_get(HandleRef h) => FieldPtr(h, "wavelengths");
    public static void ProcessedMergedImageInfo_t_wavelengths_set(HandleRef h, HandleRef v) => FieldPtr(h, "wavelengths", v);
    public static uint ProcessingInputsLegacy_t_end_frame_reflectance_target_get(HandleRef h) => Field<uint>(h, "end_frame_reflectance_target");
    public static void ProcessingInputsLegacy_t_end_frame_reflectance_target_set(HandleRef h, uint v) => Field(h, "end_frame_reflectance_target", v);
    public static string ProcessingInputsLegacy_t_image_file_get(HandleRef h) => Field<string>(h, "image_file");
    public static void ProcessingInputsLegacy_t_image_file_set(HandleRef h, string v) => Field(h, "image_file", v);
    public static string ProcessingInputsLegacy_t_out_image_file_get(HandleRef h) => Field<string>(h, "out_image_file");
    public static void ProcessingInputsLegacy_t_out_image_file_set(HandleRef h, string v) => Field(h, "out_image_file", v);
    public static string ProcessingInputsLegacy_t_reference_reflectance_file_get(HandleRef h) => Field<string>(h, "reference_reflectance_file");
    public static void ProcessingInputsLegacy_t_reference_reflectance_file_set(HandleRef h, string v) => Field(h, "reference_reflectance_file", v);
    public static string ProcessingInputsLegacy_t_reflectance_target_file_get(HandleRef h) => Field<string>(h, "reflectance_target_file");
    public static void ProcessingInputsLegacy_t_reflectance_target_file_set(HandleRef h, string v) => Field(h, "reflectance_target_file", v);
    public static uint ProcessingInputsLegacy_t_start_frame_reflectance_target_get(HandleRef h) => Field<uint>(h, "start_frame_reflectance_target");
    public static void ProcessingInputsLegacy_t_start_frame_reflectance_target_set(HandleRef h, uint v) => Field(h, "start_frame_reflectance_target", v);
    public static uint Temperatures_t_number_of_frames_get(HandleRef h) => Field<uint>(h, "number_of_frames");
    public static void Temperatures_t_number_of_frames_set(HandleRef h, uint v) => Field(h, "number_of_frames", v);
    public static double Temperatures_t_temperature_calibration_get(HandleRef h) => Field<double>(h, "temperature_calibration");
    public static void Temperatures_t_temperature_calibration_set(HandleRef h, double v) => Field(h, "temperature_calibration", v);
    public static double Temperatures_t_temperature_end_get(HandleRef h) => Field<double>(h, "temperature_end");
    public static void Temperatures_t_temperature_end_set(HandleRef h, double v) => Field(h, "temperature_end", v);
    public static double Temperatures_t_temperature_start_get(HandleRef h) => Field<double>(h, "temperature_start");
    public static void Temperatures_t_temperature_start_set(HandleRef h, double v) => Field(h, "temperature_start", v);
    public static void delete_CalibrationParameters_t(HandleRef h) => Delete(h);
    public static void delete_DefaultRGBBands_t(HandleRef h) => Delete(h);
    public static void delete_DoubleVector(HandleRef h) => Delete(h);
    public static void delete_FloatVector(HandleRef h) => Delete(h);
    public static void delete_ImageLineDouble(HandleRef h) => Delete(h);
    public static void delete_ImageLineFloat(HandleRef h) => Delete(h);
    public static void delete_ImageLineUnsignedShort(HandleRef h) => Delete(h);
    public static void delete_ImageSize_t(HandleRef h) => Delete(h);
    public static void delete_IntVector(HandleRef h) => Delete(h);
    public static void delete_Method_t(HandleRef h) => Delete(h);
    public static void delete_ProcessedImageInfo_t(HandleRef h) => Delete(h);
    public static void delete_ProcessedMergedImageInfo_t(HandleRef h) => Delete(h);
    public static void delete_ProcessingInputsLegacy_t(HandleRef h) => Delete(h);
    public static void delete_Temperatures_t(HandleRef h) => Delete(h);
    public static void delete_UnsignedCharVector(HandleRef h) => Delete(h);
    public static void delete_UnsignedShortVector(HandleRef h) => Delete(h);
    public static IntPtr new_CalibrationParameters_t() => Add(new Struct());
    public static IntPtr new_DefaultRGBBands_t() => Add(new Struct());
    public static IntPtr new_ImageLineDouble() => Add(new Struct());
    public static IntPtr new_ImageLineFloat() => Add(new Struct());
    public static IntPtr new_ImageLineUnsignedShort() => Add(new Struct());
    public static IntPtr new_ImageSize_t() => Add(new Struct());
    public static IntPtr new_ProcessedImageInfo_t() => Add(new Struct());
    public static IntPtr new_ProcessedMergedImageInfo_t() => Add(new Struct());
    public static IntPtr new_ProcessingInputsLegacy_t() => Add(new Struct());
    public static IntPtr new_Temperatures_t() => Add(new Struct());
    public static void delete_ConstBufferDouble(HandleRef h) => Delete(h);
    public static void delete_ConstBufferFloat(HandleRef h) => Delete(h);
    public static void delete_ConstBufferInt(HandleRef h) => Delete(h);
    public static void delete_ConstBufferUnsignedChar(HandleRef h) => Delete(h);
    public static void delete_ConstBufferUnsignedShort(HandleRef h) => Delete(h);
}
