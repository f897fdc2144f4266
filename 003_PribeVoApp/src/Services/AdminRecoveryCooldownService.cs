using System.Globalization;

namespace PribeVo.App.Services;

/// <summary>
/// CanSend is false while a recovery code request must wait; SecondsRemaining is then the wait,
/// rounded up, and 0 otherwise.
/// </summary>
public sealed record AdminRecoveryCooldownStatus(bool CanSend, int SecondsRemaining);

/// <summary>
/// Spaces out admin recovery code requests on this workstation. After a request counts, the next
/// waits for the delay the server asked for, or DefaultDelay when it named none. The moment the
/// wait ends is kept in a small local file, so closing the App does not shorten it; a missing or
/// unreadable file allows a request.
/// </summary>
public sealed class AdminRecoveryCooldownService
{
    internal static readonly TimeSpan DefaultDelay = TimeSpan.FromSeconds(60);

    private readonly string _path;

    public AdminRecoveryCooldownService()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PribeVo",
            "admin-recovery-cooldown.txt"))
    {
    }

    internal AdminRecoveryCooldownService(string path)
    {
        _path = path;
    }

    public async Task<AdminRecoveryCooldownStatus> GetStatusAsync()
    {
        DateTime until;
        try
        {
            if (!File.Exists(_path)
                || !DateTime.TryParse((await File.ReadAllTextAsync(_path)).Trim(), CultureInfo.InvariantCulture,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out until))
            {
                return new AdminRecoveryCooldownStatus(true, 0);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new AdminRecoveryCooldownStatus(true, 0);
        }

        var remaining = until - DateTime.UtcNow;
        return remaining > TimeSpan.Zero
            ? new AdminRecoveryCooldownStatus(false, (int)Math.Ceiling(remaining.TotalSeconds))
            : new AdminRecoveryCooldownStatus(true, 0);
    }

    /// <summary>
    /// Starts the wait from now and returns the resulting status.
    /// </summary>
    public async Task<AdminRecoveryCooldownStatus> RecordAttemptAsync(int? retryAfterSeconds)
    {
        var delay = retryAfterSeconds is > 0 ? TimeSpan.FromSeconds(retryAfterSeconds.Value) : DefaultDelay;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            await File.WriteAllTextAsync(_path, (DateTime.UtcNow + delay).ToString("O", CultureInfo.InvariantCulture));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Unsaved, the wait is not enforced here; the server still limits requests.
        }

        return await GetStatusAsync();
    }

    public Task ResetAsync()
    {
        try
        {
            File.Delete(_path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Left for the next attempt.
        }

        return Task.CompletedTask;
    }
}
