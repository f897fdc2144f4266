/*
 * Writes and checks a JSON manifest next to a database file holding a product code, a format
 * version, the creation time, the file size and a SHA-256 hash. VerifyIfPresent does nothing when
 * no manifest exists. Otherwise it throws InvalidOperationException on a wrong product code, a
 * size mismatch or a hash mismatch.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace PribeVo.App.Services;

public static class LocalBackupIntegrity
{
    private sealed record BackupManifest(string ProductCode, int FormatVersion, DateTime CreatedOnUtc, long SizeBytes, string Sha256);

    public static string ManifestPath(string databasePath) => databasePath + ".manifest.json";

    public static void WriteManifest(string databasePath)
    {
        using var stream = File.OpenRead(databasePath);
        // Convert.ToHexString stores the hash as upper-case hex. FormatVersion is written as 1 but
        // is not checked on verify.
        var manifest = new BackupManifest("PRIBEVO", 1, DateTime.UtcNow, new FileInfo(databasePath).Length, Convert.ToHexString(SHA256.HashData(stream)));
        File.WriteAllText(ManifestPath(databasePath), JsonSerializer.Serialize(manifest));
    }

    public static void VerifyIfPresent(string databasePath)
    {
        var path = ManifestPath(databasePath);
        if (!File.Exists(path)) return;

        var manifest = JsonSerializer.Deserialize<BackupManifest>(File.ReadAllText(path)) ??
                       throw new InvalidOperationException("The backup integrity manifest is invalid.");
        // The product code is compared ignoring case.
        if (!string.Equals(manifest.ProductCode, "PRIBEVO", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("This backup belongs to a different product.");
        }

        var info = new FileInfo(databasePath);
        // The size is checked before the whole file is read for hashing, so a truncated copy fails
        // early.
        if (info.Length != manifest.SizeBytes)
        {
            throw new InvalidOperationException("The backup size does not match its integrity manifest.");
        }

        using var stream = File.OpenRead(databasePath);
        var actual = SHA256.HashData(stream);
        // FromHexString accepts either letter case, and malformed hex throws FormatException
        // instead. FixedTimeEquals returns false when the lengths differ.
        var expected = Convert.FromHexString(manifest.Sha256);
        if (!CryptographicOperations.FixedTimeEquals(actual, expected))
        {
            throw new InvalidOperationException("The backup integrity check failed.");
        }
    }
}
