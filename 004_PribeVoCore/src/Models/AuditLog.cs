/*
 * Holds one audit entry: an optional user id with name snapshots, the action and module keys, a
 * subject, an optional entity id, free-text details and a creation time.
 */
using PribeVo.Core.Services;

namespace PribeVo.Core.Models;

public sealed class AuditLog
{
    public int Id { get; set; }
    /// <summary>
    /// Null when the entry is not tied to a stored user id.
    /// </summary>
    public int? UserId { get; set; }
    public string UserName { get; set; } = string.Empty;
    public string UserDisplayName { get; set; } = string.Empty;
    public string ActionKey { get; set; } = string.Empty;
    public string ModuleKey { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public int? EntityId { get; set; }
    public string Details { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; } = AlgeriaBusinessTime.LocalNow;
}
