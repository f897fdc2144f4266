/*
 * Builds the exception for a refused phone-capture request from its HTTP status and response body.
 * CreateFailure first asks ServerCode for a code from the JSON body. When that yields none, the
 * status is mapped to a code. A second switch, keyed on the final code, picks the user-facing
 * message.
 */
using System.Net;
using System.Text.Json;

namespace PribeVo.App.Services;

/// <summary>
/// Turns a refused capture request into the service's error. The server's own code ("code" or
/// "error" in a JSON body) is kept when it sends one; otherwise the status decides. The message
/// is this program's own text for the code, never the server's.
/// </summary>
internal static class MobileDocumentCaptureFailurePolicy
{
    public static MobileDocumentCaptureException CreateFailure(HttpStatusCode status, string? responseBody)
    {
        // Example: a 410 whose body is {"code":" Expired "} gives "expired" from the body. The
        // same 410 with an HTML or empty body falls to this switch and also gives "expired". A
        // status not listed, such as 500 or 503, gives "unavailable".
        var code = ServerCode(responseBody) ?? status switch
        {
            HttpStatusCode.Unauthorized => "not_connected",
            HttpStatusCode.Forbidden => "not_authorized",
            HttpStatusCode.NotFound => "not_found",
            HttpStatusCode.Gone => "expired",
            HttpStatusCode.Conflict => "conflict",
            HttpStatusCode.RequestEntityTooLarge => "invalid_length",
            HttpStatusCode.TooManyRequests => "busy",
            HttpStatusCode.BadRequest or HttpStatusCode.UnprocessableEntity => "invalid_request",
            _ => "unavailable"
        };
        // The message depends only on the code, so a server code with no entry here, such as
        // "quota", keeps its own code in the exception but carries the unavailable message.
        return new MobileDocumentCaptureException(code, code switch
        {
            "not_connected" => "The secure device session was refused. Reconnect the licence account, then retry.",
            "not_authorized" => "This phone or account is not authorized for document capture.",
            "not_found" => "The phone capture no longer exists on the server.",
            "expired" => "The phone capture has expired. Request a new scan.",
            "conflict" => "The phone capture changed on the server. Refresh and retry.",
            "invalid_length" => "The document is larger than the server accepts.",
            "busy" => "Too many requests were sent. Wait a moment, then retry.",
            "invalid_request" => "The server refused the capture request as invalid.",
            _ => "The phone capture service is unavailable right now. Retry later."
        });
    }

    /// <summary>
    /// Returns the trimmed, lower-cased code, or null so the status decides. A null, empty or
    /// malformed body gives null, and so does a JSON root that is not an object.
    /// </summary>
    private static string? ServerCode(string? body)
    {
        try
        {
            // A null body is parsed as an empty string; that fails with a JsonException, which the
            // catch below turns into null.
            using var document = JsonDocument.Parse(body ?? string.Empty);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            // "code" is tried before "error", so a body holding both uses "code". A non-string or
            // blank value is passed over for the next name.
            foreach (var name in new[] { "code", "error" })
                if (document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
                    && !string.IsNullOrWhiteSpace(value.GetString()))
                    return value.GetString()!.Trim().ToLowerInvariant();
        }
        catch (JsonException)
        {
        }
        return null;
    }
}
