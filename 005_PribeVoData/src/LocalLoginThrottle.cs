/*
 * Keeps a per-user count of failed logins in a JSON file under local application data and blocks
 * that user for a growing number of minutes once the count passes four. Each public method holds
 * one semaphore while it reads the whole file, changes it and writes it back. The Unsafe helpers
 * must only run while that semaphore is held.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PribeVo.Data;

/// <summary>
/// Bounds password guessing on one shared Windows installation without providing
/// remote lockout, which would let every technician be disabled by one attacker.
/// The state is keyed by the exact user name, contains only hashed identifiers,
/// and automatically recovers when the local user enters the correct password.
/// </summary>
internal static class LocalLoginThrottle
{
    private const int FreeFailures = 4;
    /// <summary>
    /// A single permit serialises the read-change-write of the state file across the three public
    /// methods within this process.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo",
        "login-protection.json");

    public static async Task<bool> IsBlockedAsync(string userName)
    {
        await Gate.WaitAsync();
        try
        {
            var state = await ReadUnsafeAsync();
            // A block ends by time alone; the failure count stays, so the next failure after
            // expiry starts a longer block.
            return state.TryGetValue(Key(userName), out var attempt)
                && attempt.BlockedUntilUtc is { } until
                && until > DateTime.UtcNow;
        }
        finally
        {
            Gate.Release();
        }
    }

    public static async Task RecordFailureAsync(string userName)
    {
        await Gate.WaitAsync();
        try
        {
            var state = await ReadUnsafeAsync();
            var key = Key(userName);
            state.TryGetValue(key, out var attempt);
            // TryGetValue leaves attempt null for an unseen user, so a fresh entry starts at zero
            // failures.
            attempt ??= new AttemptState();
            attempt.Failures++;
            attempt.LastFailureUtc = DateTime.UtcNow;
            if (attempt.Failures > FreeFailures)
            {
                // The block doubles with each failure past the free four and is capped at 15
                // minutes: failures 5, 6, 7 and 8 give 1, 2, 4 and 8 minutes, and failure 9 gives
                // min(15, 1 << 4) = 15, as does every later one.
                int minutes = Math.Min(15, 1 << Math.Min(4, attempt.Failures - FreeFailures - 1));
                attempt.BlockedUntilUtc = DateTime.UtcNow.AddMinutes(minutes);
            }

            state[key] = attempt;
            await WriteUnsafeAsync(state);
        }
        finally
        {
            Gate.Release();
        }
    }

    public static async Task ResetAsync(string userName)
    {
        await Gate.WaitAsync();
        try
        {
            var state = await ReadUnsafeAsync();
            // The file is written only when an entry existed, so a success for an unthrottled user
            // leaves it untouched.
            if (state.Remove(Key(userName)))
                await WriteUnsafeAsync(state);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>
    /// The name is trimmed and upper-cased before hashing, so " ali" and "ALI" share one counter.
    /// </summary>
    private static string Key(string value)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim().ToUpperInvariant())));

    private static async Task<Dictionary<string, AttemptState>> ReadUnsafeAsync()
    {
        if (!File.Exists(StatePath))
            return new(StringComparer.Ordinal);
        // A missing, empty or malformed file reads as no state, which drops every recorded failure
        // and block.
        try
        {
            return JsonSerializer.Deserialize<Dictionary<string, AttemptState>>(
                await File.ReadAllTextAsync(StatePath)) ?? new(StringComparer.Ordinal);
        }
        catch
        {
            return new(StringComparer.Ordinal);
        }
    }

    private static async Task WriteUnsafeAsync(Dictionary<string, AttemptState> state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        // The new state goes to a temporary file that is then moved over the old one, so an
        // interrupted write leaves the previous file intact rather than truncated.
        var next = StatePath + ".tmp";
        await File.WriteAllTextAsync(next, JsonSerializer.Serialize(state));
        File.Move(next, StatePath, overwrite: true);
    }

    private sealed class AttemptState
    {
        public int Failures { get; set; }
        public DateTime LastFailureUtc { get; set; }
        public DateTime? BlockedUntilUtc { get; set; }
    }
}
