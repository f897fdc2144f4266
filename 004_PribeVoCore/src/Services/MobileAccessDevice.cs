/*
 * Device lifecycle states, permission presets and revocation outcomes; Active, Full and
 * NoActiveGrant are each enum's zero default.
 */
namespace PribeVo.Core.Services;

public enum MobileAccessDeviceLifecycle
{
    Active,
    Expired,
    Revoked,
}

public enum MobileDevicePermissionPreset
{
    Full,
    Communications,
    Scanner,
    Custom,
}

public enum MobileAccessRevocationDecisionKind
{
    NoActiveGrant,
    Revoke,
    Conflict,
}
