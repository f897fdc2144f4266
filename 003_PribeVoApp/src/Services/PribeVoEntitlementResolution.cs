namespace PribeVo.App.Services;

/// <summary>
/// How a catalogue request to the licence server ended: answered, refused for too many calls, or
/// not reachable (the free catalogue is then used).
/// </summary>
public enum PribeVoEntitlementResolution
{
    Resolved,
    RateLimited,
    TemporarilyUnavailable
}
