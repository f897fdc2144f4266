/*
 * Downloads a zipped component package over HTTP into a ".partial" file, checks its SHA-256 and
 * extracts it into a fresh staging folder under the given root. Once the staged tree passes
 * validation, the folder is renamed to "current". Downloads resume from the partial file's length
 * with a Range request. A static semaphore allows one installation per process at a time, and a
 * second caller fails at once instead of waiting. Progress is reported through the stages
 * "download", "verify", "install" and "ready". A small policy class decides whether Document AI
 * processing is attempted.
 */
#nullable enable
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace PribeVo.App.Services.Ocr;

internal sealed class DocumentAiComponentInstaller(
    HttpClient client,
    ComponentPackage? package = null,
    Func<string, bool>? validate = null)
{
    /// <summary>
    /// Default package when none is injected; InstallAsync reads its Url, Bytes, Sha256 and
    /// MaximumExpandedBytes.
    /// </summary>
    internal static readonly ComponentPackage Published = new(
        new Uri("https://downloads.example/release-files/PribeVo-Document-AI-1.0.0-win-x64.zip"),
        4093933575,
        "1B1E2BCA648E6943410430DD8264FF74DFDE23B9B1F0073AED1C23965D9759D2",
        7000000000);
    /// <summary>
    /// Static, so the single permit is shared by every installer instance in the process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly ComponentPackage package = package ?? Published;
    /// <summary>
    /// The default check asks DocumentAiLocalOcrEnhancer whether a folder holds an installed
    /// component; it runs on both the existing "current" folder and the staged tree.
    /// </summary>
    private readonly Func<string, bool> validate = validate ?? (path => DocumentAiLocalOcrEnhancer.GetStatus(path).IsInstalled);

    internal async Task InstallAsync(string root, IProgress<ComponentInstallProgress> progress, CancellationToken token)
    {
        // A zero timeout returns false immediately if another install holds the gate. This throw
        // sits before the try, so the finally never releases a permit this call did not take.
        if (!await Gate.WaitAsync(0, token)) throw new IOException("Another component installation is running.");
        string? stage = null;
        try
        {
            root = Path.GetFullPath(root);
            var current = Path.Combine(root, "current");
            if (Directory.Exists(current))
            {
                // A valid existing install ends the call as ready with no download; an invalid one
                // is left in place and never overwritten.
                if (validate(current)) { progress.Report(new ComponentInstallProgress("ready", 0L, 0L)); return; }
                throw new IOException("The existing component folder needs attention.");
            }
            Directory.CreateDirectory(root);
            var partial = Path.Combine(root, "document-ai-1.0.0.zip.partial");
            long resume = File.Exists(partial) ? new FileInfo(partial).Length : 0L;
            // A partial file longer than the package cannot be a prefix of it, so the download
            // restarts from zero.
            if (resume > package.Bytes) { File.Delete(partial); resume = 0L; }
            // Required space is the bytes still to download plus the expanded-size cap plus a
            // 256,000,000-byte margin; with a complete partial file, only the cap plus the margin
            // is needed.
            if (new DriveInfo(Path.GetPathRoot(root)!).AvailableFreeSpace < package.Bytes - resume + package.MaximumExpandedBytes + 256_000_000L)
                throw new IOException("Insufficient disk space.");
            progress.Report(new ComponentInstallProgress("download", resume, package.Bytes));

            // A partial file of exactly the package size skips the network and goes straight to
            // verification.
            if (resume < package.Bytes)
            {
                using var request = new HttpRequestMessage(HttpMethod.Get, package.Url);
                if (resume > 0) request.Headers.Range = new RangeHeaderValue(resume, null);
                using var note = CancellationTokenSource.CreateLinkedTokenSource(token);
                // With ResponseHeadersRead, this 60-second limit covers only the wait for response
                // headers; body reads get their own timeout below.
                note.CancelAfter(TimeSpan.FromSeconds(60));
                using var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, note.Token).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                // A 206 reply must cover exactly the bytes from the resume offset to the end. A
                // 200 means the server sent the whole file, so resume drops to zero and the
                // partial file is recreated rather than appended.
                if (response.StatusCode == HttpStatusCode.PartialContent)
                {
                    var range = response.Content.Headers.ContentRange;
                    if (range?.From != resume || range.Length != package.Bytes || range.To != package.Bytes - 1) throw new IOException("Invalid download range.");
                }
                else if (response.StatusCode == HttpStatusCode.OK) resume = 0L;
                else throw new IOException("Unexpected download response.");
                var length = response.Content.Headers.ContentLength;
                // When Content-Length is present, it must equal the remaining bytes, e.g. the full
                // package size when starting from zero.
                if (length is { } part && part != package.Bytes - resume) throw new IOException("Unexpected package length.");
                await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                await using var output = new FileStream(partial, resume > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None, 131072, true);
                var buffer = new byte[131072];
                var clock = Stopwatch.StartNew();
                while (true)
                {
                    using var readNote = CancellationTokenSource.CreateLinkedTokenSource(token);
                    // Each read gets a fresh 60-second window, so a stalled connection fails while
                    // a slow but steady download does not.
                    readNote.CancelAfter(TimeSpan.FromSeconds(60));
                    var count = await input.ReadAsync(buffer, readNote.Token).ConfigureAwait(false);
                    if (count == 0) break;
                    if (resume + count > package.Bytes) throw new IOException("Package is too large.");
                    await output.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
                    resume += count;
                    // Progress reports are throttled to at most one per 150 ms.
                    if (clock.ElapsedMilliseconds >= 150) { progress.Report(new ComponentInstallProgress("download", resume, package.Bytes)); clock.Restart(); }
                }
                // A short stream leaves the partial file in place, so a later call resumes from
                // its length.
                if (resume != package.Bytes) throw new IOException("Incomplete download.");
            }
            progress.Report(new ComponentInstallProgress("verify", 0L, 0L));
            var hashInput = File.OpenRead(partial);
            await using (hashInput)
            {
                var hash = await SHA256.HashDataAsync(hashInput, token).ConfigureAwait(false);
                // On a mismatch the stream is closed first so the partial file can be deleted, and
                // the next attempt downloads from scratch.
                if (!Convert.ToHexString(hash).Equals(package.Sha256, StringComparison.OrdinalIgnoreCase)) { await hashInput.DisposeAsync(); File.Delete(partial); throw new IOException("Package checksum mismatch."); }
            }

            // The random name keeps concurrent leftovers apart; the finally deletes this folder
            // unless it was moved into place.
            stage = Path.Combine(root, "install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(stage);
            await Task.Run(async () =>
            {
                using var zip = ZipFile.OpenRead(partial);
                if (zip.Entries.Count > 100000) throw new IOException("Too many archive entries.");
                long total = 0;
                // This first pass checks the declared sizes (with overflow checking) and every
                // path before any file is written.
                foreach (var entry in zip.Entries) { total = checked(total + entry.Length); if (total > package.MaximumExpandedBytes) throw new IOException("Expanded archive is too large."); SafeEntryPath(stage, entry); }
                long done = 0; var clock = Stopwatch.StartNew();
                progress.Report(new ComponentInstallProgress("install", 0L, total));
                foreach (var entry in zip.Entries)
                {
                    token.ThrowIfCancellationRequested();
                    var destination = SafeEntryPath(stage, entry);
                    // Entry names ending in '/' are directory entries.
                    if (entry.FullName.EndsWith('/')) Directory.CreateDirectory(destination);
                    else
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                        await using var input = entry.Open();
                        // CreateNew fails if the file already exists, for example when two entries
                        // share a name.
                        await using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131072, true);
                        var buffer = new byte[131072]; long extracted = 0;
                        while (true)
                        {
                            var count = await input.ReadAsync(buffer, token).ConfigureAwait(false);
                            if (count == 0) break;
                            // Actual bytes are compared with each entry's declared Length, so the
                            // size cap checked from declared lengths still holds.
                            extracted += count; if (extracted > entry.Length) throw new IOException("Invalid expanded entry length.");
                            await output.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
                            done += count; if (clock.ElapsedMilliseconds >= 150) { progress.Report(new ComponentInstallProgress("install", done, total)); clock.Restart(); }
                        }
                        if (extracted != entry.Length) throw new IOException("Incomplete archive entry.");
                    }
                }
                token.ThrowIfCancellationRequested();
                if (!validate(stage)) throw new IOException("Invalid installed component.");
            }, token).ConfigureAwait(false);
            token.ThrowIfCancellationRequested();
            // The move makes the complete tree appear as "current" in one step. Clearing stage
            // afterwards stops the finally from deleting it.
            Directory.Move(stage, current);
            stage = null;
            progress.Report(new ComponentInstallProgress("ready", 0L, 0L));
            // Removing the downloaded archive is best-effort, because the install has already
            // succeeded.
            try { File.Delete(partial); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
        finally
        {
            if (stage is not null) try { Directory.Delete(stage, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Gate.Release();
        }
    }

    /// <summary>
    /// Rejects backslashes, colons, rooted names, "." or ".." segments, segments ending in a space
    /// or dot, and entries whose Unix mode (upper 16 bits of ExternalAttributes) marks a symbolic
    /// link (0xA000). It then requires the resolved path to lie under the stage folder. The
    /// appended separator stops a sibling such as "install-abcX" from matching "install-abc".
    /// </summary>
    internal static string SafeEntryPath(string stage, ZipArchiveEntry entry)
    {
        var name = entry.FullName;
        if (name.Contains('\\') || name.Contains(':') || Path.IsPathRooted(name) || name.Split('/').Any(part => part == ".." || part == "." || part.EndsWith(' ') || part.EndsWith('.')) || ((entry.ExternalAttributes >> 16) & 0xF000) == 0xA000) throw new IOException("Unsafe archive path.");
        var destination = Path.GetFullPath(Path.Combine(stage, name));
        if (!destination.StartsWith(Path.GetFullPath(stage) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("Archive entry escapes installation directory.");
        return destination;
    }
}

internal static class DocumentAiInvocationPolicy
{
    /// <summary>
    /// True only when Document AI mode is selected and the component is installed.
    /// </summary>
    public static bool ShouldAttempt(OcrProcessingMode mode, bool isInstalled) => mode is OcrProcessingMode.DocumentAi && isInstalled;
}
