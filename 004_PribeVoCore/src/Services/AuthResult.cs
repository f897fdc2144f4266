using PribeVo.Core.Models;

namespace PribeVo.Core.Services;

/// <summary>
/// Account authentication result.
/// </summary>
public sealed record AuthResult(
    bool Succeeded,
    User? User,
    string? ErrorKey = null);
