// Stand-in for ZalneTiaCSharpWrapperPINVOKE, the native boundary of the ZalneTia C++ SDK that the
// SWIG proxies in 007_zalnetia call. The native library is not available, so this managed class
// keeps the SDK's objects in a handle table (IntPtr handle -> managed object) and simulates the
// cameras, stages, profilers and FTIR cameras; file, header and conversion work is done in C#.
// This part: the handle table, pending exceptions, buffers, vectors and plain structs.
using System.Runtime.InteropServices;

namespace zalnetia;

public static partial class ZalneTiaCSharpWrapperPINVOKE
{
    private static readonly Dictionary<IntPtr, object> Objects = new();
    private static readonly Dictionary<object, IntPtr> Handles = new(ReferenceEqualityComparer.Instance);
    private static long _nextHandle = 0x1000;

    /// <summary>Registers an object and returns its handle; an object already known keeps its handle.</summary>
    internal static IntPtr Add(object o)
    {
        if (o == null) return IntPtr.Zero;
        lock (Objects)
        {
            if (Handles.TryGetValue(o, out var h)) return h;
            h = new IntPtr(_nextHandle += 16);
            Objects[h] = o;
            Handles[o] = h;
            return h;
        }
    }

    internal static T Get<T>(HandleRef h) where T : class => Get<T>(h.Handle);

    internal static T Get<T>(IntPtr h) where T : class
    {
        if (h == IntPtr.Zero) return null;
        lock (Objects)
        {
            return Objects.TryGetValue(h, out var o) ? o as T : null;
        }
    }

    internal static void Delete(HandleRef h)
    {
        lock (Objects)
        {
            if (Objects.Remove(h.Handle, out var o))
            {
                Handles.Remove(o);
                // A struct's nested objects go with it.
                if (o is Struct s)
                    foreach (var v in s.Values)
                        if (v != null && Handles.TryGetValue(v, out var nested)) Delete(new HandleRef(null, nested));
            }
        }
    }

    public static class SWIGPendingException
    {
        [ThreadStatic] private static Exception _pending;

        public static bool Pending => _pending != null;

        /// <summary>
        /// Set keeps the first pending exception and silently drops any later one. SWIG's generated
        /// SWIGPendingException.Set instead throws an ApplicationException when an earlier
        /// exception is still pending.
        /// </summary>
        internal static void Set(Exception e) => _pending ??= e;

        public static Exception Retrieve()
        {
            var e = _pending;
            _pending = null;
            return e;
        }
    }

    /// <summary>Reports a native error: the proxies that check for it throw it after the call.</summary>
    internal static T Fail<T>(string message, T result = default)
    {
        SWIGPendingException.Set(new ApplicationException(message));
        return result;
    }

    /// <summary>A native buffer: a managed array the proxies read through copyTo*.</summary>
    internal sealed class Buffer<T> where T : unmanaged
    {
        public T[] Data;
        public Buffer(T[] data) => Data = data ?? [];
        public ulong CopyTo(T[] destination)
        {
            if (destination == null) return 0;
            var n = Math.Min(destination.Length, Data.Length);
            Array.Copy(Data, destination, n);
            return (ulong)n;
        }
        public ulong CopyToBytes(byte[] destination)
        {
            if (destination == null) return 0;
            var bytes = MemoryMarshal.AsBytes(Data.AsSpan());
            var n = Math.Min(destination.Length, bytes.Length);
            bytes[..n].CopyTo(destination);
            return (ulong)n;
        }
        public void Resize(uint size) => Array.Resize(ref Data, (int)size);
    }

    internal static IntPtr NewBuffer<T>(T[] data) where T : unmanaged => Add(new Buffer<T>(data));
    internal static T[] BufferData<T>(HandleRef h) where T : unmanaged => Get<Buffer<T>>(h)?.Data;

