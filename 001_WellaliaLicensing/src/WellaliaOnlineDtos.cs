/*
 * Records for data exchanged with the licensing website: activation requests and responses,
 * licence status requests and email delivery status. The activation response has no stored failure
 * reason; it works one out from its own message and metadata, and its banned flag follows from
 * that reason.
 */
using System;
using System.Collections.Generic;

namespace Wellalia.Licensing;

/// <summary>
/// Status returned when the app asks the website whether a licence activation is in a terminal state (e.g. login email was delivered).
/// </summary>
public sealed record WellaliaEmailDeliveryStatusResponse(
    bool IsFound,
    string Status,
    DateTime UpdatedOnUtc,
    bool IsTerminal);

public sealed record WellaliaOnlineActivationRequest(
    string ProductCode,
    string ProductName,
    string AppVersion,
    string MachineCode,
    string LicenseKey,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string> Metadata);

public sealed record WellaliaOnlineActivationResponse(
    bool IsActivated,
    string Message,
    WellaliaSignedLicenseFile LicenseFile,
    string SerialKey,
    string LicenseKey,
    DateTime? ExpiresOnUtc,
    IReadOnlyDictionary<string, string> Metadata)
{
    /// <summary>
    /// This is computed again from Message and Metadata on every read, with nothing cached.
    /// </summary>
    public WellaliaOnlineLicenseFailureReason FailureReason =>
        WellaliaOnlineFailureClassifier.Classify(Message, Metadata);

    /// <summary>
    /// This is true only when the classifier returns Banned.
    /// </summary>
    public bool IsBanned => FailureReason == WellaliaOnlineLicenseFailureReason.Banned;
}

/// <summary>
/// Metadata defaults to null, so callers may leave it out, unlike the activation request where it
/// must be given.
/// </summary>
public sealed record WellaliaOnlineLicenseStatusRequest(
    string ProductCode,
    string AppVersion,
    string MachineCode,
    string LicenseKey,
    DateTime RequestedOnUtc,
    string Nonce,
    IReadOnlyDictionary<string, string>? Metadata = null);
