/*
 * Writes audit rows to the database under the identity last set by SetCurrentUser, and appends the
 * entry to a local JSON Lines file when that write fails. The identity lives in static fields, so
 * every call records the most recently set user, or a null id and empty names after
 * ClearCurrentUser. Each fallback row hashes its payload together with the previous row's hash,
 * which links the rows into a chain.
 */
using PribeVo.Core.Models;
using PribeVo.Core.Services;
using PribeVo.Data;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PribeVo.App.Services;

public static class AuditLogService
{
    private static readonly object FallbackSync = new();
    private static readonly string FallbackPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo", "audit-fallback.jsonl");
    private static int? currentUserId;
    private static string currentUserName = string.Empty;
    private static string currentUserDisplayName = string.Empty;
    public static string CurrentUserName => currentUserName;

    public static void SetCurrentUser(User user)
    {
        currentUserId = user.Id;
        currentUserName = user.UserName;
        // The display name falls back to the user name when FullName is blank.
        currentUserDisplayName = string.IsNullOrWhiteSpace(user.FullName)
            ? user.UserName
            : user.FullName;
    }

    public static void ClearCurrentUser()
    {
        currentUserId = null;
        currentUserName = string.Empty;
        currentUserDisplayName = string.Empty;
    }

    // Never throws: a failed database write is recorded in the local fallback file.
    public static async Task RecordAsync(
        IAppDbContextFactory dbContextFactory,
        string actionKey,
        string moduleKey,
        string subject,
        int? entityId = null,
        string details = "")
    {
        try
        {
            await using var db = dbContextFactory.CreateDbContext();
            db.AuditLogs.Add(new AuditLog
            {
                CreatedAt = AlgeriaBusinessTime.LocalNow,
                UserId = currentUserId,
                UserName = currentUserName,
                UserDisplayName = currentUserDisplayName,
                ActionKey = actionKey,
                ModuleKey = moduleKey,
                EntityId = entityId,
                Subject = subject,
                Details = details
            });
            await db.SaveChangesAsync();
        }
        catch (Exception ex)
        {
            // Only the exception type name is kept as the failure reason, not its message.
            WriteTamperEvidentFallback(
                actionKey, moduleKey, subject, entityId, details, ex.GetType().Name);
        }
    }

    // Never throws. The JSON Lines file is readable in Notepad and every row
    // carries a SHA-256 hash chained to the previous row's hash, so a tampered
    // middle row is detectable by re-walking the chain.
    private static void WriteTamperEvidentFallback(
        string actionKey, string moduleKey, string subject, int? entityId,
        string details, string failure)
    {
        try
        {
            // The lock makes reading the last hash and appending the new row one step within this
            // process, so two concurrent failures cannot both chain to the same previous hash.
            lock (FallbackSync)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(FallbackPath)!);
                var previousHash = ReadLastHash();
                var payload = new
                {
                    at = DateTime.UtcNow, userId = currentUserId, userName = currentUserName,
                    actionKey, moduleKey, subject, entityId, details, failure, previousHash
                };
                // The hash covers the serialized payload, including previousHash, and is stored
                // beside the payload rather than inside it, so each row is written as {payload,
                // hash}.
                var payloadJson = JsonSerializer.Serialize(payload);
                var hash = Convert.ToHexString(
                    SHA256.HashData(Encoding.UTF8.GetBytes(payloadJson)));
                File.AppendAllText(
                    FallbackPath,
                    JsonSerializer.Serialize(new { payload, hash }) + Environment.NewLine);
            }
        }
        catch
        {
            // Both the database and this secondary fallback failed; there is
            // no safer place left to record it, so the operation proceeds
            // unaudited rather than failing over a logging fault.
        }
    }

    private static string ReadLastHash()
    {
        // The first row of a new file chains to an empty previous hash.
        if (!File.Exists(FallbackPath)) return string.Empty;
        var lastLine = File.ReadLines(FallbackPath).LastOrDefault(line => !string.IsNullOrWhiteSpace(line));
        if (string.IsNullOrWhiteSpace(lastLine)) return string.Empty;
        try
        {
            using var parsed = JsonDocument.Parse(lastLine);
            return parsed.RootElement.GetProperty("hash").GetString() ?? string.Empty;
        }
        catch
        {
            // An unparseable last line still lets the new row be written, chained to this marker
            // instead of a real hash.
            return "CORRUPTED";
        }
    }
}
