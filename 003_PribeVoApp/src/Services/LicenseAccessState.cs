/*
 * Holds the current license status (read-only flag, reason, expiry and edition) behind one lock
 * and raises Changed after updates that alter it. Apply replaces all four values,
 * RefreshExpiration switches to read-only once the expiry has passed, and Clear resets to writable
 * with no expiry.
 */
using PribeVo.Core.Licensing;

namespace PribeVo.App.Services;

public sealed class LicenseAccessState : ILicenseAccessStateUpdater, ILicenseAccessState
{
    private readonly object _sync = new();
    private bool _isReadOnly;
    private string _reason = string.Empty;
    private DateTime? _expiresOnUtc;
    private string _edition = string.Empty;

    public event EventHandler? Changed;

    public bool IsReadOnly
    {
        get
        {
            lock (_sync)
            {
                // Because this is computed, it reads true as soon as the expiry passes, even
                // though Changed fires only when RefreshExpiration or Apply records the switch.
                return _isReadOnly || IsExpired(_expiresOnUtc);
            }
        }
    }

    public string Reason
    {
        get
        {
            lock (_sync)
            {
                return _reason;
            }
        }
    }

    public DateTime? ExpiresOnUtc
    {
        get
        {
            lock (_sync)
            {
                return _expiresOnUtc;
            }
        }
    }

    public string Edition
    {
        get
        {
            lock (_sync)
            {
                return _edition;
            }
        }
    }

    public void Apply(bool isReadOnly, string reason, DateTime? expiresOnUtc, string edition)
    {
        bool changed;
        lock (_sync)
        {
            // The comparison happens before the values are overwritten, so Changed fires only for
            // a real difference. The event is raised after the lock is released, so handlers that
            // read these properties do not run while _sync is held.
            changed = _isReadOnly != isReadOnly ||
                      !string.Equals(_reason, reason, StringComparison.Ordinal) ||
                      _expiresOnUtc != expiresOnUtc ||
                      !string.Equals(_edition, edition, StringComparison.Ordinal);
            _isReadOnly = isReadOnly;
            _reason = reason;
            _expiresOnUtc = expiresOnUtc;
            _edition = edition;
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void RefreshExpiration()
    {
        var changed = false;
        lock (_sync)
        {
            // Only the first call after expiry switches the flag; later calls find _isReadOnly
            // already true and raise nothing. An existing reason is kept, and the default text is
            // used only when the reason is blank.
            if (!_isReadOnly && IsExpired(_expiresOnUtc))
            {
                _isReadOnly = true;
                if (string.IsNullOrWhiteSpace(_reason))
                {
                    _reason = "The license has expired. PribeVo is currently read-only.";
                }
                changed = true;
            }
        }

        if (changed)
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }
    }

    public void Clear()
    {
        Apply(false, string.Empty, null, string.Empty);
    }

    /// <summary>
    /// A null expiry never expires. Local or Unspecified kinds are converted as local time, and an
    /// expiry equal to the current time counts as expired.
    /// </summary>
    private static bool IsExpired(DateTime? expiresOnUtc) =>
        expiresOnUtc is { } value && (value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime()) <= DateTime.UtcNow;
}
