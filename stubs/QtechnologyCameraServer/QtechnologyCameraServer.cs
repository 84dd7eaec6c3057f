// Stand-in for a Qtechnology hyperspectral line camera, not the vendor's software. It answers the
// HTTP/JSON endpoints that Jallavia.Hardware.Qtechnology.QtechnologyClient calls (port 5000) from
// its own state (band selection, horizontal crop, binning, exposure, frame rate, pixel format) and
// streams frames made from that state on port 12345 in the layout CameraFrameReader reads. It
// listens on 127.0.0.1 only.
using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Jallavia.Stubs.Qtechnology;

/// <summary>
/// Serves the camera's HTTP control endpoints and frame stream from one shared state guarded by one
/// lock. Each HTTP request runs on the thread pool and reads or changes that state. Each stream
/// connection copies the crop, binning, band rows and pixel format once when it connects, so later
/// changes only reach new connections, while exposure and frame rate are read again for every
/// frame. Neither port answers until Start is called.
/// </summary>
public sealed class QtechnologyCameraServer : IDisposable
{
    public const int HttpPort = 5000;
    public const int StreamPort = 12345;
    public const string Marker = "API for interacting with Qtechnology A/S cameras.";

    private readonly object _lock = new();
    private readonly HttpListener _http = new();
    private readonly TcpListener _stream = new(IPAddress.Loopback, StreamPort);
    private readonly CancellationTokenSource _cts = new();

    // Sensor: SensorHeight rows (bands) by SensorWidth pixels.
    public int SensorHeight { get; }
    public int SensorWidth { get; }
    public float FirstWavelength { get; } = 400f;
    public float WavelengthStep { get; } = 10f;

    private string _bands;
    private int[] _rows;
    private int _cropStart, _cropEnd;
    private int _binningHorizontal = 1, _binningVertical = 1;
    private int _exposure = 1000;
    private float _framerate = 100f;
    private string _pixelFormat = "Y16";

    public QtechnologyCameraServer(int sensorHeight = 24, int sensorWidth = 64)
    {
        SensorHeight = sensorHeight;
        SensorWidth = sensorWidth;
        _bands = $"[[0,{sensorHeight}]]";
        _rows = Enumerable.Range(0, sensorHeight).ToArray();
        _cropEnd = sensorWidth;
        _http.Prefixes.Add($"http://127.0.0.1:{HttpPort}/");
    }

    public int Exposure { get { lock (_lock) return _exposure; } }

    /// <summary>Value of pixel x (after crop and binning) in output row r of frame frameNumber.</summary>
    public static int PixelValue(int exposure, long frameNumber, int sensorPixel, int sensorRow) =>
        exposure / 10 + (int)frameNumber + sensorPixel + 100 * sensorRow;

    public float Wavelength(int sensorRow) => FirstWavelength + WavelengthStep * sensorRow;

    public void Start()
    {
        _http.Start();
        _stream.Start();
        new Thread(HttpLoop) { IsBackground = true, Name = "Qtec HTTP" }.Start();
        new Thread(StreamAcceptLoop) { IsBackground = true, Name = "Qtec stream" }.Start();
    }

    public void Dispose()
    {
        _cts.Cancel();
        try { _http.Close(); } catch { }
        try { _stream.Stop(); } catch { }
    }

    // ---------------------------------------------------------------- HTTP

