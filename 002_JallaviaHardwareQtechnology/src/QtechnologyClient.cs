/*
 * Synchronous wrapper around the camera's HTTP API. Each call sends a request through the injected
 * HttpClient, blocks until the result arrives, and turns a non-success status into
 * QtechnologyClientException. Requests use relative paths, so the HttpClient needs a BaseAddress.
 * One set of JSON options, built in the constructor, is shared by most calls, while GetSettings
 * and SetPixelFormat extend copies of it. Band selection is handled as raw JSON text that is read,
 * compared and posted back, with the config's sensor crop height supplying the full range.
 */
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Qtechnology.Json;
using Jallavia.Hardware.Qtechnology.Models;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jallavia.Hardware.Qtechnology;

/// <summary>
/// Client for Qtechnology camera. https://content.qtec.com/web-api/hyper-spectral-api/hyper-spectral-api-documentation.html
/// </summary>
public class QtechnologyClient
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    /// <summary>
    /// The caller supplies this client, and this class never disposes it.
    /// </summary>
    private HttpClient _httpClient;
    private readonly JsonSerializerOptions _jsonOptions;

    public QtechnologyClient(HttpClient httpClient)
    {
        _httpClient = httpClient;
        // Explicit JsonPropertyName attributes override the naming policy. Case-insensitive
        // matching lets responses with other casing still bind, and FloatConverter lets float
        // fields arrive as numeric strings.
        _jsonOptions = new JsonSerializerOptions
        {
            PropertyNamingPolicy = new JsonSnakeCaseNamingPolicy(),
            PropertyNameCaseInsensitive = true,
            Converters = { new FloatConverter() }
        };
    }

    #region Bands and Wavelengths

    /// <summary>
    /// Wavelengths are read while the full band range is selected. Afterwards the previous
    /// selection text is restored, but only when it differed from the full range. One call costs
    /// two config reads, two band reads and up to two band posts, plus the wavelength read.
    /// </summary>
    public List<float> GetAllWavelengths()
    {
        var originalBands = $"[[0,{GetConfig().Spectrograph.SensorCropHeight}]]";
        var originalBandsSelection = GetBands();
        // The comparison is on exact text, so a selection formatted differently from the
        // full-range string counts as segmented and is posted back.
        var isSegmentedBands = originalBandsSelection != originalBands;
        SetIncludeAllBands();

        var wavelengths = GetWavelengths();

        if(isSegmentedBands)
        {
            SetBands(originalBandsSelection);
        }
        return wavelengths;
    }

    /// <summary>
    /// Builds one flag per row from 0 to SensorCropHeight-1, telling whether that row is in the
    /// current band selection. For a height of 5, "[[1,3]]" gives false,true,true,true,false and
    /// "[0,2]" gives true,false,true,false,false.
    /// </summary>
    public bool[] GetSpectralRoiInUse()
    {
        var bandsJson = GetBands();

        // Check if it's the short format [[min, max]] or the long format [1, 2, ...]
        if (bandsJson.StartsWith("[["))
        {
            // Short Format (Range)
            var ranges = JsonSerializer.Deserialize<List<List<int>>>(bandsJson, _jsonOptions)!;
            // Only the first pair is read, and any further ranges are ignored. Both ends count as
            // selected.
            var bandMin = ranges[0][0];
            var bandMax = ranges[0][1];

            // Explicitly check the range between min and max (inclusive)
            return Enumerable.Range(0, GetConfig().Spectrograph.SensorCropHeight)
                .Select(i => i >= bandMin && i <= bandMax)
                .ToArray();
        }
        else
        {
            // Long Format (Sparse List)
            var selectedBands = JsonSerializer.Deserialize<List<int>>(bandsJson, _jsonOptions)!;

            // Check if the specific index exists in our list
            return Enumerable.Range(0, GetConfig().Spectrograph.SensorCropHeight)
                .Select(i => selectedBands.Contains(i))
                .ToArray();
        }
    }

    #endregion

    #region Binning

    public int GetBinningHorizontal() => GetBinning("horizontal");

    public int GetBinningVertical() => GetBinning("vertical");

    /// <summary>
    /// The endpoint answers with a bare JSON integer, which is deserialized directly.
    /// </summary>
    private int GetBinning(string direction)
    {
        var url = $"/api/controls/binning/{direction}";
        var response = _httpClient.GetAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }

        return JsonSerializer.Deserialize<int>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(), _jsonOptions);
    }

    public void SetBinningHorizontal(int value) => SetBinning("horizontal", value);

    public void SetBinningVertical(int value) => SetBinning("vertical", value);

    private void SetBinning(string direction, int value)
    {
        var url = $"/api/controls/binning/{direction}";
        // The body is the bare integer text, e.g. 2, not an object.
        var content = new StringContent(value.ToString(), Encoding.UTF8, "application/json");
        var response = _httpClient.PostAsync(url, content).ConfigureAwait(false).GetAwaiter().GetResult();

        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
    }

    #endregion

    /// <summary>
    /// Input has the form "min;max", e.g. "10;200" posts {"start":10,"end":200}. Null or empty
    /// selects the full width, from 0 to SensorCropWidth. A string without a semicolon throws
    /// IndexOutOfRangeException and a non-numeric part throws FormatException, both before any
    /// request is sent.
    /// </summary>
    public void SetHorizontalCrop(string semiColonSeperatedMinMax)
    {
        int xMin;
        int xMax;
        if(semiColonSeperatedMinMax == null || semiColonSeperatedMinMax == "")
        {
            xMin = 0;
            xMax = GetConfig().Spectrograph.SensorCropWidth;
            Logger.Debug($"Setting crop to max values: Start={xMin}, End={xMax}");
        }
        else
        {
            var valSplit = semiColonSeperatedMinMax.Split(";");
            xMin = int.Parse(valSplit[0]);
            xMax = int.Parse(valSplit[1]);
        }


        var content = new StringContent(JsonSerializer.Serialize(new HorizontalCrop{
                Start = xMin,
                End = xMax
            }, _jsonOptions),
            Encoding.UTF8,
            "application/json");
        var response = _httpClient.PostAsync("/api/oculus/horizontal_crop", content).ConfigureAwait(false).GetAwaiter().GetResult();

        if(!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
    }

    /// <summary>
    /// The full range is written as [[0,SensorCropHeight]]. The post is skipped when the current
    /// selection text already matches it exactly.
    /// </summary>
    public void SetIncludeAllBands()
    {

        // Construct the full-range JSON: [[0, max_height]]
        var allBands = $"[[0,{GetConfig().Spectrograph.SensorCropHeight}]]";

        if (GetBands() != allBands)
        {
            SetBands(allBands);
        }
    }


    /// <summary>
    /// The JSON text is posted as given, without validation. The other methods here produce and
    /// read either the range form [[min,max]] or a plain list of indices.
    /// </summary>
    public void SetBands(string json)
    {

        var content = new StringContent(json, Encoding.UTF8, "application/json");
        var response = _httpClient.PostAsync("/api/oculus/bands", content).ConfigureAwait(false).GetAwaiter().GetResult();

        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
    }

    /// <summary>
    /// Returns the raw response body unparsed. GetAllWavelengths and SetIncludeAllBands compare it
    /// as text, and GetSpectralRoiInUse parses it.
    /// </summary>
    private string GetBands()
    {
        var response = _httpClient.GetAsync("/api/oculus/bands").ConfigureAwait(false).GetAwaiter().GetResult();
        if (response.IsSuccessStatusCode)
        {
            return response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult();
        }
        else
        {
            throw new QtechnologyClientException(response);
        }
    }

    public ConfigResponse GetConfig()
    {
        var response = _httpClient.GetAsync("/api/oculus/config").ConfigureAwait(false).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
        return JsonSerializer.Deserialize<ConfigResponse>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(), _jsonOptions)!;
    }

    public OculusSettings GetSettings()
    {
        var settingsResponse = _httpClient.GetAsync("/api/oculus/settings").ConfigureAwait(false).GetAwaiter().GetResult();
        if (!settingsResponse.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(settingsResponse);
        }

        // IntArrayConverter is added to a copy of the shared options, so exposure may arrive as a
        // single number or an array while the shared options stay unchanged.
        return JsonSerializer.Deserialize<OculusSettings>(settingsResponse.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(), new JsonSerializerOptions(_jsonOptions)
        {
            Converters = { new IntArrayConverter(), new FloatConverter() }
        })!;

    }

    /// <summary>
    /// The control name goes into the path as given. Only the nested format range of the returned
    /// description is kept.
    /// </summary>
    public RangeDto GetRange(string control)
    {
        string url = $"/api/controls/info/{control}";
        var response = _httpClient.GetAsync(url).ConfigureAwait(false).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
        return JsonSerializer.Deserialize<ControlsDto>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(), _jsonOptions)!.Format.Range;
    }

    #region Framerate

    public float GetFramerate()
    {
        var response = _httpClient.GetAsync("/api/v4l2/framerate").ConfigureAwait(false).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
        return JsonSerializer.Deserialize<SimpleFloatValue>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(), _jsonOptions)!.Value;

    }
    /// <summary>
    /// Posts {"value": framerate}, with the float written as a JSON number.
    /// </summary>
    public void SetFramerate(float framerate)
    {
        var content = new StringContent(
            JsonSerializer.Serialize(new SimpleFloatValue
            {
                Value = framerate
            }, _jsonOptions),
            Encoding.UTF8,
            "application/json");
        var response = _httpClient.PostAsync("/api/v4l2/framerate", content).ConfigureAwait(false).GetAwaiter().GetResult();

        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
    }

    #endregion

    public List<float> GetWavelengths()
    {
        var response = _httpClient.GetAsync("/api/oculus/wavelengths").ConfigureAwait(false).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
        return JsonSerializer.Deserialize<List<float>>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(), _jsonOptions)!;
    }

    #region Resolution

    public Resolution GetResolution()
    {
        var response = _httpClient.GetAsync("/api/v4l2/resolution").ConfigureAwait(false).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
        return JsonSerializer.Deserialize<Resolution>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(), _jsonOptions)!;
    }

    public void SetResolution(Resolution resolution)
    {
        var content = new StringContent(
            JsonSerializer.Serialize(resolution, _jsonOptions),
            Encoding.UTF8,
            "application/json");
        var response = _httpClient.PostAsync("/api/v4l2/resolution", content).ConfigureAwait(false).GetAwaiter().GetResult();

        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
    }

    #endregion

    #region Exposure

    public void SetExposure(int exposure)
    {
        // The body is the bare integer text.
        var content = new StringContent(exposure.ToString(), Encoding.UTF8, "application/json");
        var response = _httpClient.PostAsync("/api/oculus/exposure", content).ConfigureAwait(false).GetAwaiter().GetResult();


        if (!response.IsSuccessStatusCode)
        {
            var error = JsonSerializer.Deserialize<ErrorBody>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(), _jsonOptions);
            // A device-busy reply becomes a message telling the user to stop capture first. Any
            // other failure gets the generic status message.
            if(error?.Message?.Message == "Could not set desired selection : (16) Device or resource busy")
            {
                throw new QtechnologyClientException("Must stop camera capture before setting integration time - steam will disconnect. Try settings new integration time again");
            }
            throw new QtechnologyClientException(response);
        }
    }

    #endregion

    #region Pixel Format

    public List<PixelFormatListDto> GetPixelFormat()
    {
        var response = _httpClient.GetAsync("/api/v4l2/pixel_format/list").ConfigureAwait(false).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
        var formats = JsonSerializer.Deserialize<List<PixelFormatListDto>>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(), _jsonOptions);
        if (formats == null)
        {
            throw new QtechnologyClientException("Available pixel formats is null");
        }

        formats.ForEach(p =>
        {
            // Takes the text before the first "-bit", e.g. "16-bit ..." gives "16", which maps to
            // "short"; 24 and 32 both map to "int". A description without "-bit", or any other
            // depth, throws and fails the whole call.
            var datatype = p.Description.Split("-bit").First();
            p.DataSize = datatype switch
            {
                "8" => "byte",
                "16" => "short",
                "24" => "int",
                "32" => "int",
                _ => throw new QtechnologyClientException("Argument out of range: " + datatype)
            };
        });
        return formats;
    }

    public void SetPixelFormat(PixelFormatListDto pixelFormat)
    {
        // This copy drops null values, so the body carries only {"pixelformat":...} even though
        // the DTO has other members.
        var options = new JsonSerializerOptions(_jsonOptions)
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        var content = new StringContent(
            JsonSerializer.Serialize(new PixelFormatListDto { Pixelformat = pixelFormat.Pixelformat }, options),
            Encoding.UTF8,
            "application/json");
        var response = _httpClient.PostAsync("/api/v4l2/pixel_format", content).ConfigureAwait(false).GetAwaiter().GetResult();

        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }
    }

    /// <summary>
    /// Returns the largest pixel value for the active format: GREY gives 255 and Y16 gives 65535.
    /// Any other format, or a null response, throws.
    /// </summary>
    public int GetMaxPixelFormatValue()
    {
        var response = _httpClient.GetAsync("/api/v4l2/pixel_format").ConfigureAwait(false).GetAwaiter().GetResult();
        if (!response.IsSuccessStatusCode)
        {
            throw new QtechnologyClientException(response);
        }

        var pixelFormat = JsonSerializer.Deserialize<PixelFormat>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(), _jsonOptions);

        return pixelFormat?.Pixelformat switch
        {
            "GREY" => byte.MaxValue,
            "Y16" => ushort.MaxValue,
            _ => throw new QtechnologyClientException("Unsupported pixel format")
        };
    }


    #endregion

    /// <summary>
    /// Static probe that uses its own HttpClient with the full host URL, so it needs no configured
    /// client. It returns true only for a success status whose body contains the API's description
    /// text, ignoring case. Errors are logged and return false instead of propagating.
    /// </summary>
    public static bool VerifyCamera(string host, CancellationToken token)
    {
        try
        {
            using var client = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, host);
            request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("text/html"));

            // ResponseHeadersRead returns as soon as the headers arrive. The body is then read in
            // full for the text check.
            var response = client.Send(request, HttpCompletionOption.ResponseHeadersRead, token);

            if (response.IsSuccessStatusCode)
            {
                var content = response.Content.ReadAsStringAsync(token).ConfigureAwait(false).GetAwaiter().GetResult();
                return content.Contains("API for interacting with Qtechnology A/S cameras.", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (HttpRequestException ex)
        {
            Logger.Warn($"Network error: {ex.Message}");
        }
        catch (TaskCanceledException ex) when (ex.CancellationToken == token)
        {
            // Reached only when the given token caused the cancellation. Any other cancellation
            // falls through to the general handler.
            Logger.Warn("Request was canceled.");
        }
        catch (Exception ex)
        {
            Logger.Warn($"Unexpected error: {ex.Message}");
        }

        // Also reached for non-success status codes, which are not logged.
        return false;
    }
}
