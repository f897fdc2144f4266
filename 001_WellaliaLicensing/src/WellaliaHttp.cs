using System.Net;
using System.Net.Http.Json;
using System.Text.Json;

namespace Wellalia.Licensing;

/// <summary>
/// JSON over HTTP for the licence service and the cloud backup client. A success status reads the
/// answer as T; any other status reads the server's refusal (message and reason metadata).
/// </summary>
internal static class WellaliaHttp
{
    internal const string DeviceSessionHeader = "X-Wellalia-Device-Session";
    internal static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    internal static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    internal static async Task<(T? Response, WellaliaServerRefusal? Refusal, HttpStatusCode Status)> PostAsync<T>(
        Uri uri,
        object request,
        string? session,
        CancellationToken cancellationToken)
        where T : class
    {
        using var message = new HttpRequestMessage(HttpMethod.Post, uri)
        {
            Content = JsonContent.Create(request, request.GetType(), options: JsonOptions)
        };
        if (!string.IsNullOrWhiteSpace(session))
        {
            message.Headers.TryAddWithoutValidation(DeviceSessionHeader, session);
        }

        using var response = await Client.SendAsync(message, cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode)
        {
            var answer = await response.Content.ReadFromJsonAsync<T>(JsonOptions, cancellationToken).ConfigureAwait(false);
            return answer is null
                ? (null, new WellaliaServerRefusal("The server sent an empty answer."), response.StatusCode)
                : (answer, null, response.StatusCode);
        }

        return (null, await ReadRefusalAsync(response, cancellationToken).ConfigureAwait(false), response.StatusCode);
    }

    /// <summary>
    /// A body without a message gets a plain text naming the status, and a reason code taken from
    /// the status where one fits.
    /// </summary>
    internal static async Task<WellaliaServerRefusal> ReadRefusalAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        try
        {
            var refusal = await response.Content.ReadFromJsonAsync<WellaliaServerRefusal>(JsonOptions, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrWhiteSpace(refusal?.Message))
            {
                return refusal;
            }
        }
        catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException)
        {
            // Not a JSON refusal; the status decides below.
        }

        var status = (int)response.StatusCode;
        var reason = status switch
        {
            404 => "not_found",
            429 => "rate_limited",
            >= 500 => "unavailable",
            _ => string.Empty
        };
        return new WellaliaServerRefusal(
            $"The server refused the request (HTTP {status}).",
            new Dictionary<string, string> { ["reason"] = reason });
    }

    /// <summary>
    /// True for a failure to reach the server at all (no connection, or the client timeout).
    /// </summary>
    internal static bool IsUnreachable(Exception exception, CancellationToken cancellationToken) =>
        exception is HttpRequestException || exception is TaskCanceledException && !cancellationToken.IsCancellationRequested;

    internal static string NewNonce() => Guid.NewGuid().ToString("N");
}
