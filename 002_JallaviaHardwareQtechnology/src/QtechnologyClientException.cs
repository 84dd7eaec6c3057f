/*
 * Exception for failed camera calls, carrying the QtechnologyError code. The overload that takes a
 * response builds its message from the status code and the error body's inner message.
 */
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Qtechnology.Json;
using Jallavia.Hardware.Qtechnology.Models;
using System.Net.Http;
using System.Text.Json;

namespace Jallavia.Hardware.Qtechnology;

public class QtechnologyClientException : CodedException
{
    /// <summary>
    /// These are separate options without FloatConverter, which is enough for the string-only error
    /// body.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new ()
    {
        PropertyNamingPolicy = new JsonSnakeCaseNamingPolicy(),
        PropertyNameCaseInsensitive = true
    };
    public QtechnologyClientException(string message) : base(CodedMessage.QtechnologyError, message)
    {

    }

    public QtechnologyClientException(HttpResponseMessage response) : this(GetBodyError(response))
    {
    }

    private static string GetBodyError(HttpResponseMessage response)
    {
        try
        {
            var errorBody = JsonSerializer.Deserialize<ErrorBody>(response.Content.ReadAsStringAsync().ConfigureAwait(false).GetAwaiter().GetResult(), JsonOptions);
            // For example, a 400 with {"message":{"message":"bad"}} gives "StatusCode: BadRequest
            // (400) - Message: bad". A body that parses to null reports "No content".
            return $"StatusCode: {response.StatusCode} ({(int)response.StatusCode}) - Message: {errorBody?.Message.Message ?? "No content"}";
        }
        catch
        {
            // Reached when the body is not valid JSON or has no inner message object, so only the
            // status is reported.
            return $"StatusCode: {response.StatusCode} ({(int)response.StatusCode})";
        }
    }

}