    /// <summary>A plain C struct: named fields.</summary>
    internal sealed class Struct
    {
        private readonly Dictionary<string, object> _fields = new();
        public T Get<T>(string name) => _fields.TryGetValue(name, out var v) && v is T t ? t : default;
        public void Set(string name, object value) => _fields[name] = value;
        public IEnumerable<object> Values => _fields.Values.ToList();
    }

    private static T Field<T>(HandleRef h, string name) => Get<Struct>(h) is { } s ? s.Get<T>(name) : default;
    private static void Field(HandleRef h, string name, object value) => Get<Struct>(h)?.Set(name, value);
    private static IntPtr FieldPtr(HandleRef h, string name) => Add(Field<object>(h, name));
    private static void FieldPtr(HandleRef h, string name, HandleRef value) => Field(h, name, Get<object>(value));

    // ConstBuffer*
    public static void delete_ConstBufferDouble(HandleRef h) => Delete(h);
    public static uint ConstBufferDouble_size_get(HandleRef h) => (uint)(BufferData<double>(h)?.Length ?? 0);
    public static void ConstBufferDouble_size_set(HandleRef h, uint size) => Get<Buffer<double>>(h)?.Resize(size);
    public static IntPtr ConstBufferDouble_getList(HandleRef h) => Add(new List<double>(BufferData<double>(h) ?? []));
    public static ulong ConstBufferDouble_copyToDestination(HandleRef h, double[] d) => Get<Buffer<double>>(h)?.CopyTo(d) ?? 0;
    public static ulong ConstBufferDouble_copyToBytes(HandleRef h, byte[] d) => Get<Buffer<double>>(h)?.CopyToBytes(d) ?? 0;
    public static void delete_ConstBufferFloat(HandleRef h) => Delete(h);
    public static uint ConstBufferFloat_size_get(HandleRef h) => (uint)(BufferData<float>(h)?.Length ?? 0);
    public static void ConstBufferFloat_size_set(HandleRef h, uint size) => Get<Buffer<float>>(h)?.Resize(size);
    public static ulong ConstBufferFloat_copyToDestination(HandleRef h, float[] d) => Get<Buffer<float>>(h)?.CopyTo(d) ?? 0;
    public static ulong ConstBufferFloat_copyToBytes(HandleRef h, byte[] d) => Get<Buffer<float>>(h)?.CopyToBytes(d) ?? 0;
    public static void delete_ConstBufferInt(HandleRef h) => Delete(h);
    public static uint ConstBufferInt_size_get(HandleRef h) => (uint)(BufferData<int>(h)?.Length ?? 0);
    public static void ConstBufferInt_size_set(HandleRef h, uint size) => Get<Buffer<int>>(h)?.Resize(size);
    public static ulong ConstBufferInt_copyToDestination(HandleRef h, int[] d) => Get<Buffer<int>>(h)?.CopyTo(d) ?? 0;
    public static ulong ConstBufferInt_copyToBytes(HandleRef h, byte[] d) => Get<Buffer<int>>(h)?.CopyToBytes(d) ?? 0;
    public static void delete_ConstBufferUnsignedChar(HandleRef h) => Delete(h);
    public static uint ConstBufferUnsignedChar_size_get(HandleRef h) => (uint)(BufferData<byte>(h)?.Length ?? 0);
    public static void ConstBufferUnsignedChar_size_set(HandleRef h, uint size) => Get<Buffer<byte>>(h)?.Resize(size);
    public static ulong ConstBufferUnsignedChar_copyToDestination(HandleRef h, byte[] d) => Get<Buffer<byte>>(h)?.CopyTo(d) ?? 0;
    public static ulong ConstBufferUnsignedChar_copyToBytes(HandleRef h, byte[] d) => Get<Buffer<byte>>(h)?.CopyToBytes(d) ?? 0;
    public static void delete_ConstBufferUnsignedShort(HandleRef h) => Delete(h);
    public static uint ConstBufferUnsignedShort_size_get(HandleRef h) => (uint)(BufferData<ushort>(h)?.Length ?? 0);
    public static void ConstBufferUnsignedShort_size_set(HandleRef h, uint size) => Get<Buffer<ushort>>(h)?.Resize(size);
    public static ulong ConstBufferUnsignedShort_copyToDestination(HandleRef h, ushort[] d) => Get<Buffer<ushort>>(h)?.CopyTo(d) ?? 0;
    public static ulong ConstBufferUnsignedShort_copyToBytes(HandleRef h, byte[] d) => Get<Buffer<ushort>>(h)?.CopyToBytes(d) ?? 0;

