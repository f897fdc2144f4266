/*
 * Makes encrypted cloud backups of the local SQLite database plus a fixed allowlist of settings
 * files, and lists, deletes and restores them. Restores run in two phases. Download or import,
 * decryption, extraction and validation end by staging files beside the live database, plus a
 * DPAPI-protected authorization record holding their hashes. A later login calls
 * ApplyPendingRestoreAfterLoginAsync, which re-checks that record, the licence and the hashes
 * before swapping the files in. Create, restore and import share one static non-blocking semaphore
 * and a fresh temporary work folder that is deleted when they finish. Entitlement answers are
 * cached per licence and machine so a failed server call can still report the last known status.
 */
using System.Collections.Concurrent;
using System.Data.Common;
using System.IO.Compression;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Wellalia.Licensing;
using Microsoft.Data.Sqlite;
using PribeVo.Core.Models;
using PribeVo.Data;

namespace PribeVo.App.Services;

public sealed partial class PribeVoCloudBackupService
{
    /// <summary>
    /// Supplies licence validation, the machine code, the installed activation key and device
    /// session tokens for every cloud request.
    /// </summary>
    private readonly WellaliaLocalLicenseService _licenseService;
    /// <summary>
    /// Only DatabasePath is read from the factory; the data folder and every staging, cache and log
    /// path are derived from it.
    /// </summary>
    private readonly IAppDbContextFactory _dbContextFactory;
    /// <summary>
    /// Written as the manifest FormatVersion and as the "format" metadata at prepare; extraction
    /// accepts any format from 1 up to this value.
    /// </summary>
    private const int PackageVersion = 2;
    /// <summary>
    /// A portable recovery manifest must carry exactly this version; any other value is rejected as
    /// unsupported.
    /// </summary>
    private const int PortableRecoveryVersion = 1;
    /// <summary>
    /// One byte cap used three ways: for a manifest's declared ciphertext size, for bytes copied
    /// out of a recovery entry, and for each extracted backup entry.
    /// </summary>
    private const long MaximumRecoveryCiphertextBytes = 2147483648L;
    private const long MaximumRecoveryPackageBytes = 2147614720L;
    /// <summary>
    /// A backup's manifest.json longer than this is rejected after extraction, before it is parsed.
    /// </summary>
    private const int MaximumRecoveryManifestBytes = 65536;
    /// <summary>
    /// The portable manifest's kind, ciphertext entry name and signature algorithm must equal these
    /// strings ordinally, so case differences fail.
    /// </summary>
    private const string PortableRecoveryKind = "wellalia-portable-cloud-backup";
    /// <summary>
    /// The same entry name is used for the manifest inside the backup zip, both when it is built
    /// and when it is validated.
    /// </summary>
    private const string PortableRecoveryManifestEntry = "manifest.json";
    private const string PortableRecoveryCiphertextEntry = "backup.fikbackup";
    private const string PortableRecoverySignatureAlgorithm = "ASP.NET-DATA-PROTECTION-AEAD-V1";
    private readonly string _dataFolder;
    /// <summary>
    /// The null-forgiving operator assumes DatabasePath includes a directory part; all later paths
    /// are rooted in that folder.
    /// </summary>
    public PribeVoCloudBackupService(WellaliaLocalLicenseService licenseService, IAppDbContextFactory dbContextFactory) { _licenseService = licenseService; _dbContextFactory = dbContextFactory; _dataFolder = Path.GetDirectoryName(_dbContextFactory.DatabasePath)!; }
    /// <summary>
    /// Holds the UTC time of the last completed create in round-trip "O" format;
    /// CreateAutomaticIfDueAsync reads it to space automatic backups.
    /// </summary>
    private string StatePath => Path.Combine(_dataFolder, "cloud-backup-state.json");
    /// <summary>
    /// When this file or the authorization file exists, a login runs the apply-or-quarantine path.
    /// </summary>
    private string PendingDatabasePath => Path.Combine(_dataFolder, "pending-cloud-restore.db");
    private string PendingSettingsPath => Path.Combine(_dataFolder, "pending-cloud-restore-settings");
    private string PendingAuthorizationPath => Path.Combine(_dataFolder, "pending-cloud-restore.auth");
    /// <summary>
    /// The only settings files ever packed, staged, hashed or restored. The apply step matches
    /// names case-insensitively, while manifest validation matches "settings/"-prefixed names
    /// ordinally.
    /// </summary>
    private static readonly string[] PortableSettingFiles = ["school-info.json", "school-logo.png", "whatsapp-templates.json", "language.txt", "urgent-alert-popup.txt", "urgent-alert-interval-minutes.txt"];
    /// <summary>
    /// Static, so the single slot is shared by every instance in the process; callers use
    /// WaitAsync(0) and get an immediate "already running" result instead of queuing.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive property matching for the manifests,
    /// authorization records and entitlement cache.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    /// <summary>
    /// DPAPI entropy for the pending-restore record. Unprotect needs the same entropy, so this blob
    /// and the entitlement cache blob cannot be read as each other.
    /// </summary>
    private static readonly byte[] PendingRestoreEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("PribeVo.PendingCloudRestore.Authorization.v1"));
    private static readonly byte[] EntitlementCacheEntropy = SHA256.HashData(Encoding.UTF8.GetBytes("PribeVo.CloudBackup.EntitlementCache.v1"));
    /// <summary>
    /// Needs only a restore-capable key, not a fully valid licence. The cache is read before the
    /// server call so that an unresolved answer can still report the last known status; a resolved
    /// answer replaces the cache. Exceptions thrown by the client are not caught here.
    /// </summary>
    public async Task<PribeVoCloudBackupEntitlement> GetEntitlementAsync(CancellationToken token = default)
    {
        var key = await GetRestoreCapableKeyAsync(token); if (string.IsNullOrWhiteSpace(key)) return Unavailable("A verified license is required to use cloud backup.");
        var cachePath = BuildEntitlementCachePath(key);
        var cached = ReadEntitlementCache(cachePath);
        // Each request carries the current UTC time and a fresh 32-hex-digit GUID, as the other
        // cloud requests in this service also do.
        var response = await Client().GetEntitlementAsync(new WellaliaCloudBackupEntitlementRequest("PRIBEVO", key, _licenseService.MachineCode, DateTime.UtcNow, Guid.NewGuid().ToString("N")), token);
        // A resolved answer with a negative quota or usage counts as unresolved and falls back to
        // the cache-based result.
        if (!response.IsResolved || response.StorageQuotaBytes < 0 || response.StorageUsedBytes < 0) return Unavailable(response.Message, cached);
        var entitlement = new PribeVoCloudBackupEntitlement(response.IsResolved, response.Message, response.Status, response.CanCreate, response.CanRestore, response.ExpiresOnUtc, response.StorageQuotaBytes, response.StorageUsedBytes, response.RetentionLimit, response.IsEnabled);
        WriteEntitlementCache(cachePath, entitlement);
        return entitlement;
    }
    /// <summary>
    /// Backups are mapped only when the server reports them available; otherwise the caller gets
    /// the server message and an empty list.
    /// </summary>
    public async Task<(bool IsAvailable, string Message, IReadOnlyList<PribeVoCloudBackupItem> Backups)> ListAsync(CancellationToken token = default)
    {
        var key = await GetRestoreCapableKeyAsync(token); if (string.IsNullOrWhiteSpace(key)) return (false, "A verified license is required to list cloud backups.", Array.Empty<PribeVoCloudBackupItem>());
        var response = await Client().ListAsync(new WellaliaCloudBackupListRequest("PRIBEVO", key, _licenseService.MachineCode, DateTime.UtcNow, Guid.NewGuid().ToString("N")), token);
        return (response.IsAvailable, response.Message, response.IsAvailable ? response.Backups.Select(Map).ToList() : []);
    }
    /// <summary>
    /// Builds a local zip, asks the server for a backup id, upload URL and data key, then encrypts,
    /// uploads and confirms with sizes and a hash. A failed step returns its message; only a
    /// confirmed completion updates the state file.
    /// </summary>
    public async Task<PribeVoCloudBackupResult> CreateAsync(CancellationToken token = default)
    {
        // WaitAsync is outside the try, so a busy gate returns without reaching the finally that
        // releases it.
        if (!await Gate.WaitAsync(0, token)) return new(false, "Another cloud backup operation is already running.", RestartRequired: false);
        var root = CreateWorkRoot();
        try
        {
            // Creating requires a strictly valid licence, which is stricter than the
            // restore-capable key used for entitlement and restore.
            var key = await GetVerifiedKeyAsync(token); if (string.IsNullOrWhiteSpace(key)) return new(false, "An active verified license is required to create a cloud backup.", RestartRequired: false);
            var entitlement = await GetEntitlementAsync(token); if (!entitlement.CanCreate) return new(false, entitlement.Message, RestartRequired: false);
            // The package is built before the server is contacted, so a failure while building
            // never reserves a backup id.
            var archive = await CreatePackageAsync(root, token);
            var appVersion = GetAppVersion();
            var client = Client();
            // The metadata records the database name and this package's format version alongside
            // the app version.
            var prepared = await client.PrepareAsync(new WellaliaCloudBackupPrepareRequest("PRIBEVO", key, _licenseService.MachineCode, appVersion, DateTime.UtcNow, Guid.NewGuid().ToString("N"), ["PribeVo"], new Dictionary<string, string> { ["database"] = "pribevo.db", ["format"] = PackageVersion.ToString() }), token);
            if (!prepared.IsAccepted || string.IsNullOrWhiteSpace(prepared.BackupId) || string.IsNullOrWhiteSpace(prepared.UploadUrl) || string.IsNullOrWhiteSpace(prepared.DataKeyBase64)) return new(false, prepared.Message, RestartRequired: false);
            var encrypted = Path.Combine(root, prepared.BackupId + ".fikbackup");
            var dataKey = Convert.FromBase64String(prepared.DataKeyBase64);
            // The data key is zeroed in finally, whether encryption succeeds or throws.
            try { await WellaliaCloudBackupCrypto.EncryptFileAsync(archive, encrypted, dataKey, cancellationToken: token); }
            finally { CryptographicOperations.ZeroMemory(dataKey); }
            var encryptedLength = new FileInfo(encrypted).Length;
            // A MaxUploadBytes of zero or less means no limit. For example, a limit of 1,000,000
            // with a 1,000,001-byte ciphertext stops before upload.
            if (prepared.MaxUploadBytes > 0 && encryptedLength > prepared.MaxUploadBytes) return new(false, "Backup exceeds the cloud upload limit.", RestartRequired: false);
            var upload = await client.UploadFileAsync(prepared.UploadUrl, encrypted, null, token); if (!upload.IsSuccessful) return new(false, upload.Message, RestartRequired: false);
            // The hash is taken from the same encrypted file that was uploaded, so the server can
            // compare it with what it received.
            var hash = await WellaliaCloudBackupCrypto.ComputeSha256Async(encrypted, token);
            // The completion reports both the encrypted length and the plaintext zip length.
            var complete = await client.CompleteAsync(new WellaliaCloudBackupCompleteRequest("PRIBEVO", key, _licenseService.MachineCode, prepared.BackupId, encryptedLength, hash, new FileInfo(archive).Length, DateTime.UtcNow, Guid.NewGuid().ToString("N")), token);
            if (!complete.IsCompleted || complete.Backup is null) return new(false, complete.Message, RestartRequired: false);
            // Written only after the server confirms completion, so a failed attempt does not
            // delay the next automatic backup.
            await File.WriteAllTextAsync(StatePath, DateTime.UtcNow.ToString("O"), token);
            return new(true, complete.Message, RestartRequired: false, Map(complete.Backup));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (Exception ex) { WriteDiagnostic("create", ex); return new(false, "Cloud backup could not be created. Please try again.", RestartRequired: false); }
        finally { Gate.Release(); SafeDelete(root); }
    }
    /// <summary>
    /// Downloads and verifies a backup, then stages it for the next login. Nothing live is replaced
    /// here, which is why a successful result sets RestartRequired.
    /// </summary>
    public async Task<PribeVoCloudBackupResult> RestoreAsync(string backupId, User authorizingUser, CancellationToken token = default)
    {
        if (!await Gate.WaitAsync(0, token)) return new(false, "Another cloud backup operation is already running.", RestartRequired: false);
        var root = CreateWorkRoot();
        try
        {
            // The permission check sits inside the try so the gate is released and the work folder
            // removed when it fails.
            if (!CanAuthorizeRestore(authorizingUser)) return new(false, "An active administrator with backup permission is required.", RestartRequired: false);
            var key = await GetRestoreCapableKeyAsync(token); if (string.IsNullOrWhiteSpace(key)) return new(false, "A verified license is required to restore a cloud backup.", RestartRequired: false);
            var validation = await _licenseService.ValidateCurrentLicenseAsync(token);
            // A signed licence payload is needed because its LicenseId is written into the pending
            // authorization.
            if (validation.License is null) return new(false, "A signed license for this installation is required to restore a cloud backup.", RestartRequired: false);
            var client = Client();
            var prepared = await client.PrepareDownloadAsync(new WellaliaCloudBackupDownloadRequest("PRIBEVO", key, _licenseService.MachineCode, backupId, DateTime.UtcNow, Guid.NewGuid().ToString("N")), token);
            if (!prepared.IsAvailable || string.IsNullOrWhiteSpace(prepared.DownloadUrl) || string.IsNullOrWhiteSpace(prepared.DataKeyBase64) || string.IsNullOrWhiteSpace(prepared.CiphertextSha256)) return new(false, prepared.Message, RestartRequired: false);
            var encrypted = Path.Combine(root, "download.fikbackup");
            // The expected ciphertext hash and size from the server are handed to the download,
            // letting it check what it received.
            var download = await client.DownloadFileAsync(prepared.DownloadUrl, encrypted, prepared.CiphertextSha256, prepared.CiphertextSizeBytes, null, token);
            if (!download.IsSuccessful) return new(false, download.Message, RestartRequired: false);
            var archive = Path.Combine(root, "restore.zip");
            var dataKey = Convert.FromBase64String(prepared.DataKeyBase64);
            try { await WellaliaCloudBackupCrypto.DecryptFileAsync(encrypted, archive, dataKey, cancellationToken: token); }
            finally { CryptographicOperations.ZeroMemory(dataKey); }
            // Extraction rejects unexpected entries, oversized expansion, foreign manifests and
            // damaged databases before anything is staged.
            var restored = await ExtractAndValidateAsync(archive, root, token);
            StageValidatedPackage(restored);
            // Staging comes first because this call hashes the staged database and settings. If it
            // fails, the staged files remain without a readable record and the next login
            // quarantines them.
            await WritePendingRestoreAuthorizationAsync(authorizingUser, validation.License, key, serverAuthorizedRestoreOnly: true,
                serverAuthorizationExpiresOnUtc: prepared.DownloadExpiresOnUtc ?? DateTime.UtcNow.AddMinutes(10), token);
            return new(true, "Backup is ready. Restart PribeVo to apply the restored data.", true, prepared.Backup is null ? null : Map(prepared.Backup));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch { return new(false, "Cloud backup could not be restored. Its integrity may be invalid.", RestartRequired: false); }
        finally { Gate.Release(); SafeDelete(root); }
    }
    /// <summary>
    /// Imports a portable recovery package from disk. A server authorization for its recovery token
    /// must match both the manifest and the ciphertext actually measured before decryption, staging
    /// and a pending authorization. Each failure carries an error code for the caller.
    /// </summary>
    public async Task<PribeVoCloudBackupResult> ImportRecoveryPackageAsync(string packagePath, User authorizingUser, CancellationToken token = default)
    {
        if (!await Gate.WaitAsync(0, token)) return new(false, "Another cloud backup operation is already running.", RestartRequired: false);
        var root = CreateWorkRoot();
        try
        {
            if (!CanAuthorizeRestore(authorizingUser)) return new(false, "An active administrator with backup permission is required.", RestartRequired: false);
            var validation = await _licenseService.ValidateCurrentLicenseAsync(token);
            var key = await GetRestoreCapableKeyAsync(token);
            // The fifth argument is a machine-readable error code; each rejection path in this
            // method sets its own.
            if (validation.License is null || string.IsNullOrWhiteSpace(key)) return new(false, "A signed license and secure device connection are required.", RestartRequired: false, null, "RecoveryPackageSecureReconnectRequired");

            // The package is read into the work folder, giving its manifest plus a ciphertext path
            // whose size and hash are checked against the server below.
            var package = await ReadPortableRecoveryPackageAsync(packagePath, root, token);
            // Checked locally, before the recovery token is sent to the server.
            if (!string.Equals(package.Manifest.ProductCode, "PRIBEVO", StringComparison.OrdinalIgnoreCase)) return new(false, "This recovery package belongs to another Wellalia product.", RestartRequired: false, null, "RecoveryPackageWrongProduct");

            var authorization = await Client().AuthorizeImportAsync(new WellaliaCloudBackupImportAuthorizeRequest(
                "PRIBEVO", key, _licenseService.MachineCode, package.Manifest.RecoveryToken, DateTime.UtcNow, Guid.NewGuid().ToString("N")), token);
            // An authorization with no expiry, or one already expired, is denied as firmly as an
            // explicit refusal.
            if (!authorization.IsAuthorized || string.IsNullOrWhiteSpace(authorization.DataKeyBase64) || string.IsNullOrWhiteSpace(authorization.CiphertextSha256) ||
                authorization.AuthorizationExpiresOnUtc is not { } authorizationExpiry || authorizationExpiry.ToUniversalTime() <= DateTime.UtcNow)
                return new(false, authorization.Message, RestartRequired: false, null, "RecoveryPackageAuthorizationDenied");

            // A retained recovery token authorizes this specific encrypted object; it never authorizes renaming it.
            if (!string.Equals(package.Manifest.CiphertextSha256, authorization.CiphertextSha256, StringComparison.OrdinalIgnoreCase) || package.Manifest.CiphertextSizeBytes != authorization.CiphertextSizeBytes ||
                !string.Equals(package.CiphertextSha256, authorization.CiphertextSha256, StringComparison.OrdinalIgnoreCase) || package.CiphertextSizeBytes != authorization.CiphertextSizeBytes ||
                authorization.Backup is not { } authorizedBackup || !string.Equals(authorizedBackup.BackupId, package.Manifest.BackupId, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(authorizedBackup.ProductCode, package.Manifest.ProductCode, StringComparison.OrdinalIgnoreCase) || !string.Equals(authorizedBackup.AppVersion, package.Manifest.AppVersion, StringComparison.OrdinalIgnoreCase) ||
                authorizedBackup.SizeBytes != package.Manifest.CiphertextSizeBytes ||
                !authorizedBackup.AcademicYears.SequenceEqual(package.Manifest.AcademicYears, StringComparer.Ordinal) ||
                authorizedBackup.CreatedOnUtc.ToUniversalTime() != package.Manifest.CreatedOnUtc.ToUniversalTime() ||
                ((authorizedBackup.CompletedOnUtc?.ToUniversalTime()) is var authorizedCompleted && (package.Manifest.CompletedOnUtc?.ToUniversalTime()) is var manifestCompleted && authorizedCompleted != manifestCompleted))
                return new(false, "The recovery package did not pass authority integrity verification.", RestartRequired: false, null, "RecoveryPackageIntegrityFailed");

            // Throws a RecoveryPackageException that the handler below turns into its own error
            // code, for example when the package says 1.3.0 but this app is 1.2.5.
            EnsureCompatibleAppVersion(authorizedBackup.AppVersion);
            var archive = Path.Combine(root, "restore.zip");
            byte[] dataKey;
            // A malformed base64 key is reported as an authorization denial instead of a generic
            // invalid package.
            try { dataKey = Convert.FromBase64String(authorization.DataKeyBase64); }
            catch (FormatException) { return new(false, "The recovery authorization returned an invalid data key.", RestartRequired: false, null, "RecoveryPackageAuthorizationDenied"); }
            try { await WellaliaCloudBackupCrypto.DecryptFileAsync(package.CiphertextPath, archive, dataKey, cancellationToken: token); }
            finally { CryptographicOperations.ZeroMemory(dataKey); }
            // The same extraction checks as a cloud restore apply to the decrypted zip.
            var validated = await ExtractAndValidateAsync(archive, root, token);
            StageValidatedPackage(validated);
            // Every portable package is server-authorized immediately before staging; expiry remains enforced at activation time.
            await WritePendingRestoreAuthorizationAsync(authorizingUser, validation.License, key, serverAuthorizedRestoreOnly: true, authorizationExpiry.ToUniversalTime(), token);
            return new(true, "Recovery package verified. Restart PribeVo to apply it.", true, Map(authorizedBackup));
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch (RecoveryPackageException ex) { WriteDiagnostic("import-recovery-package", ex); return new(false, ex.Message, RestartRequired: false, null, ex.ErrorCode); }
        catch (Exception ex) { WriteDiagnostic("import-recovery-package", ex); return new(false, "The recovery package could not be imported.", RestartRequired: false, null, "RecoveryPackageInvalid"); }
        finally { Gate.Release(); SafeDelete(root); }
    }
    /// <summary>
    /// Not gated by the semaphore, so it can run while a create or restore is in progress. It
    /// requires a strictly valid licence.
    /// </summary>
    public async Task<PribeVoCloudBackupResult> DeleteAsync(string backupId, CancellationToken token = default)
    {
        var key = await GetVerifiedKeyAsync(token); if (string.IsNullOrWhiteSpace(key)) return new(false, "A verified license is required.", RestartRequired: false);
        var result = await Client().DeleteAsync(new WellaliaCloudBackupDeleteRequest("PRIBEVO", key, _licenseService.MachineCode, backupId, DateTime.UtcNow, Guid.NewGuid().ToString("N")), token);
        return new(result.IsDeleted, result.Message, RestartRequired: false);
    }
    /// <summary>
    /// Skips when the state file shows a completed create less than 24 hours ago. For example, a
    /// create at 08:00 UTC blocks runs until 08:00 the next day. A missing or unparseable file
    /// means a backup is due.
    /// </summary>
    public async Task CreateAutomaticIfDueAsync(CancellationToken token = default)
    {
        if (File.Exists(StatePath) && DateTime.TryParse(await File.ReadAllTextAsync(StatePath, token), out var last) && last.ToUniversalTime() > DateTime.UtcNow.AddHours(-24)) return;
        // CreateAsync re-checks entitlement and the gate; its result is discarded, so a busy gate
        // or a failed upload passes silently.
        var entitlement = await GetEntitlementAsync(token); if (entitlement.CanCreate) await CreateAsync(token);
    }
    /// <summary>
    /// Applies a staged restore for a signed-in user. It returns true only when the live database
    /// and settings were replaced. It returns false without changes when nothing is pending, or
    /// when the user cannot or did not authorize it. It quarantines staging that fails
    /// verification.
    /// </summary>
    public async Task<bool> ApplyPendingRestoreAfterLoginAsync(User signedInUser, PribeVo.Core.Licensing.ILicenseAccessState licenseAccessState, CancellationToken token = default)
    {
        // A pending settings folder with neither a database nor a record does not trigger
        // anything.
        if (!File.Exists(PendingDatabasePath) && !File.Exists(PendingAuthorizationPath)) return false;
        // A login by someone without restore rights leaves the staging untouched for a later login
        // by the authorizer.
        if (!CanAuthorizeRestore(signedInUser)) return false;
        // A staged restore is bound to the same authorizer. A different administrator on the device cannot complete it.
        // Decode the protected authorization before applying the verified database and settings files.
        PendingRestoreAuthorization authorization;
        try { authorization = ReadPendingRestoreAuthorization(); }
        catch { QuarantinePendingRestore("invalid-authorization"); return false; }
        // A different authorized user returns false without quarantining, so the original
        // authorizer can still apply it.
        if (authorization.AuthorizedUserId != signedInUser.Id ||
            !string.Equals(authorization.AuthorizedUserName, signedInUser.UserName, StringComparison.Ordinal)) return false;
        try
        {
            var now = DateTime.UtcNow;
            // Only version-2 records carry the server fields; a version-1 record never counts as
            // freshly server-authorized.
            var hasFreshServerRestoreAuthorization = authorization.Version >= 2 && authorization.ServerAuthorizedRestoreOnly &&
                                                      authorization.ServerAuthorizationExpiresOnUtc is { } expiry && expiry.ToUniversalTime() > now;
            // A read-only licence blocks the restore unless a server authorization is still
            // unexpired, and the blocked staging is quarantined.
            if (licenseAccessState.IsReadOnly && !hasFreshServerRestoreAuthorization) { QuarantinePendingRestore("license-blocked"); return false; }
            // The record must be applied between 30 minutes after and 5 minutes before its
            // AuthorizedOnUtc. For example, staged at 10:00 and logged in at 10:31 fails and is
            // quarantined.
            if (!string.Equals(authorization.ProductCode, "PRIBEVO", StringComparison.Ordinal) ||
                !string.Equals(Normalize(authorization.MachineCode), Normalize(_licenseService.MachineCode), StringComparison.Ordinal) ||
                authorization.AuthorizedOnUtc > now.AddMinutes(5) || authorization.AuthorizedOnUtc < now.AddMinutes(-30) || !File.Exists(PendingDatabasePath))
                throw new InvalidDataException("Pending restore authorization is stale or does not belong to this device.");
            var validation = await _licenseService.ValidateCurrentLicenseAsync(token);
            // Normal restores require a live current signed licence. A fresh server-issued cloud authorization is
            // intentionally narrower: it binds this staging to one backup object/device, expires quickly, and can still
            // apply after server invalidation such as a previously exported recovery package.
            var installedKey = await _licenseService.ReadInstalledActivationKeyAsync(token);
            // The installed key is trimmed and hashed before comparison, just as it was when the
            // record was written. FixedTimeEquals returns false when the two lengths differ.
            if (validation.License is null || (!validation.IsValid && !hasFreshServerRestoreAuthorization) || !string.Equals(authorization.LicenseId, validation.License.LicenseId, StringComparison.Ordinal) ||
                !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(authorization.LicenseKeySha256), SHA256.HashData(Encoding.UTF8.GetBytes(installedKey.Trim()))))
                throw new UnauthorizedAccessException("The active licence no longer matches the restore authorization.");
            var pendingDbHash = await WellaliaCloudBackupCrypto.ComputeSha256Async(PendingDatabasePath, token);
            if (!string.Equals(pendingDbHash, authorization.DatabaseSha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The pending database was modified after authorization.");
            foreach (var authorized in authorization.SettingsSha256)
            {
                // Names are matched case-insensitively against the allowlist, so a record cannot
                // introduce any other file name into the data folder.
                if (!PortableSettingFiles.Contains(authorized.Key, StringComparer.OrdinalIgnoreCase)) throw new InvalidDataException("The restore contains an unauthorized setting file.");
                var source = Path.Combine(PendingSettingsPath, authorized.Key);
                // Each recorded settings file must still exist and hash to its recorded value;
                // files present in the folder but absent from the record are never copied.
                if (!File.Exists(source) || !string.Equals(await WellaliaCloudBackupCrypto.ComputeSha256Async(source, token), authorized.Value, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("A pending setting file was modified after authorization.");
            }
            // Checks the staged database again, since it has sat on disk since it was staged.
            ValidateDatabase(PendingDatabasePath);
            // The current database is kept as a timestamped copy, named in local time, before
            // being replaced.
            if (File.Exists(_dbContextFactory.DatabasePath)) BackupDatabase(_dbContextFactory.DatabasePath, Path.Combine(_dataFolder, $"pribevo-before-cloud-restore-{DateTime.Now:yyyyMMdd-HHmmss}.db"));
            // Leftover WAL and shared-memory files belong to the old database; removing them stops
            // SQLite from pairing them with the new file.
            TryDelete(_dbContextFactory.DatabasePath + "-wal"); TryDelete(_dbContextFactory.DatabasePath + "-shm");
            File.Move(PendingDatabasePath, _dbContextFactory.DatabasePath, true);
            // Copies only the settings named in the record, overwriting the live ones.
            foreach (var setting in authorization.SettingsSha256.Keys) File.Copy(Path.Combine(PendingSettingsPath, setting), Path.Combine(_dataFolder, setting), true);
            if (Directory.Exists(PendingSettingsPath)) Directory.Delete(PendingSettingsPath, true);
            TryDelete(PendingAuthorizationPath);
            return true;
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
        catch
        {
            // Never leave unverified staged content where the next login could retry an untrusted import.
            QuarantinePendingRestore("verification-failed");
            return false;
        }
    }
    /// <summary>
    /// Returns the installed key only when the licence validates fully; otherwise it returns an
    /// empty string, which callers treat as "no licence".
    /// </summary>
    private async Task<string> GetVerifiedKeyAsync(CancellationToken token)
    { var result = await _licenseService.ValidateCurrentLicenseAsync(token); return result.IsValid ? await _licenseService.ReadInstalledActivationKeyAsync(token) : string.Empty; }

    private async Task<string> GetRestoreCapableKeyAsync(CancellationToken token)
    {
        // A recovery restore may stage only the currently signed licence on this device. Online server validation is
        // optional, so expiry or transient verification failures must not make a severed machine account unrecoverable.
        var validation = await _licenseService.ValidateCurrentLicenseAsync(token);
        // The payload must be for this product and this machine, compared after Normalize. For
        // example, "ab-12 cd" and "AB12CD" match. Validity and expiry are not required.
        return validation.License is not null &&
               string.Equals(validation.License.ProductCode, "PRIBEVO", StringComparison.OrdinalIgnoreCase) &&
               string.Equals(Normalize(validation.License.MachineCode), Normalize(_licenseService.MachineCode), StringComparison.Ordinal)
            ? await _licenseService.ReadInstalledActivationKeyAsync(token)
            : string.Empty;
    }

    /// <summary>
    /// Records who authorized the staged restore, for which licence and machine, and the hashes of
    /// the staged database and settings files. It encrypts the record with DPAPI for the current OS
    /// user, so the apply step must run under that same account.
    /// </summary>
    private async Task WritePendingRestoreAuthorizationAsync(User authorizingUser, WellaliaLicensePayload license, string licenseKey, bool serverAuthorizedRestoreOnly,
        DateTime serverAuthorizationExpiresOnUtc, CancellationToken token)
    {
        var settingHashes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only allowlisted files actually present in the staging folder get a hash, which later
        // limits what the apply step copies.
        if (Directory.Exists(PendingSettingsPath)) foreach (var name in PortableSettingFiles)
        { var path = Path.Combine(PendingSettingsPath, name); if (File.Exists(path)) settingHashes[name] = await WellaliaCloudBackupCrypto.ComputeSha256Async(path, token); }
        // Version 2, with the licence key stored only as the uppercase hex SHA-256 of its trimmed
        // text. The database hash requires the database to be staged already.
        var authorization = new PendingRestoreAuthorization(2, "PRIBEVO", _licenseService.MachineCode, license.LicenseId, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(licenseKey.Trim()))), authorizingUser.Id, authorizingUser.UserName,
            DateTime.UtcNow, await WellaliaCloudBackupCrypto.ComputeSha256Async(PendingDatabasePath, token), settingHashes, serverAuthorizedRestoreOnly, serverAuthorizationExpiresOnUtc.ToUniversalTime());
        var plain = JsonSerializer.SerializeToUtf8Bytes(authorization, JsonOptions);
        var protectedBytes = ProtectedData.Protect(plain, PendingRestoreEntropy, DataProtectionScope.CurrentUser);
        try
        {
            // Writes to a temporary file and then moves it over the final path, so a partial write
            // never sits where the next login reads.
            var temp = PendingAuthorizationPath + ".tmp"; await File.WriteAllBytesAsync(temp, protectedBytes, token); File.Move(temp, PendingAuthorizationPath, true);
        }
        finally { CryptographicOperations.ZeroMemory(plain); CryptographicOperations.ZeroMemory(protectedBytes); TryDelete(PendingAuthorizationPath + ".tmp"); }
    }

    /// <summary>
    /// Throws when the file is missing, cannot be unprotected for this user and entropy,
    /// deserializes to null, or has a version other than 1 or 2.
    /// </summary>
    private PendingRestoreAuthorization ReadPendingRestoreAuthorization()
    {
        if (!File.Exists(PendingAuthorizationPath)) throw new InvalidDataException("Pending restore authorization is missing.");
        var protectedBytes = File.ReadAllBytes(PendingAuthorizationPath);
        var plain = ProtectedData.Unprotect(protectedBytes, PendingRestoreEntropy, DataProtectionScope.CurrentUser);
        try { return JsonSerializer.Deserialize<PendingRestoreAuthorization>(plain, JsonOptions) is { Version: 1 or 2 } authorization ? authorization : throw new InvalidDataException("Pending restore authorization is invalid."); }
        finally { CryptographicOperations.ZeroMemory(plain); CryptographicOperations.ZeroMemory(protectedBytes); }
    }

    /// <summary>
    /// Moves all staged items into a new folder named by UTC time, the normalized reason and a
    /// GUID, so no later login sees them. For example, "license-blocked" becomes LICENSEBLOCKED.
    /// Errors are swallowed, so an item that cannot be moved stays where it is.
    /// </summary>
    private void QuarantinePendingRestore(string reason)
    {
        try
        {
            var quarantine = Path.Combine(_dataFolder, "QuarantinedRestores");
            Directory.CreateDirectory(quarantine);
            var target = Path.Combine(quarantine, $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Normalize(reason)}-{Guid.NewGuid():N}");
            Directory.CreateDirectory(target);
            MoveIfPresent(PendingDatabasePath, Path.Combine(target, Path.GetFileName(PendingDatabasePath)));
            MoveIfPresent(PendingAuthorizationPath, Path.Combine(target, Path.GetFileName(PendingAuthorizationPath)));
            if (Directory.Exists(PendingSettingsPath)) Directory.Move(PendingSettingsPath, Path.Combine(target, Path.GetFileName(PendingSettingsPath)));
        }
        catch { }
    }

    private static void MoveIfPresent(string source, string destination)
    { if (File.Exists(source)) File.Move(source, destination, true); }

    /// <summary>
    /// The user must be active and not view-only, and either an administrator or allowed to manage
    /// backups.
    /// </summary>
    private static bool CanAuthorizeRestore(User user) => user.IsActive && !user.IsViewOnly && (user.Role == Role.Admin || user.CanManageBackups);
    /// <summary>
    /// Keeps only letters and digits and uppercases them, so separators and case do not affect
    /// machine-code comparisons or quarantine folder names.
    /// </summary>
    private static string Normalize(string? value) => new((value ?? string.Empty).Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
    /// <summary>
    /// Copies the validated database over any earlier staged one. The settings folder is recreated
    /// empty first so that files from an earlier staging cannot mix in.
    /// </summary>
    private void StageValidatedPackage(ValidatedPackage restored)
    {
        File.Copy(restored.DatabasePath, PendingDatabasePath, true); if (Directory.Exists(PendingSettingsPath)) Directory.Delete(PendingSettingsPath, true); Directory.CreateDirectory(PendingSettingsPath);
        foreach (var path in restored.SettingPaths) File.Copy(path, Path.Combine(PendingSettingsPath, Path.GetFileName(path)), true);
    }
    /// <summary>
    /// Throws RecoveryPackageUnsupported unless every rule holds. These include exact version and
    /// kind, 32-digit GUID ids (LicenseId only when present), a ciphertext size between 1 and the
    /// cap, and a 64-digit hex hash. RecoveryToken is limited to 32,768 characters. The export time
    /// may be at most 10 minutes ahead of now. There may be at most 100 academic years of at most
    /// 100 characters each.
    /// </summary>
    private static void ValidatePortableRecoveryManifest(PortableRecoveryManifest? manifest)
    {
        if (manifest is null || manifest.Version != PortableRecoveryVersion ||
            !string.Equals(manifest.PackageKind, PortableRecoveryKind, StringComparison.Ordinal) ||
            !Guid.TryParseExact(manifest.PackageId, "N", out _) || !Guid.TryParseExact(manifest.BackupId, "N", out _) ||
            !Guid.TryParseExact(manifest.CustomerId, "N", out _) || (!string.IsNullOrWhiteSpace(manifest.LicenseId) && !Guid.TryParseExact(manifest.LicenseId, "N", out _)) ||
            string.IsNullOrWhiteSpace(manifest.ProductCode) || string.IsNullOrWhiteSpace(manifest.AppVersion) ||
            !string.Equals(manifest.CiphertextEntry, PortableRecoveryCiphertextEntry, StringComparison.Ordinal) ||
            manifest.CiphertextSizeBytes <= 0 || manifest.CiphertextSizeBytes > MaximumRecoveryCiphertextBytes || !IsSha256(manifest.CiphertextSha256) ||
            !string.Equals(manifest.SignatureAlgorithm, PortableRecoverySignatureAlgorithm, StringComparison.Ordinal) ||
            string.IsNullOrWhiteSpace(manifest.RecoveryToken) || manifest.RecoveryToken.Length > 32768 ||
            manifest.ExportedOnUtc == default || manifest.ExportedOnUtc.ToUniversalTime() > DateTime.UtcNow.AddMinutes(10) ||
            manifest.AcademicYears is null || manifest.AcademicYears.Count > 100 || manifest.AcademicYears.Any(value => value.Length > 100))
            throw new RecoveryPackageException("RecoveryPackageUnsupported", "Recovery package manifest is invalid or unsupported.");
    }
    /// <summary>
    /// CreateNew fails if the destination exists. The running total is checked before each chunk is
    /// written, so no more than the cap ever reaches disk. The hash is returned as uppercase hex
    /// together with the byte count.
    /// </summary>
    private static async Task<(long CopiedBytes, string Sha256)> CopyAndHashEntryAsync(ZipArchiveEntry entry, string destinationPath, CancellationToken token)
    {
        await using var source = entry.Open();
        await using var destination = new FileStream(destinationPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 131_072, FileOptions.SequentialScan | FileOptions.Asynchronous);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        var buffer = new byte[131_072]; long copied = 0;
        while (true)
        {
            var read = await source.ReadAsync(buffer, token); if (read == 0) break;
            copied += read; if (copied > MaximumRecoveryCiphertextBytes) throw new RecoveryPackageException("RecoveryPackageTooLarge", "Recovery package is too large.");
            hash.AppendData(buffer, 0, read); await destination.WriteAsync(buffer.AsMemory(0, read), token);
        }
        await destination.FlushAsync(token);
        return (copied, Convert.ToHexString(hash.GetHashAndReset()));
    }
    /// <summary>
    /// Both versions must parse. A package is refused only when it is newer; equal or older
    /// versions pass. For example, "1.2" compares below "1.2.0" and is accepted.
    /// </summary>
    private static void EnsureCompatibleAppVersion(string packageVersionText)
    {
        if (!Version.TryParse(packageVersionText, out var packageVersion) || !Version.TryParse(GetAppVersion(), out var currentVersion))
            throw new RecoveryPackageException("RecoveryPackageUnsupported", "Recovery package version is invalid.");
        if (packageVersion > currentVersion) throw new RecoveryPackageException("RecoveryPackageNewerVersion", "Update PribeVo before restoring this newer recovery package.");
    }
    /// <summary>
    /// Accepts exactly 64 ASCII hex digits in either case.
    /// </summary>
    private static bool IsSha256(string? value) => value is { Length: 64 } && value.All(character => char.IsAsciiHexDigit(character));
    /// <summary>
    /// Lays out manifest.json, pribevo.db and settings/&lt;name&gt; in a folder and zips it without
    /// a base directory, so these are the entry names ExtractAndValidateAsync expects.
    /// </summary>
    private async Task<string> CreatePackageAsync(string root, CancellationToken token)
    {
        var package = Path.Combine(root, "package"); Directory.CreateDirectory(package);
        // The snapshot runs on the thread pool because the SQLite backup call is synchronous.
        var snapshot = Path.Combine(package, "pribevo.db"); await Task.Run(() => BackupDatabase(_dbContextFactory.DatabasePath, snapshot), token);
        var settings = Path.Combine(package, "settings"); var included = new List<string>();
        foreach (var name in PortableSettingFiles)
        {
            // Missing settings files are skipped, and the settings folder is only created once one
            // exists; the included list becomes the manifest's SettingsEntries.
            var source = Path.Combine(_dataFolder, name); if (!File.Exists(source)) continue; Directory.CreateDirectory(settings); File.Copy(source, Path.Combine(settings, name), true); included.Add("settings/" + name);
        }
        var manifest = new BackupManifest(PackageVersion, "PRIBEVO", GetAppVersion(), DateTime.UtcNow, "pribevo.db", included);
        await File.WriteAllTextAsync(Path.Combine(package, PortableRecoveryManifestEntry), JsonSerializer.Serialize(manifest, JsonOptions), token);
        var archive = Path.Combine(root, "pribevo-backup.zip"); ZipFile.CreateFromDirectory(package, archive, CompressionLevel.Optimal, false); return archive;
    }

    /// <summary>
    /// Extracts a backup zip into the work folder and accepts it only if every entry is expected
    /// and bounded in size. The manifest must name this product and a supported format, the
    /// database must pass its checks, and each declared settings file must be present. It returns
    /// the database path and the settings paths in declared order.
    /// </summary>
    private static async Task<ValidatedPackage> ExtractAndValidateAsync(string archivePath, string root, CancellationToken token)
    {
        var extract = Path.Combine(root, "validated"); Directory.CreateDirectory(extract);
        // The trailing separator stops a sibling folder such as "validated2" from passing the
        // prefix check below.
        var extractPrefix = Path.GetFullPath(extract).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        // More than ten entries is refused before anything is extracted.
        using var archive = ZipFile.OpenRead(archivePath); if (archive.Entries.Count > 10) throw new InvalidDataException("Backup contains too many files.");
        var entryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long extractedBytes = 0;
        foreach (var entry in archive.Entries)
        {
            // Backslashes are refused so that every entry name uses only the forward-slash form
            // compared below.
            if (entry.FullName.Contains('\\')) throw new InvalidDataException("Backup contains a non-canonical path.");
            if (!entryNames.Add(entry.FullName)) throw new InvalidDataException("Backup contains duplicate files.");
            // Resolving the full path exposes "../" segments; anything outside the extraction
            // folder is refused.
            var destination = Path.GetFullPath(Path.Combine(extract, entry.FullName));
            if (!destination.StartsWith(extractPrefix, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Unsafe backup path.");
            // Checks the size declared in the archive early; the actual decompressed size is
            // enforced during the copy.
            if (entry.Length > MaximumRecoveryCiphertextBytes) throw new InvalidDataException("Backup is too large.");
            if (string.IsNullOrEmpty(entry.Name)) { Directory.CreateDirectory(destination); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // The remaining package-wide budget shrinks with each entry. For example, after
            // entries totalling N bytes the next entry may write at most the budget minus N.
            extractedBytes += await ExtractEntryBoundedAsync(entry, destination, MaximumRecoveryCiphertextBytes, 2214592512L - extractedBytes, token);
        }
        var manifestPath = Path.Combine(extract, PortableRecoveryManifestEntry);
        if (!File.Exists(manifestPath) || new FileInfo(manifestPath).Length > MaximumRecoveryManifestBytes) throw new InvalidDataException("Backup manifest is missing or too large.");
        var manifest = JsonSerializer.Deserialize<BackupManifest>(await File.ReadAllTextAsync(manifestPath, token), JsonOptions);
        // Formats 1 through PackageVersion are accepted, and the database entry must be named
        // exactly "pribevo.db".
        if (manifest is null || manifest.FormatVersion is < 1 or > PackageVersion || !string.Equals(manifest.ProductCode, "PRIBEVO", StringComparison.OrdinalIgnoreCase) || manifest.DatabaseEntry != "pribevo.db") throw new InvalidDataException("Backup does not belong to PribeVo.");
        var allowedSettings = PortableSettingFiles.Select(fileName => "settings/" + fileName).ToHashSet(StringComparer.Ordinal);
        var declared = manifest.SettingsEntries?.ToArray() ?? [];
        // Declared settings must be unique and match "settings/<allowlisted name>" ordinally, so
        // "Settings/language.txt" is refused.
        if (declared.Length != declared.Distinct(StringComparer.Ordinal).Count() || declared.Any(entry => !allowedSettings.Contains(entry))) throw new InvalidDataException("Backup contains unauthorized settings.");
        // Besides the declared settings, only the manifest, the database and a "settings/"
        // directory entry may appear; the comparison ignores case.
        var expectedEntries = new HashSet<string>(declared, StringComparer.OrdinalIgnoreCase) { PortableRecoveryManifestEntry, "pribevo.db", "settings/" };
        if (archive.Entries.Any(entry => !expectedEntries.Contains(entry.FullName))) throw new InvalidDataException("Backup contains unexpected files.");
        var databasePath = Path.Combine(extract, "pribevo.db"); if (!File.Exists(databasePath)) throw new InvalidDataException("Backup database is missing.");
        ValidateDatabase(databasePath);
        // Forward slashes in manifest entries become the platform separator to locate the
        // extracted files.
        var settings = declared.Select(entry => Path.Combine(extract, entry.Replace('/', Path.DirectorySeparatorChar))).ToList();
        if (settings.Any(path => !File.Exists(path))) throw new InvalidDataException("Backup setting file is missing.");
        return new(databasePath, settings);
    }
    /// <summary>
    /// Copies one entry in 64 KiB chunks and stops when it passes either the per-entry limit or the
    /// remaining package budget. It returns the bytes written, which must equal the size declared
    /// in the archive. For example, with 100,000 bytes remaining, a 150,000-byte entry fails on its
    /// second chunk at 131,072 bytes.
    /// </summary>
    private static async Task<long> ExtractEntryBoundedAsync(ZipArchiveEntry entry, string destinationPath, long maximumEntryBytes, long remainingPackageBytes, CancellationToken token)
    {
        // Enforce supportable expansion, not merely attacker-controlled archive directory sizes.
        if (remainingPackageBytes < 0) throw new InvalidDataException("Backup expands beyond the supported size.");
        var buffer = new byte[64 * 1024];
        long written = 0;
        await using var source = entry.Open();
        // FileMode.Create overwrites, so extracting again into the same path replaces the file.
        await using var destination = new FileStream(destinationPath, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, FileOptions.SequentialScan | FileOptions.Asynchronous);
        while (true)
        {
            var read = await source.ReadAsync(buffer.AsMemory(0, buffer.Length), token);
            if (read == 0) break;
            written += read;
            if (written > maximumEntryBytes) throw new InvalidDataException("Backup entry expands beyond the supported size.");
            if (written > remainingPackageBytes) throw new InvalidDataException("Backup expands beyond the supported size.");
            await destination.WriteAsync(buffer.AsMemory(0, read), token);
        }
        // A mismatch between the declared and the actual decompressed size is refused even when it
        // stays under the limits.
        if (written != entry.Length) throw new InvalidDataException("Backup entry size is invalid.");
        await destination.FlushAsync(token);
        return written;
    }
    /// <summary>
    /// Uses SQLite's online backup to copy a consistent snapshot from a read-only source. Pooling
    /// is off so neither file stays held open after disposal.
    /// </summary>
    private static void BackupDatabase(string sourcePath, string destinationPath)
    {
        using var source = new SqliteConnection($"Data Source={sourcePath};Mode=ReadOnly;Pooling=False");
        source.Open();
        using var destination = new SqliteConnection($"Data Source={destinationPath};Pooling=False");
        destination.Open();
        source.BackupDatabase(destination);
    }
    /// <summary>
    /// Throws unless quick_check's first result is "ok" and all twelve listed tables exist. The
    /// message names the missing tables, for example "Backup is missing: Exams, Payments.".
    /// </summary>
    private static void ValidateDatabase(string path)
    {
        using var connection = new SqliteConnection($"Data Source={path};Mode=ReadOnly;Pooling=False"); connection.Open();
        using (var check = connection.CreateCommand()) { check.CommandText = "PRAGMA quick_check;"; if (!string.Equals(check.ExecuteScalar()?.ToString(), "ok", StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Database integrity check failed."); }
        var required = new[] { "Users", "Students", "Instructors", "Vehicles", "Lessons", "Payments", "Expenses", "Exams", "PermitTypes", "DrivingQuestions", "CandidateCallLogs", "AuditLogs" };
        using var command = connection.CreateCommand(); command.CommandText = "SELECT name FROM sqlite_master WHERE type = 'table'";
        using var reader = command.ExecuteReader(); var tables = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        while (reader.Read()) tables.Add(reader.GetString(0));
        var missing = required.Where(table => !tables.Contains(table)).ToArray(); if (missing.Length > 0) throw new InvalidDataException("Backup is missing: " + string.Join(", ", missing) + ".");
    }
    /// <summary>
    /// A new client is created for each operation; its token provider lets it ask the licence
    /// service for a fresh device session token when forceRefresh is set.
    /// </summary>
    private WellaliaCloudBackupClient Client() => new(PribeVoLicenseServiceFactory.ProductionActivationEndpoint,
        tokenProvider: (forceRefresh, cancellationToken) => _licenseService.GetDeviceSessionTokenAsync(forceRefresh, cancellationToken));
    /// <summary>
    /// Each gated operation gets its own GUID folder, so concurrent leftovers never collide.
    /// </summary>
    private string CreateWorkRoot() { var root = Path.Combine(_dataFolder, "CloudBackupTemp", Guid.NewGuid().ToString("N")); Directory.CreateDirectory(root); return root; }
    /// <summary>
    /// Deletes only paths inside CloudBackupTemp and ignores any errors, so cleanup in finally
    /// blocks never throws.
    /// </summary>
    private void SafeDelete(string path) { try { var tempRoot = Path.GetFullPath(Path.Combine(_dataFolder, "CloudBackupTemp")).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar; if (Path.GetFullPath(path).StartsWith(tempRoot, StringComparison.OrdinalIgnoreCase) && Directory.Exists(path)) Directory.Delete(path, true); } catch { } }
    /// <summary>
    /// Appends a local-time timestamp, the operation name and the full exception text; logging
    /// failures are ignored.
    /// </summary>
    private void WriteDiagnostic(string operation, Exception exception) { try { File.AppendAllText(Path.Combine(_dataFolder, "cloud-backup-errors.log"), $"[{DateTimeOffset.Now:O}] {operation}{Environment.NewLine}{exception}{Environment.NewLine}{Environment.NewLine}"); } catch { } }
    private static void TryDelete(string path) { try { if (File.Exists(path)) File.Delete(path); } catch { } }
    /// <summary>
    /// Uses three version components, such as "1.2.0", and falls back to a fixed literal when the
    /// entry assembly has no version.
    /// </summary>
    private static string GetAppVersion() => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(3) ?? "1.2.0";
    /// <summary>
    /// The manifest written inside each backup zip and read back by extraction; SettingsEntries
    /// holds "settings/"-prefixed names.
    /// </summary>
    private sealed record BackupManifest(int FormatVersion, string ProductCode, string AppVersion, DateTime CreatedOnUtc, string DatabaseEntry, IReadOnlyList<string>? SettingsEntries = null);
    private static PribeVoCloudBackupItem Map(WellaliaCloudBackupSummary item) => new(item.BackupId, item.AppVersion, item.SizeBytes, item.CreatedOnUtc, item.LastRestoredOnUtc, item.IsProtected);
    /// <summary>
    /// The file name uses the first 12 bytes of a hash of product, key and machine, 24 hex
    /// characters, so each licence and machine pair has its own cache and the key never appears in
    /// the name.
    /// </summary>
    private string BuildEntitlementCachePath(string licenseKey)
    {
        var digest = SHA256.HashData(Encoding.UTF8.GetBytes($"{"PRIBEVO"}|{licenseKey.Trim()}|{_licenseService.MachineCode.Trim()}"));
        return Path.Combine(_dataFolder, "EntitlementCache", "cloud-" + Convert.ToHexString(digest.AsSpan(0, 12)) + ".cache");
    }
    /// <summary>
    /// Encrypts the entitlement with DPAPI for the current user; failures are ignored because the
    /// cache only improves offline messages.
    /// </summary>
    private static void WriteEntitlementCache(string path, PribeVoCloudBackupEntitlement entitlement)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var plain = JsonSerializer.SerializeToUtf8Bytes(entitlement, JsonOptions);
            File.WriteAllBytes(path, ProtectedData.Protect(plain, EntitlementCacheEntropy, DataProtectionScope.CurrentUser));
        }
        catch { }
    }
    /// <summary>
    /// Any failure, including a missing file, unreadable protection or bad JSON, yields null, as if
    /// no cache existed.
    /// </summary>
    private static PribeVoCloudBackupEntitlement? ReadEntitlementCache(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            var bytes = ProtectedData.Unprotect(File.ReadAllBytes(path), EntitlementCacheEntropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<PribeVoCloudBackupEntitlement>(bytes, JsonOptions);
        }
        catch { return null; }
    }
    /// <summary>
    /// Always denies create and restore. It keeps the cached status only when the cache says it is
    /// enabled and has not expired, and a cache without an expiry counts as fresh. For example, an
    /// enabled cache that expired yesterday reports "Unavailable" but still copies its quota and
    /// usage.
    /// </summary>
    private static PribeVoCloudBackupEntitlement Unavailable(string message, PribeVoCloudBackupEntitlement? cached = null)
    {
        var cacheIsFresh = cached?.ExpiresOnUtc is not { } expiry || expiry.ToUniversalTime() > DateTime.UtcNow;
        var knownEnabled = cached?.IsKnownEnabled == true && cacheIsFresh;
        return new(false, message, knownEnabled ? cached!.Status : "Unavailable", false, false, cached?.ExpiresOnUtc, cached?.StorageQuotaBytes ?? 0, cached?.StorageUsedBytes ?? 0, cached?.RetentionLimit ?? 0, knownEnabled, IsEntitlementUnavailable: true);
    }

    private sealed record ValidatedPackage(string DatabasePath, IReadOnlyList<string> SettingPaths);

    private sealed record PortableRecoveryManifest(
        int Version,
        string PackageKind,
        string PackageId,
        string BackupId,
        string CustomerId,
        string? LicenseId,
        string ProductCode,
        string AppVersion,
        IReadOnlyList<string> AcademicYears,
        DateTime CreatedOnUtc,
        DateTime? CompletedOnUtc,
        DateTime ExportedOnUtc,
        string CiphertextEntry,
        long CiphertextSizeBytes,
        string CiphertextSha256,
        string SignatureAlgorithm,
        string RecoveryToken);

    /// <summary>
    /// Holds the parsed manifest with the ciphertext's own measured size and hash, both checked
    /// against the server authorization during import.
    /// </summary>
    private sealed record PortableRecoveryPackage(
        PortableRecoveryManifest Manifest,
        string CiphertextPath,
        long CiphertextSizeBytes,
        string CiphertextSha256);

    /// <summary>
    /// Carries an error code that the import method returns alongside the message.
    /// </summary>
    private sealed class RecoveryPackageException : Exception
    {
        public RecoveryPackageException(string errorCode, string message, Exception? innerException = null)
            : base(message, innerException) => ErrorCode = errorCode;
        public string ErrorCode { get; }
    }

    /// <summary>
    /// The trailing defaults let version-1 records, which have no server fields, deserialize as not
    /// server-authorized.
    /// </summary>
    private sealed record PendingRestoreAuthorization(int Version, string ProductCode, string MachineCode, string LicenseId, string LicenseKeySha256,
        int AuthorizedUserId, string AuthorizedUserName, DateTime AuthorizedOnUtc, string DatabaseSha256, Dictionary<string, string> SettingsSha256,
        bool ServerAuthorizedRestoreOnly = false, DateTime? ServerAuthorizationExpiresOnUtc = null);
}
