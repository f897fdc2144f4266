// Stand-in for the Wellalia licence and update server, for runs and tests on this machine only.
// It listens on 127.0.0.1 and refuses every licence, activation, status, device session, trial,
// recovery and cloud backup request with a message and a reason code; its update check finds no
// release. It holds no licence and signs nothing.
//
// Settings (command line "--name value", or environment variables of the same name):
//   port        port on 127.0.0.1 (default 5180; 0 picks a free one)
//   bannedKeys  comma-separated licence keys this server treats as banned
//   downloads   folder whose files are served as-is under /downloads/{file name}
using System.Text.Json;

var builder = WebApplication.CreateSlimBuilder(args);
var port = int.TryParse(builder.Configuration["port"], out var configuredPort) ? configuredPort : 5180;
var bannedKeys = (builder.Configuration["bannedKeys"] ?? string.Empty)
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
    .ToHashSet(StringComparer.OrdinalIgnoreCase);
var downloads = builder.Configuration["downloads"];
builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
builder.Logging.SetMinimumLevel(LogLevel.Warning);
var app = builder.Build();

app.MapGet("/api/licensing/health", () => Results.Ok(new { status = "ok" }));

app.MapPost("/api/licensing/trial-accounts", () =>
    Refuse(StatusCodes.Status403Forbidden, "Trial accounts cannot be created on this server.", "trial_unavailable"));

app.MapPost("/api/releases/check", () =>
    Results.Ok(new { updateAvailable = false, release = (object?)null, message = "PribeVo is up to date: no release is published." }));

// Every other request names a licence key; it is refused for that key.
app.MapPost("/api/{**path}", async (HttpRequest request) =>
{
    string? key = null;
    try
    {
        using var body = await JsonDocument.ParseAsync(request.Body);
        if (body.RootElement.ValueKind == JsonValueKind.Object
            && body.RootElement.TryGetProperty("licenseKey", out var value)
            && value.ValueKind == JsonValueKind.String)
        {
            key = value.GetString()?.Trim();
        }
    }
    catch (JsonException)
    {
        return Refuse(StatusCodes.Status400BadRequest, "The request is not valid JSON.", "invalid_request");
    }

    if (string.IsNullOrEmpty(key))
    {
        return Refuse(StatusCodes.Status400BadRequest, "A licence key is required.", "invalid_request");
    }

    return bannedKeys.Contains(key)
        ? Refuse(StatusCodes.Status403Forbidden, "This licence has been banned.", "banned")
        : Refuse(StatusCodes.Status404NotFound, "This licence key was not found.", "not_found");
});

app.MapGet("/downloads/{name}", (string name) =>
{
    var path = string.IsNullOrWhiteSpace(downloads) || name != Path.GetFileName(name)
        ? null
        : Path.Combine(downloads, name);
    return path is not null && File.Exists(path)
        ? Results.File(Path.GetFullPath(path), "application/octet-stream")
        : Refuse(StatusCodes.Status404NotFound, "No such download.", "not_found");
});

await app.StartAsync();
Console.WriteLine("Listening on " + string.Join(' ', app.Urls));
await app.WaitForShutdownAsync();

static IResult Refuse(int status, string message, string reason) =>
    Results.Json(new { message, metadata = new Dictionary<string, string> { ["reason"] = reason } }, statusCode: status);