    // std::vector<double>
    private static List<double> Vec(HandleRef h) => Get<List<double>>(h);
    public static IntPtr new_DoubleVector__SWIG_0() => Add(new List<double>());
    public static IntPtr new_DoubleVector__SWIG_1(HandleRef other) => Add(new List<double>(Vec(other) ?? []));
    public static IntPtr new_DoubleVector__SWIG_2(int capacity) => Add(new List<double>(capacity));
    public static void delete_DoubleVector(HandleRef h) => Delete(h);
    public static void DoubleVector_Add(HandleRef h, double x) => Vec(h).Add(x);
    public static void DoubleVector_AddRange(HandleRef h, HandleRef values) => Vec(h).AddRange(Vec(values));
    public static void DoubleVector_Clear(HandleRef h) => Vec(h).Clear();
    public static bool DoubleVector_Contains(HandleRef h, double x) => Vec(h).Contains(x);
    public static int DoubleVector_IndexOf(HandleRef h, double x) => Vec(h).IndexOf(x);
    public static int DoubleVector_LastIndexOf(HandleRef h, double x) => Vec(h).LastIndexOf(x);
    public static bool DoubleVector_Remove(HandleRef h, double x) => Vec(h).Remove(x);
    public static uint DoubleVector_capacity(HandleRef h) => (uint)Vec(h).Capacity;
    /// <summary>
    /// std::vector::reserve never lowers capacity. Here Capacity is set to the larger of n and
    /// Count, so asking for less than the current capacity shrinks the list's storage, down to its
    /// element count at most.
    /// </summary>
    public static void DoubleVector_reserve(HandleRef h, uint n) => Vec(h).Capacity = Math.Max((int)n, Vec(h).Count);
    public static bool DoubleVector_empty(HandleRef h) => Vec(h).Count == 0;
    public static uint DoubleVector_size(HandleRef h) => (uint)Vec(h).Count;
    public static IntPtr DoubleVector_Repeat(double value, int count) =>
        count < 0 ? Fail("count", IntPtr.Zero) : Add(Enumerable.Repeat(value, count).ToList());

    /// <summary>
    /// Argument and range errors from List become a pending ApplicationException carrying the List
    /// message. SWIG's std::vector wrappers report these cases as ArgumentOutOfRangeException or
    /// ArgumentException instead.
    /// </summary>
    private static T VecCall<T>(Func<T> f)
    {
        try { return f(); }
        catch (ArgumentException e) { return Fail<T>(e.Message); }
    }

    private static void VecCall(Action f) => VecCall(() => { f(); return 0; });

