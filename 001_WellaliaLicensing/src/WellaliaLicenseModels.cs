namespace Wellalia.Licensing;

/// <summary>
/// Message is a text key (LicenseMissing, LicenseInvalid, LicenseExpired, LicenseKeyRequired) for a
/// local refusal, the server's own text for an online one, and empty when the licence is valid.
/// License is the signed payload whenever its signature verified, even if the licence is refused
/// for another reason; it is null for a missing, unsigned or tampered licence.
/// </summary>
public sealed record WellaliaLicenseValidationResult(
    bool IsValid,
    string Message,
    WellaliaLicensePayload? License,
    WellaliaOnlineLicenseFailureReason FailureReason = WellaliaOnlineLicenseFailureReason.None);

/// <summary>
/// The signed content of a licence. MachineCode binds it to one computer; a null ExpiresOnUtc
/// never expires.
/// </summary>
public sealed record WellaliaLicensePayload(
    string LicenseId,
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    string CustomerName,
    string CustomerEmail,
    string? Edition,
    DateTime IssuedOnUtc,
    DateTime? ExpiresOnUtc,
    string? ManagementMode = null,
    bool? RequireOnlineCheck = null);

/// <summary>
/// Payload is the base64 of the payload's UTF-8 JSON; Signature is the base64 RSA-PSS SHA-256
/// signature of those bytes, made with the key named by KeyId.
/// </summary>
public sealed record WellaliaSignedLicenseFile(
    string KeyId,
    string Payload,
    string Signature);

/// <summary>
/// The installed licence file under the data folder. The App reads activationKey from it.
/// </summary>
public sealed record WellaliaInstalledLicense(
    string ActivationKey,
    WellaliaSignedLicenseFile? LicenseFile,
    DateTime InstalledOnUtc);

/// <summary>
/// What the server says when it refuses a request (any non-success HTTP status). Metadata may
/// carry a "reason" code for the classifier.
/// </summary>
public sealed record WellaliaServerRefusal(
    string Message,
    IReadOnlyDictionary<string, string>? Metadata = null);

public enum WellaliaOnlineLicenseFailureReason
{
    None,
    Banned,
    Revoked,
    Expired,
    MachineMismatch,
    NotFound,
    RateLimited,
    ServerUnavailable
}

public static class WellaliaOnlineFailureClassifier
{
    /// <summary>
    /// A "reason" (or "failureReason") code in Metadata wins; without one the message is searched
    /// for the same words. Nothing recognised gives None.
    /// </summary>
    public static WellaliaOnlineLicenseFailureReason Classify(string? message, IReadOnlyDictionary<string, string>? metadata)
    {
        string? code = null;
        if (metadata is not null && !metadata.TryGetValue("reason", out code))
        {
            metadata.TryGetValue("failureReason", out code);
        }

        return FromText(code) is var fromCode and not WellaliaOnlineLicenseFailureReason.None
            ? fromCode
            : FromText(message);
    }

    private static WellaliaOnlineLicenseFailureReason FromText(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return WellaliaOnlineLicenseFailureReason.None;
        }

        // Spaces, dashes and underscores are dropped, so "not_found", "Not found" and "NotFound"
        // read the same.
        var t = new string(text.Where(char.IsLetter).ToArray()).ToLowerInvariant();
        return t.Contains("banned") ? WellaliaOnlineLicenseFailureReason.Banned
            : t.Contains("revoked") ? WellaliaOnlineLicenseFailureReason.Revoked
            : t.Contains("expired") ? WellaliaOnlineLicenseFailureReason.Expired
            : t.Contains("machinemismatch") || t.Contains("anothermachine") || t.Contains("anotherdevice") ? WellaliaOnlineLicenseFailureReason.MachineMismatch
            : t.Contains("notfound") || t.Contains("unknownkey") ? WellaliaOnlineLicenseFailureReason.NotFound
            : t.Contains("ratelimited") || t.Contains("toomany") ? WellaliaOnlineLicenseFailureReason.RateLimited
            : t.Contains("unavailable") ? WellaliaOnlineLicenseFailureReason.ServerUnavailable
            : WellaliaOnlineLicenseFailureReason.None;
    }
}

