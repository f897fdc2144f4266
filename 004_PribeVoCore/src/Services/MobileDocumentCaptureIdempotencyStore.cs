/*
 * Hands out one idempotency key per route key and keeps returning it until it expires or is
 * completed, so a retried staged upload reuses the same key. All reads and writes of the
 * dictionary go through one lock.
 */
namespace PribeVo.Core.Services;

/// <summary>
/// Stores only idempotency descriptors for staged uploads, never file bytes.
/// </summary>
public sealed class MobileDocumentCaptureIdempotencyStore
{
    public static readonly TimeSpan DefaultLifetime = TimeSpan.FromMinutes(15);

    private readonly object _gate = new();
    /// <summary>
    /// Route keys match case-insensitively, so "A" and "a" share one entry.
    /// </summary>
    private readonly Dictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);

    public string GetOrCreate(string routeKey, DateTime utcNow, TimeSpan? lifetime = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(routeKey);
        // A non-UTC value is converted, so expiry comparisons share one clock base.
        var now = utcNow.Kind == DateTimeKind.Utc ? utcNow : utcNow.ToUniversalTime();
        var effectiveLifetime = lifetime ?? DefaultLifetime;
        if (effectiveLifetime <= TimeSpan.Zero)
        {
            throw new ArgumentOutOfRangeException(nameof(lifetime));
        }

        lock (_gate)
        {
            if (_entries.TryGetValue(routeKey, out var existing) && existing.ExpiresOnUtc > now)
            {
                return existing.Key;
            }

            var key = Guid.NewGuid().ToString("N");
            _entries[routeKey] = new Entry(key, now + effectiveLifetime);
            return key;
        }
    }

    /// <summary>
    /// Removes the entry only while the key still matches, so completing an older key cannot drop a
    /// newer one.
    /// </summary>
    public void Complete(string routeKey, string key)
    {
        if (string.IsNullOrWhiteSpace(routeKey) || string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        lock (_gate)
        {
            if (_entries.TryGetValue(routeKey, out var existing)
                && string.Equals(existing.Key, key, StringComparison.Ordinal))
            {
                _entries.Remove(routeKey);
            }
        }
    }

    private sealed record Entry(string Key, DateTime ExpiresOnUtc);
}
