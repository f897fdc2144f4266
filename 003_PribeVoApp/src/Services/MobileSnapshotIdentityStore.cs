/*
 * Keeps a per-user identity for mobile snapshots: a random snapshot id, a 32-byte HMAC secret and
 * a revision counter, stored as Windows DPAPI-protected JSON under local application data. The
 * constructor loads the saved state or creates and saves a new one. EncodeId hashes an entity type
 * and local id with the secret into an opaque, repeatable id, and NextRevision increments and
 * persists the counter. A lock guards the shared state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace PribeVo.App.Services;

public sealed class MobileSnapshotIdentityStore
{
    /// <summary>
    /// A fixed extra input for DPAPI, so the file only unprotects when this same value is supplied.
    /// </summary>
    private static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("PribeVo.MobileSnapshot.Identity.v1"));
    private static readonly string StatePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "PribeVo",
        "mobile-operational-snapshot.identity");
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private IdentityState _state;
    private readonly object _gate = new();

    public MobileSnapshotIdentityStore()
    {
        _state = LoadOrCreate();
    }

    public string CurrentSnapshotId
    {
        get
        {
            lock (_gate) return _state.SnapshotId;
        }
    }

    public string EncodeId(string entityType, int localId)
    {
        byte[] secret;
        // The secret is copied out under the lock, so hashing runs outside it.
        lock (_gate) secret = Convert.FromBase64String(_state.Secret);
        using var hmac = new HMACSHA256(secret);
        var bytes = hmac.ComputeHash(Encoding.UTF8.GetBytes($"{entityType}:{localId}"));
        // Only the first 16 hash bytes are kept; e.g. "lesson" with id 7 hashes "lesson:7" and
        // gives "l_" plus 32 lowercase hex characters, the same on every run while the secret is
        // unchanged.
        return $"{Prefix(entityType)}_{Convert.ToHexString(bytes.AsSpan(0, 16)).ToLowerInvariant()}";
    }

    public (string SnapshotId, long Revision) NextRevision()
    {
        lock (_gate)
        {
            // At long.MaxValue this throws OverflowException before the state changes, instead of
            // wrapping.
            var revision = checked(_state.Revision + 1);
            _state = _state with { Revision = revision };
            Save(_state);
            return (_state.SnapshotId, revision);
        }
    }

    private static IdentityState LoadOrCreate()
    {
        try
        {
            if (File.Exists(StatePath))
            {
                var protectedBytes = File.ReadAllBytes(StatePath);
                var plain = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
                var parsed = JsonSerializer.Deserialize<IdentityState>(plain, JsonOptions);
                // Any read, decrypt, parse or validation failure falls through to a new identity
                // with a new secret and revision 0, which changes every encoded id.
                if (parsed is not null && parsed.SnapshotId.Length is > 0 and <= 64 && Convert.FromBase64String(parsed.Secret).Length == 32 && parsed.Revision >= 0)
                    return parsed;
            }
        }
        catch { }

        var created = new IdentityState($"pp_{Guid.NewGuid():N}", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)), 0);
        Save(created);
        return created;
    }

    private static void Save(IdentityState state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(StatePath)!);
        var plain = JsonSerializer.SerializeToUtf8Bytes(state, JsonOptions);
        var protectedBytes = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // The file is written to a temporary path and then moved over the old one, so an
        // interrupted write leaves the previous file in place.
        var tmp = StatePath + ".tmp";
        File.WriteAllBytes(tmp, protectedBytes);
        File.Move(tmp, StatePath, overwrite: true);
    }

    /// <summary>
    /// Unrecognised entity types get the prefix "x".
    /// </summary>
    private static string Prefix(string entityType) => entityType switch
    {
        "candidate" => "c",
        "payment" => "p",
        "lesson" => "l",
        "exam" => "e",
        "instructor" => "i",
        "vehicle" => "v",
        _ => "x"
    };

    private sealed record IdentityState(string SnapshotId, string Secret, long Revision);
}
