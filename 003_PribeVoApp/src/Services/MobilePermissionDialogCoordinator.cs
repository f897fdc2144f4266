/*
 * Lets at most one permission dialog be open at a time, and shows each automatic prompt key at
 * most once for the life of this object. TryBegin takes the single slot, and End frees it only for
 * the device id that holds it, compared trimmed and case-insensitively. A caller that got true
 * must call End, or no further dialog can open.
 */
namespace PribeVo.App.Services;

internal sealed class MobilePermissionDialogCoordinator
{
    private readonly object _sync = new();
    private readonly HashSet<string> _automaticPromptKeys = new(StringComparer.OrdinalIgnoreCase);
    private string? _activeDeviceId;

    public bool TryBegin(string? deviceId, string? automaticPromptKey = null)
    {
        var normalizedDeviceId = deviceId?.Trim() ?? string.Empty;
        var normalizedPromptKey = automaticPromptKey?.Trim();
        if (normalizedDeviceId.Length == 0) return false;
        // A key that is supplied but blank is refused; it is not treated as a manual prompt.
        if (automaticPromptKey is not null && string.IsNullOrWhiteSpace(normalizedPromptKey)) return false;
        lock (_sync)
        {
            if (_activeDeviceId is not null
                || normalizedPromptKey is not null
                    && _automaticPromptKeys.Contains(normalizedPromptKey))
            {
                return false;
            }
            _activeDeviceId = normalizedDeviceId;
            // Keys are recorded on success and never removed, so End does not make an automatic
            // prompt eligible again.
            if (normalizedPromptKey is not null) _automaticPromptKeys.Add(normalizedPromptKey);
            return true;
        }
    }

    public void End(string? deviceId)
    {
        var normalizedDeviceId = deviceId?.Trim() ?? string.Empty;
        lock (_sync)
        {
            if (string.Equals(_activeDeviceId, normalizedDeviceId, StringComparison.OrdinalIgnoreCase))
                _activeDeviceId = null;
        }
    }
}