    private void HttpLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            HttpListenerContext context;
            try { context = _http.GetContext(); }
            catch { return; }
            ThreadPool.QueueUserWorkItem(_ => Handle(context));
        }
    }

    private sealed class ApiError(int status, string error, string message) : Exception(message)
    {
        public int Status { get; } = status;
        public string Error { get; } = error;
    }

    private void Handle(HttpListenerContext context)
    {
        var request = context.Request;
        var response = context.Response;
        string body;
        using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
            body = reader.ReadToEnd();

        int status = 200;
        string contentType = "application/json";
        string answer;
        try
        {
            lock (_lock)
                answer = Route(request.HttpMethod, request.Url!.AbsolutePath.TrimEnd('/'), body, ref contentType);
        }
        catch (ApiError e)
        {
            status = e.Status;
            answer = ErrorJson(e.Error, e.Message);
        }
        catch (Exception e) when (e is FormatException or JsonException or InvalidOperationException)
        {
            status = 422;
            answer = ErrorJson("Unprocessable Entity", e.Message);
        }

        var bytes = Encoding.UTF8.GetBytes(answer);
        response.StatusCode = status;
        response.ContentType = contentType;
        response.ContentLength64 = bytes.Length;
        try
        {
            response.OutputStream.Write(bytes);
            response.Close();
        }
        catch { }
    }

    private static string ErrorJson(string error, string message) =>
        new JsonObject { ["message"] = new JsonObject { ["error"] = error, ["message"] = message } }.ToJsonString();

    private string Route(string method, string path, string body, ref string contentType)
    {
        switch (method, path)
        {
            case ("GET", ""):
                contentType = "text/html";
                return $"<html><body><h1>{Marker}</h1></body></html>";

            case ("GET", "/api/controls/binning/horizontal"): return _binningHorizontal.ToString();
            case ("GET", "/api/controls/binning/vertical"): return _binningVertical.ToString();
            case ("POST", "/api/controls/binning/horizontal"): _binningHorizontal = CheckBinning(body); return "null";
            case ("POST", "/api/controls/binning/vertical"): _binningVertical = CheckBinning(body); return "null";
            case ("GET", "/api/controls/info/binning/horizontal"):
            case ("GET", "/api/controls/info/binning/vertical"):
                var direction = path[(path.LastIndexOf('/') + 1)..];
                return new JsonObject
                {
                    ["name"] = "binning_" + direction,
                    ["path"] = "/api/controls/binning/" + direction,
                    ["description"] = "Binning " + direction,
                    ["format"] = new JsonObject
                    {
                        ["type"] = "int",
                        ["range"] = new JsonObject { ["min"] = 1, ["max"] = 4, ["step"] = 1 }
                    }
                }.ToJsonString();

            case ("GET", "/api/oculus/bands"): return _bands;
            case ("POST", "/api/oculus/bands"): SetBands(body); return "null";
            case ("POST", "/api/oculus/horizontal_crop"):
                var crop = JsonNode.Parse(body)!;
                int start = crop["start"]!.GetValue<int>(), end = crop["end"]!.GetValue<int>();
                if (start < 0 || end > SensorWidth || start >= end)
                    throw new ApiError(422, "Invalid crop", $"Crop must satisfy 0 <= start < end <= {SensorWidth}");
                (_cropStart, _cropEnd) = (start, end);
                return "null";
            case ("GET", "/api/oculus/config"):
                return new JsonObject
                {
                    ["spectrograph"] = new JsonObject
                    {
                        ["spectral_range_nm"] = new JsonArray((int)Wavelength(0), (int)Wavelength(SensorHeight - 1)),
                        ["sensor_crop_height"] = SensorHeight,
                        ["sensor_crop_width"] = SensorWidth
                    },
                    ["calibration"] = new JsonObject { ["crop_top"] = 0, ["crop_left"] = 0 }
                }.ToJsonString();
            case ("GET", "/api/oculus/settings"):
                return new JsonObject
                {
                    ["bands"] = JsonNode.Parse(_bands),
                    ["horizontal_crop"] = new JsonObject { ["start"] = _cropStart, ["end"] = _cropEnd },
                    ["exposure"] = _exposure
                }.ToJsonString();
            case ("POST", "/api/oculus/exposure"):
                var exposure = int.Parse(body.Trim(), CultureInfo.InvariantCulture);
                if (exposure < 10 || exposure > 1_000_000 / _framerate)
                    throw new ApiError(422, "Invalid exposure",
                        $"Exposure {exposure} outside 10..{(int)(1_000_000 / _framerate)} at {_framerate} fps");
                _exposure = exposure;
                return "null";
            case ("GET", "/api/oculus/wavelengths"):
                return new JsonArray(_rows.Select(r => (JsonNode)Wavelength(r)).ToArray()).ToJsonString();

            case ("GET", "/api/v4l2/framerate"): return new JsonObject { ["value"] = _framerate }.ToJsonString();
            case ("POST", "/api/v4l2/framerate"):
                var framerate = JsonNode.Parse(body)!["value"]!.GetValue<float>();
                if (framerate < 1 || framerate > 1000)
                    throw new ApiError(422, "Invalid framerate", $"Frame rate {framerate} outside 1..1000");
                _framerate = framerate;
                return "null";
            case ("GET", "/api/v4l2/resolution"):
                var (width, height) = Resolution();
                return new JsonObject { ["width"] = width, ["height"] = height }.ToJsonString();
            case ("GET", "/api/v4l2/pixel_format/list"):
                return new JsonArray(
                    new JsonObject { ["pixelformat"] = "GREY", ["description"] = "8-bit Greyscale", ["index"] = 0 },
                    new JsonObject { ["pixelformat"] = "Y16", ["description"] = "16-bit Greyscale", ["index"] = 1 }).ToJsonString();
            case ("POST", "/api/v4l2/pixel_format"):
                var format = JsonNode.Parse(body)!["pixelformat"]!.GetValue<string>();
                if (format is not ("GREY" or "Y16"))
                    throw new ApiError(422, "Invalid pixel format", $"Unknown pixel format {format}");
                _pixelFormat = format;
                return "null";
            case ("GET", "/api/v4l2/pixel_format"):
                var (w, h) = Resolution();
                var bpe = BytesPerElement;
                return new JsonObject
                {
                    ["width"] = w, ["height"] = h, ["pixelformat"] = _pixelFormat,
                    ["size"] = w * h * bpe, ["bytesperline"] = w * bpe, ["priv"] = false,
                    ["flags"] = new JsonObject { ["premul_alpha"] = false, ["set_csc"] = false },
                    ["field"] = "none", ["colorspace"] = "raw"
                }.ToJsonString();
        }
        throw new ApiError(404, "Not Found", $"No endpoint {method} {path}");
    }

    private static int CheckBinning(string body)
    {
        var value = int.Parse(body.Trim(), CultureInfo.InvariantCulture);
        if (value < 1 || value > 4)
            throw new ApiError(422, "Invalid binning", $"Binning {value} outside 1..4");
        return value;
    }

    /// <summary>Accepts [[min,max]] (max inclusive, clipped to the sensor) or a list of row indices.</summary>
    private void SetBands(string body)
    {
        var node = JsonNode.Parse(body)!.AsArray();
        int[] rows;
        string canonical;
        if (node.Count > 0 && node[0] is JsonArray)
        {
            int min = node[0]![0]!.GetValue<int>(), max = node[0]![1]!.GetValue<int>();
            if (min < 0 || max > SensorHeight || min > max)
                throw new ApiError(422, "Invalid bands", $"Band range must lie in [0,{SensorHeight}]");
            rows = Enumerable.Range(min, Math.Min(max, SensorHeight - 1) - min + 1).ToArray();
            canonical = $"[[{min},{max}]]";
        }
        else
        {
            rows = node.Select(n => n!.GetValue<int>()).Distinct().Order().ToArray();
            if (rows.Length == 0 || rows[0] < 0 || rows[^1] >= SensorHeight)
                throw new ApiError(422, "Invalid bands", $"Band indices must lie in [0,{SensorHeight - 1}]");
            canonical = "[" + string.Join(",", rows) + "]";
        }
        _rows = rows;
        _bands = canonical;
    }

    private (int Width, int Height) Resolution() =>
        ((_cropEnd - _cropStart) / _binningHorizontal, _rows.Length / _binningVertical);

    private int BytesPerElement => _pixelFormat == "GREY" ? 1 : 2;

    // ---------------------------------------------------------------- frame stream

    private void StreamAcceptLoop()
    {
        while (!_cts.IsCancellationRequested)
        {
            TcpClient client;
            try { client = _stream.AcceptTcpClient(); }
            catch { return; }
            new Thread(() => Stream(client)) { IsBackground = true, Name = "Qtec stream client" }.Start();
        }
    }

    /// <summary>
    /// Header "STREAM", u16be height, u16be width, u16be depth, u8 bytes per element, "END"; then
    /// per frame 0x46, two zero bytes, u32be frame number (from 1 per connection), 0x45 and the
    /// data: Height rows (bands) of Width pixels, little-endian when 16-bit.
    /// </summary>
    private void Stream(TcpClient client)
    {
        int width, height, bpe, cropStart, binH, binV;
        int[] rows;
        lock (_lock)
        {
            (width, height) = Resolution();
            bpe = BytesPerElement;
            (cropStart, binH, binV, rows) = (_cropStart, _binningHorizontal, _binningVertical, _rows);
        }

        var max = bpe == 1 ? byte.MaxValue : ushort.MaxValue;
        var header = new byte[6 + 2 + 2 + 2 + 1 + 3];
        Encoding.ASCII.GetBytes("STREAM").CopyTo(header, 0);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(6), (ushort)height);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(8), (ushort)width);
        BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(10), 1);
        header[12] = (byte)bpe;
        Encoding.ASCII.GetBytes("END").CopyTo(header, 13);

        var frame = new byte[8 + width * height * bpe];
        frame[0] = 0x46;
        frame[7] = 0x45;
        var clock = System.Diagnostics.Stopwatch.StartNew();
        double due = 0;
        try
        {
            using (client)
            using (var network = client.GetStream())
            {
                network.Write(header);
                for (uint number = 1; !_cts.IsCancellationRequested; number++)
                {
                    int exposure;
                    float framerate;
                    lock (_lock) (exposure, framerate) = (_exposure, _framerate);

                    BinaryPrimitives.WriteUInt32BigEndian(frame.AsSpan(3), number);
                    for (int r = 0; r < height; r++)
                    for (int x = 0; x < width; x++)
                    {
                        // Pixel values are computed from exposure, frame number, sensor column and
                        // band row, unlike a real camera, which measures light, and are capped at
                        // 255 or 65535 by pixel format. For example, exposure 1000, frame 1,
                        // column 3 and row 2 give 100 + 1 + 3 + 200 = 304, which the GREY format
                        // caps at 255.
                        var value = Math.Min(max, PixelValue(exposure, number, cropStart + x * binH, rows[r * binV]));
                        var at = 8 + (r * width + x) * bpe;
                        if (bpe == 1) frame[at] = (byte)value;
                        else BinaryPrimitives.WriteUInt16LittleEndian(frame.AsSpan(at), (ushort)value);
                    }

                    due += 1000.0 / framerate;
                    var wait = due - clock.Elapsed.TotalMilliseconds;
                    if (wait > 0) Thread.Sleep(TimeSpan.FromMilliseconds(wait));
                    network.Write(frame);
                }
            }
        }
        catch (IOException) { }
        catch (SocketException) { }
        catch (ObjectDisposedException) { }
    }
}