/// <summary>
/// Answer to a status request. A renewed licence comes back as LicenseFile.
/// </summary>
public sealed record WellaliaOnlineLicenseStatusResponse(
    bool IsValid,
    string Message,
    WellaliaSignedLicenseFile? LicenseFile,
    DateTime? ExpiresOnUtc,
    IReadOnlyDictionary<string, string>? Metadata = null);

/// <summary>
/// Registers this device for the installed licence; the answer is a new WellaliaDeviceSession
/// with a new DeviceCredential.
/// </summary>
public sealed record WellaliaDeviceRegistrationRequest(
    string ProductCode,
    string AppVersion,
    string LicenseKey,
    string MachineCode,
    string LicenseId,
    DateTime RequestedOnUtc,
    string Nonce);

public sealed record WellaliaTrialAccountRequest(
    string ProductCode,
    string ProductName,
    string AppVersion,
    string MachineCode,
    string FullName,
    string Email,
    string Password,
    string Phone,
    string Country,
    string Language,
    DateTime RequestedOnUtc,
    string Nonce);

public sealed record WellaliaTrialAccountResponse(
    bool IsCreated,
    string Message,
    string LicenseKey,
    bool RequiresEmailVerification,
    string? VerificationCodeForTesting = null);

public sealed record WellaliaAppAdminRecoveryRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    string AdminUserName,
    string AdminDisplayName,
    string Reason,
    string Language,
    DateTime RequestedOnUtc,
    string Nonce);

/// <summary>
/// RetryAfterSeconds is set when the server asks the App to wait before another request.
/// </summary>
public sealed record WellaliaAppAdminRecoveryResponse(
    bool IsAccepted,
    string Message,
    int? RetryAfterSeconds = null);

public sealed record WellaliaAppAdminRecoveryApplyRequest(
    string ProductCode,
    string LicenseKey,
    string MachineCode,
    string AdminUserName,
    string Code,
    DateTime RequestedOnUtc,
    string Nonce);

public sealed record WellaliaAppAdminRecoveryApplyResponse(
    bool IsApplied,
    string Message);

public sealed record WellaliaUpdateCheckRequest(
    string ProductCode,
    string AppVersion,
    string Channel,
    string MachineCode,
    string LicenseKey,
    DateTime RequestedOnUtc,
    string Nonce);

/// <summary>
/// IsAuthorityReachable is false when the server could not be asked at all, so the startup gate
/// can tell "no update" from "unknown".
/// </summary>
public sealed record WellaliaUpdateCheckResult(
    bool UpdateAvailable,
    WellaliaReleaseManifest? Release,
    string Message,
    bool IsAuthorityReachable = true);

/// <summary>
/// Signature is the base64 RSA-PSS SHA-256 signature of the installer's bytes, made with the
/// release key named by SignatureKeyId. DownloadUrl may be relative to the endpoint.
/// </summary>
public sealed record WellaliaReleaseManifest(
    string Version,
    string? FileName,
    long FileSize,
    string DownloadUrl,
    string Sha256,
    string Signature,
    string SignatureKeyId,
    bool IsMandatory = false,
    string? ReleaseNotes = null,
    string? ReleaseNotesArabic = null,
    string? ReleaseNotesFrench = null,
    string? ReleaseNotesEnglish = null);

public sealed record WellaliaReleaseDownloadProgress(
    long BytesReceived,
    long? TotalBytes);

/// <summary>
/// FilePath is set only when the installer was downloaded and its signature verified.
/// </summary>
public sealed record WellaliaReleaseDownloadResult(
    bool IsDownloaded,
    string Message,
    string? FilePath);