    public static IntPtr DoubleVector_GetRange(HandleRef h, int index, int count) => VecCall(() => Add(Vec(h).GetRange(index, count)));
    public static void DoubleVector_Insert(HandleRef h, int index, double x) => VecCall(() => Vec(h).Insert(index, x));
    public static void DoubleVector_InsertRange(HandleRef h, int index, HandleRef values) => VecCall(() => Vec(h).InsertRange(index, Vec(values)));
    public static void DoubleVector_RemoveAt(HandleRef h, int index) => VecCall(() => Vec(h).RemoveAt(index));
    public static void DoubleVector_RemoveRange(HandleRef h, int index, int count) => VecCall(() => Vec(h).RemoveRange(index, count));
    public static void DoubleVector_Reverse__SWIG_0(HandleRef h) => Vec(h).Reverse();
    public static void DoubleVector_Reverse__SWIG_1(HandleRef h, int index, int count) => VecCall(() => Vec(h).Reverse(index, count));
    public static void DoubleVector_SetRange(HandleRef h, int index, HandleRef values) => VecCall(() =>
    {
        var v = Vec(values);
        if (index < 0 || index + v.Count > Vec(h).Count) throw new ArgumentOutOfRangeException(nameof(index));
        for (var i = 0; i < v.Count; i++) Vec(h)[index + i] = v[i];
    });
    public static double DoubleVector_getitem(HandleRef h, int index) => DoubleVector_getitemcopy(h, index);
    /// <summary>
    /// An index out of range returns 0 and leaves a pending ApplicationException. SWIG's vector
    /// getitem raises ArgumentOutOfRangeException for the same index.
    /// </summary>
    public static double DoubleVector_getitemcopy(HandleRef h, int index) =>
        index >= 0 && index < Vec(h).Count ? Vec(h)[index] : Fail<double>("index out of range");
    public static void DoubleVector_setitem(HandleRef h, int index, double x)
    {
        if (index >= 0 && index < Vec(h).Count) Vec(h)[index] = x;
        else Fail<int>("index out of range");
    }

    // std::vector<int>
    public static IntPtr new_IntVector() => Add(new List<int>());
    public static void delete_IntVector(HandleRef h) => Delete(h);
    public static void IntVector_Add(HandleRef h, int x) => Get<List<int>>(h).Add(x);
    public static uint IntVector_size(HandleRef h) => (uint)Get<List<int>>(h).Count;
    public static int IntVector_getitem(HandleRef h, int index) =>
        index >= 0 && index < Get<List<int>>(h).Count ? Get<List<int>>(h)[index] : Fail<int>("index out of range");

    // plain structs
    public static void delete_calibration_parameters_t(HandleRef h) => Delete(h);
    public static void delete_rgb_bands_t(HandleRef h) => Delete(h);
    public static uint rgb_bands_t_r_get(HandleRef h) => Field<uint>(h, "r");
    public static void rgb_bands_t_r_set(HandleRef h, uint v) => Field(h, "r", v);
    public static uint rgb_bands_t_g_get(HandleRef h) => Field<uint>(h, "g");
    public static void rgb_bands_t_g_set(HandleRef h, uint v) => Field(h, "g", v);
    public static uint rgb_bands_t_b_get(HandleRef h) => Field<uint>(h, "b");
    public static void rgb_bands_t_b_set(HandleRef h, uint v) => Field(h, "b", v);
    public static void delete_stage_metadata_t(HandleRef h) => Delete(h);
    public static bool stage_metadata_t_target_speed_reached_get(HandleRef h) => Field<bool>(h, "target_speed_reached");
    public static void stage_metadata_t_target_speed_reached_set(HandleRef h, bool v) => Field(h, "target_speed_reached", v);
    public static void delete_frame_statistics_t(HandleRef h) => Delete(h);
    public static ulong frame_statistics_t_frame_number_get(HandleRef h) => Field<ulong>(h, "frame_number");
    public static void frame_statistics_t_frame_number_set(HandleRef h, ulong v) => Field(h, "frame_number", v);
    public static uint frame_statistics_t_behind_frames_get(HandleRef h) => Field<uint>(h, "behind_frames");
    public static void frame_statistics_t_behind_frames_set(HandleRef h, uint v) => Field(h, "behind_frames", v);
    public static void delete_ImageLine(HandleRef h) => Delete(h);
    public static IntPtr ImageLine_buffer_get(HandleRef h) => FieldPtr(h, "buffer");
    public static void ImageLine_buffer_set(HandleRef h, HandleRef v) => FieldPtr(h, "buffer", v);
    public static IntPtr ImageLine_stage_get(HandleRef h) => FieldPtr(h, "stage");
    public static void ImageLine_stage_set(HandleRef h, HandleRef v) => FieldPtr(h, "stage", v);
    public static IntPtr ImageLine_stat_get(HandleRef h) => FieldPtr(h, "stat");
    public static void ImageLine_stat_set(HandleRef h, HandleRef v) => FieldPtr(h, "stat", v);
    public static ulong ImageLine_timestamp_host_ns_get(HandleRef h) => Field<ulong>(h, "timestamp_host_ns");
    public static void ImageLine_timestamp_host_ns_set(HandleRef h, ulong v) => Field(h, "timestamp_host_ns", v);
    public static void delete_profile_meta_t(HandleRef h) => Delete(h);
    public static void delete_UniformProfile(HandleRef h) => Delete(h);
    public static IntPtr UniformProfile_meta_get(HandleRef h) => FieldPtr(h, "meta");
    public static void UniformProfile_meta_set(HandleRef h, HandleRef v) => FieldPtr(h, "meta", v);
    public static IntPtr UniformProfile_z_values_get(HandleRef h) => FieldPtr(h, "z_values");
    public static void UniformProfile_z_values_set(HandleRef h, HandleRef v) => FieldPtr(h, "z_values", v);
    public static IntPtr new_FileHeader() => Add(new Struct());
    public static void delete_FileHeader(HandleRef h) => Delete(h);
    public static string FileHeader_header_get(HandleRef h) => Field<string>(h, "header");
    public static void FileHeader_header_set(HandleRef h, string v) => Field(h, "header", v);
    public static uint FileHeader_version_get(HandleRef h) => Field<uint>(h, "version");
    public static void FileHeader_version_set(HandleRef h, uint v) => Field(h, "version", v);
    public static uint FileHeader_profile_count_get(HandleRef h) => Field<uint>(h, "profile_count");
    public static void FileHeader_profile_count_set(HandleRef h, uint v) => Field(h, "profile_count", v);
    public static uint FileHeader_points_per_line_get(HandleRef h) => Field<uint>(h, "points_per_line");
    public static void FileHeader_points_per_line_set(HandleRef h, uint v) => Field(h, "points_per_line", v);
    public static uint FileHeader_intensities_per_line_get(HandleRef h) => Field<uint>(h, "intensities_per_line");
    public static void FileHeader_intensities_per_line_set(HandleRef h, uint v) => Field(h, "intensities_per_line", v);
    public static uint FileHeader_profile_size_get(HandleRef h) => Field<uint>(h, "profile_size");
    public static void FileHeader_profile_size_set(HandleRef h, uint v) => Field(h, "profile_size", v);

