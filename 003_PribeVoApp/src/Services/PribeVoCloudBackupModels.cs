using System.IO.Compression;
using System.Text.Json;

namespace PribeVo.App.Services;

/// <summary>
/// What the licence server allows this installation to do with cloud backups. IsAvailable is false
/// whenever the server's answer could not be had; the cached fields then only describe the last
/// known state, and IsEntitlementUnavailable says so.
/// </summary>
public sealed record PribeVoCloudBackupEntitlement(
    bool IsAvailable,
    string Message,
    string Status,
    bool CanCreate,
    bool CanRestore,
    DateTime? ExpiresOnUtc,
    long StorageQuotaBytes,
    long StorageUsedBytes,
    int RetentionLimit,
    bool IsKnownEnabled,
    bool IsEntitlementUnavailable = false);

/// <summary>
/// One backup stored in the cloud, as the server lists it.
/// </summary>
public sealed record PribeVoCloudBackupItem(
    string BackupId,
    string AppVersion,
    long SizeBytes,
    DateTime CreatedOnUtc,
    DateTime? LastRestoredOnUtc,
    bool IsProtected);

/// <summary>
/// Outcome of a cloud backup operation. MessageKey, when set, names the language entry that
/// explains a refusal; Message is the text to fall back on.
/// </summary>
public sealed record PribeVoCloudBackupResult(
    bool Success,
    string Message,
    bool RestartRequired,
    PribeVoCloudBackupItem? Backup = null,
    string? MessageKey = null);

public sealed partial class PribeVoCloudBackupService
{
    /// <summary>
    /// Opens a recovery package (.fkb) downloaded from the customer portal: a ZIP holding exactly
    /// the manifest and the encrypted backup. The manifest is checked before anything else is read,
    /// then the ciphertext is copied into the work root and must match the size and SHA-256 the
    /// manifest declares.
    /// </summary>
    private static async Task<PortableRecoveryPackage> ReadPortableRecoveryPackageAsync(string packagePath, string root, CancellationToken token)
    {
        var info = new FileInfo(packagePath);
        if (!info.Exists || info.Length == 0) throw new RecoveryPackageException("RecoveryPackageInvalid", "Recovery package is missing or empty.");
        if (info.Length > MaximumRecoveryPackageBytes) throw new RecoveryPackageException("RecoveryPackageTooLarge", "Recovery package is too large.");

        ZipArchive archive;
        try { archive = ZipFile.OpenRead(info.FullName); }
        catch (InvalidDataException ex) { throw new RecoveryPackageException("RecoveryPackageInvalid", "Recovery package is not a valid archive.", ex); }
        using (archive)
        {
            // Exactly two entries, named as written by the portal; a duplicate or any other entry
            // makes the package unsupported.
            var names = archive.Entries.Select(entry => entry.FullName).ToArray();
            if (names.Length != 2 || !names.Contains(PortableRecoveryManifestEntry, StringComparer.Ordinal) || !names.Contains(PortableRecoveryCiphertextEntry, StringComparer.Ordinal))
                throw new RecoveryPackageException("RecoveryPackageUnsupported", "Recovery package does not hold the expected files.");

            var manifestEntry = archive.GetEntry(PortableRecoveryManifestEntry)!;
            if (manifestEntry.Length > MaximumRecoveryManifestBytes) throw new RecoveryPackageException("RecoveryPackageUnsupported", "Recovery package manifest is too large.");
            PortableRecoveryManifest? manifest;
            await using (var manifestStream = manifestEntry.Open())
            {
                // Reads one byte past the cap, so a manifest whose real size exceeds its declared
                // one is still refused.
                var buffer = new byte[MaximumRecoveryManifestBytes + 1];
                var length = 0;
                int read;
                while (length < buffer.Length && (read = await manifestStream.ReadAsync(buffer.AsMemory(length), token)) > 0) length += read;
                if (length > MaximumRecoveryManifestBytes) throw new RecoveryPackageException("RecoveryPackageUnsupported", "Recovery package manifest is too large.");
                try { manifest = JsonSerializer.Deserialize<PortableRecoveryManifest>(buffer.AsSpan(0, length), JsonOptions); }
                catch (JsonException ex) { throw new RecoveryPackageException("RecoveryPackageUnsupported", "Recovery package manifest is invalid or unsupported.", ex); }
            }

            ValidatePortableRecoveryManifest(manifest);
            var ciphertextPath = Path.Combine(root, PortableRecoveryCiphertextEntry);
            var (copiedBytes, sha256) = await CopyAndHashEntryAsync(archive.GetEntry(PortableRecoveryCiphertextEntry)!, ciphertextPath, token);
            if (copiedBytes != manifest!.CiphertextSizeBytes || !string.Equals(sha256, manifest.CiphertextSha256, StringComparison.OrdinalIgnoreCase))
                throw new RecoveryPackageException("RecoveryPackageIntegrityFailed", "The recovery package content does not match its manifest.");
            return new PortableRecoveryPackage(manifest, ciphertextPath, copiedBytes, sha256);
        }
    }
}
