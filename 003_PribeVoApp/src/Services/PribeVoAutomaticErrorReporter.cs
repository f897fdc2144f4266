/*
 * Records unhandled exceptions as scrubbed error reports in a small encrypted file queue under the
 * user's local app data, then posts them to the licensing server's error endpoint. Capture builds
 * a report, merges it into the queue through Enqueue and, for non-fatal errors, starts a
 * background FlushAsync. FlushAsync sends queued entries oldest first, each authorised by the
 * installed activation key and a device session header, and removes each one only after the server
 * accepts it. All queue reads and writes go through QueueLock, and FlushGate lets only one flush
 * run at a time.
 */
using System.Globalization;
using System.IO;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using PribeVo.App.ViewModels;
using Wellalia.Licensing;

namespace PribeVo.App.Services;

public sealed partial class PribeVoAutomaticErrorReporter
{
    /// <summary>
    /// Shared by every instance and every flush, so each send waits at most ten seconds.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// Extra entropy for DPAPI, so the queue file decrypts only with this value and only for the
    /// same Windows user.
    /// </summary>
    private static readonly byte[] QueueEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("PribeVo.AutomaticErrors.Queue.v1"));
    private static readonly object QueueLock = new();
    /// <summary>
    /// Acts as a non-blocking guard rather than a wait queue: FlushAsync tries it with a zero
    /// timeout.
    /// </summary>
    private static readonly SemaphoreSlim FlushGate = new(1, 1);
    private static readonly string QueuePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "automatic-errors.queue");
    private const int QueueLimit = 25;
    private const string DeviceSessionHeader = "X-Wellalia-Device-Session";
    private readonly WellaliaLocalLicenseService _licenseService;

    public PribeVoAutomaticErrorReporter(WellaliaLocalLicenseService licenseService) => _licenseService = licenseService;

    /// <summary>
    /// Returns the incident id even when building or storing the report fails, so the caller always
    /// has an id to show.
    /// </summary>
    public string Capture(Exception exception, string source, bool isFatal)
    {
        // The prefix, timestamp and dash take 19 characters, so cutting to 28 keeps the first 9
        // hex digits of the new Guid.
        string incidentId = $"PP-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}"[..28].ToUpperInvariant();
        try
        {
            DateTime now = DateTime.UtcNow;
            string message = Sanitize(exception.GetBaseException().Message, 800);
            string stack = Sanitize(exception.ToString(), 12000);
            string fingerprint = Fingerprint(exception, stack);
            Enqueue(new QueuedError
            {
                ClientReportId = Guid.NewGuid(),
                IncidentId = incidentId,
                Fingerprint = fingerprint,
                ExceptionType = exception.GetBaseException().GetType().FullName ?? exception.GetType().Name,
                Message = message,
                StackTrace = stack,
                Source = Clean(source, 80),
                Severity = isFatal ? "Critical" : "Error",
                AppVersion = Clean(_licenseService.AppVersion, 40),
                OsVersion = Sanitize(RuntimeInformation.OSDescription, 320),
                OsArchitecture = RuntimeInformation.OSArchitecture.ToString(),
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture.ToString(),
                CurrentScreen = CurrentScreen(),
                Language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName,
                OccurrenceCount = 1,
                FirstSeenOnUtc = now,
                LastSeenOnUtc = now
            });
            // Fire-and-forget flush; fatal errors are only queued and wait for a later flush.
            if (!isFatal) _ = FlushAsync();
        }
        catch
        {
            // Error reporting must never recursively create more errors.
        }
        return incidentId;
    }

    public async Task FlushAsync(CancellationToken cancellationToken = default)
    {
        // If another flush holds the gate, this call returns at once instead of waiting.
        if (!await FlushGate.WaitAsync(0, cancellationToken)) return;
        try
        {
            string? key = await _licenseService.ReadInstalledActivationKeyAsync(cancellationToken);
            string? session = await _licenseService.GetDeviceSessionTokenAsync(false, cancellationToken);
            // Without both credentials nothing is sent and the queue stays as it is; the finally
            // block still releases the gate.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(session)) return;

            // Takes a snapshot of the queue, so entries captured during the flush wait for the
            // next one.
            foreach (QueuedError item in ReadQueue().OrderBy(entry => entry.FirstSeenOnUtc).ToArray())
            {
                cancellationToken.ThrowIfCancellationRequested();
                var request = new ReportRequest(
                    "PRIBEVO", key, _licenseService.MachineCode, item.ClientReportId, item.Fingerprint, item.ExceptionType,
                    item.Message, item.StackTrace, item.Source, item.Severity, item.AppVersion, item.OsVersion,
                    item.OsArchitecture, item.ProcessArchitecture, item.CurrentScreen, item.Language, item.OccurrenceCount,
                    item.FirstSeenOnUtc, item.LastSeenOnUtc, DateTime.UtcNow, Guid.NewGuid().ToString("N"));
                // A new message is built for each entry, because an HttpRequestMessage can be sent
                // only once.
                using var httpRequest = new HttpRequestMessage(
                    HttpMethod.Post,
                    new Uri(PribeVoLicenseServiceFactory.ProductionActivationEndpoint, "/api/application-errors/report"));
                httpRequest.Headers.TryAddWithoutValidation(DeviceSessionHeader, session);
                httpRequest.Content = JsonContent.Create(request, options: JsonOptions);
                using HttpResponseMessage response = await Http.SendAsync(httpRequest, cancellationToken);
                // Stops at the first rejected entry, leaving it and every later entry queued for
                // the next flush.
                if (!response.IsSuccessStatusCode) return;
                // Rereads the file under the lock and removes only this id, so errors enqueued
                // while the request was in flight survive.
                Remove(item.ClientReportId);
            }
        }
        catch (Exception) when (!cancellationToken.IsCancellationRequested)
        {
            // Keep the queue for the next send attempt.
        }
        finally { FlushGate.Release(); }
    }

    /// <summary>
    /// Caller must not hold QueueLock; this method takes it around the whole read-modify-write.
    /// </summary>
    private static void Enqueue(QueuedError entry)
    {
        lock (QueueLock)
        {
            List<QueuedError> queue = ReadQueueUnsafe();
            // Entries not seen for 14 days are dropped before merging.
            queue.RemoveAll(item => item.LastSeenOnUtc < DateTime.UtcNow.AddDays(-14));
            // A repeat of the same fingerprint and source within 15 minutes updates the newest
            // match instead of adding a row, keeping its ClientReportId and FirstSeenOnUtc.
            QueuedError? existing = queue.LastOrDefault(item => item.Fingerprint == entry.Fingerprint
                && item.Source == entry.Source
                && item.LastSeenOnUtc >= DateTime.UtcNow.AddMinutes(-15));
            if (existing is not null)
            {
                // Caps the count at 1000, so a tight error loop cannot grow it without bound.
                existing.OccurrenceCount = Math.Min(1000, existing.OccurrenceCount + 1);
                existing.LastSeenOnUtc = entry.LastSeenOnUtc;
                existing.Message = entry.Message;
                existing.StackTrace = entry.StackTrace;
                existing.CurrentScreen = entry.CurrentScreen;
            }
            else
            {
                queue.Add(entry);
            }
            // Keeps only the 25 most recently seen entries, so the oldest ones fall off when the
            // queue is full.
            WriteQueueUnsafe(queue.OrderByDescending(item => item.LastSeenOnUtc).Take(QueueLimit).ToList());
        }
    }

    private static List<QueuedError> ReadQueue() { lock (QueueLock) return ReadQueueUnsafe(); }
    private static void Remove(Guid clientReportId)
    {
        lock (QueueLock)
        {
            List<QueuedError> queue = ReadQueueUnsafe();
            queue.RemoveAll(item => item.ClientReportId == clientReportId);
            WriteQueueUnsafe(queue);
        }
    }

    /// <summary>
    /// Must be called under QueueLock; a missing, unreadable, undecryptable or malformed file all
    /// yield an empty list, which the next write then replaces.
    /// </summary>
    private static List<QueuedError> ReadQueueUnsafe()
    {
        try
        {
            if (!File.Exists(QueuePath)) return [];
            byte[] protectedBytes = File.ReadAllBytes(QueuePath);
            byte[] clear = ProtectedData.Unprotect(protectedBytes, QueueEntropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<List<QueuedError>>(clear, JsonOptions) ?? new List<QueuedError>();
        }
        catch { return new List<QueuedError>(); }
    }

    /// <summary>
    /// Must be called under QueueLock; an empty list deletes the file instead of writing an empty
    /// array.
    /// </summary>
    private static void WriteQueueUnsafe(List<QueuedError> queue)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(QueuePath)!);
        if (queue.Count == 0) { if (File.Exists(QueuePath)) File.Delete(QueuePath); return; }
        byte[] clear = JsonSerializer.SerializeToUtf8Bytes(queue, JsonOptions);
        byte[] encrypted = ProtectedData.Protect(clear, QueueEntropy, DataProtectionScope.CurrentUser);
        // Writes to a side file and moves it over the queue, so an interrupted write leaves the
        // old queue file in place.
        string temporaryPath = QueuePath + ".tmp";
        File.WriteAllBytes(temporaryPath, encrypted);
        File.Move(temporaryPath, QueuePath, overwrite: true);
    }

    /// <summary>
    /// Hashes the base exception type plus the first 12 stack lines that mention PribeVo, so the
    /// same fault groups together across occurrences.
    /// </summary>
    private static string Fingerprint(Exception exception, string sanitizedStack)
    {
        string firstFrames = string.Join('\n', sanitizedStack.Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Where(line => line.Contains("PribeVo", StringComparison.OrdinalIgnoreCase))
            .Take(12)
            .Select(line => LineNumberRegex().Replace(line.Trim(), ":line")));
        string raw = exception.GetBaseException().GetType().FullName + "|" + firstFrames;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    /// <summary>
    /// Prefers the shell's current module key and falls back to the main window's type name; any
    /// exception, such as touching the window off the UI thread, gives an empty string.
    /// </summary>
    private static string CurrentScreen()
    {
        try { return Clean((System.Windows.Application.Current?.MainWindow?.DataContext as MainViewModel)?.Shell?.CurrentModuleKey ?? System.Windows.Application.Current?.MainWindow?.GetType().Name, 160); }
        catch { return string.Empty; }
    }

    private static string Sanitize(string? value, int maxLength)
    {
        // Trims to twice the limit first, so the replacements see enough text while still working
        // on a bounded string, then cuts to the real limit at the end.
        string output = Clean(value, maxLength * 2);
        string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The profile path is replaced first, so the user name inside file paths never reaches the
        // report.
        if (!string.IsNullOrWhiteSpace(profile)) output = output.Replace(profile, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
        output = EmailRegex().Replace(output, "[email]");
        output = LicenseRegex().Replace(output, "[license]");
        // Keeps the key name through $1 and hides only the value, e.g. "token=abc123" becomes
        // "token=[redacted]".
        output = SecretRegex().Replace(output, "$1=[redacted]");
        output = PhoneRegex().Replace(output, "[phone]");
        return Clean(output, maxLength);
    }

    private static string Clean(string? value, int maxLength)
    {
        // A null value becomes empty, and NUL characters become spaces before trimming and
        // truncation.
        string clean = (value ?? string.Empty).Replace('\0', ' ').Trim();
        return clean.Length <= maxLength ? clean : clean[..maxLength];
    }

    [GeneratedRegex(@"\b[A-Z0-9._%+-]+@[A-Z0-9.-]+\.[A-Z]{2,}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex EmailRegex();

    [GeneratedRegex(@"\b[A-Z]{2,8}-[A-Z0-9-]{8,}\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LicenseRegex();

    [GeneratedRegex(@"(?i)\b(password|pwd|token|secret|authorization|connectionstring)\s*[:=]\s*[^\s;,]+")]
    private static partial Regex SecretRegex();

    /// <summary>
    /// The lookarounds stop a match from starting or ending inside a longer run of digits.
    /// </summary>
    [GeneratedRegex(@"(?<!\d)(?:\+?213|0)[5-7](?:[ .-]?\d){8}(?!\d)")]
    private static partial Regex PhoneRegex();

    [GeneratedRegex(@":line\s+\d+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex LineNumberRegex();

    /// <summary>
    /// Stored form of one report, serialised with web JSON defaults into the encrypted queue file.
    /// </summary>
    private sealed class QueuedError
    {
        public Guid ClientReportId { get; set; }
        public string IncidentId { get; set; } = string.Empty;
        public string Fingerprint { get; set; } = string.Empty;
        public string ExceptionType { get; set; } = string.Empty;
        public string Message { get; set; } = string.Empty;
        public string StackTrace { get; set; } = string.Empty;
        public string Source { get; set; } = string.Empty;
        public string Severity { get; set; } = string.Empty;
        public string AppVersion { get; set; } = string.Empty;
        public string OsVersion { get; set; } = string.Empty;
        public string OsArchitecture { get; set; } = string.Empty;
        public string ProcessArchitecture { get; set; } = string.Empty;
        public string CurrentScreen { get; set; } = string.Empty;
        public string Language { get; set; } = string.Empty;
        public int OccurrenceCount { get; set; }
        public DateTime FirstSeenOnUtc { get; set; }
        public DateTime LastSeenOnUtc { get; set; }
    }

    /// <summary>
    /// Wire body for one send: ClientReportId stays the same across retries, while RequestedOnUtc
    /// and Nonce are fresh on each attempt.
    /// </summary>
    private sealed record ReportRequest(
        string ProductCode, string LicenseKey, string MachineCode, Guid ClientReportId, string Fingerprint,
        string ExceptionType, string Message, string StackTrace, string Source, string Severity, string AppVersion,
        string OsVersion, string OsArchitecture, string ProcessArchitecture, string CurrentScreen, string Language,
        int OccurrenceCount, DateTime FirstSeenOnUtc, DateTime LastSeenOnUtc, DateTime RequestedOnUtc, string Nonce);
}