    // Logger
    private static readonly List<Action<long, ulong, int, string>> LoggerCallbacks = new();
    private static object _logger;

    public static void Logger_createInstance(bool logToFile) => _logger ??= new object();
    public static IntPtr Logger_getInstance() => Add(_logger);
    public static void delete_Logger(HandleRef h)
    {
        Delete(h);
        _logger = null;
    }

    public static IntPtr new_LoggerCallback() => Add(new object());
    public static void delete_LoggerCallback(HandleRef h)
    {
        lock (LoggerCallbacks)
        {
            foreach (var c in CallbackOwner.Where(p => p.Value == h.Handle).Select(p => p.Key).ToList())
            {
                LoggerCallbacks.Remove(c);
                CallbackOwner.Remove(c);
            }
        }
        Delete(h);
    }

    public static void LoggerCallback_director_connect(HandleRef h, Action<long, ulong, int, string> handle)
    {
        lock (LoggerCallbacks)
        {
            LoggerCallbacks.Add(handle);
            CallbackOwner[handle] = h.Handle;
        }
    }

    private static readonly Dictionary<Action<long, ulong, int, string>, IntPtr> CallbackOwner = new();

    /// <summary>Sends a message of the given type (0 INFO, 1 DEBUG, 2 ERR, 3 WARN) to the connected callbacks.</summary>
    internal static void Log(int type, string message)
    {
        if (_logger == null) return;
        Action<long, ulong, int, string>[] callbacks;
        lock (LoggerCallbacks) callbacks = LoggerCallbacks.ToArray();
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        foreach (var c in callbacks) c(now / 1000, (ulong)(now % 1000), type, message);
    }
}
