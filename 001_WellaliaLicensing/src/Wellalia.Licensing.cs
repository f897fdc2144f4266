/*
 * Declares immutable positional records for licensing messages: a request and reply for deleting a
 * cloud backup, a reply authorizing a backup import, and a request exchanging a device credential
 * for a session, plus that session. Being records, instances with equal field values compare
 * equal.
 */
using System;
using System.Collections.Concurrent;
using System.Net.Http;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Win32;

namespace Wellalia.Licensing;

public sealed record WellaliaCloudBackupDeleteRequest(
   string ProductCode,
   string LicenseKey,
   string MachineCode,
   string BackupId,
   DateTime RequestedOnUtc,
   string Nonce);

public sealed record WellaliaCloudBackupDeleteResponse(
   bool IsDeleted,
   string Message);

/// <summary>
/// A null AuthorizationExpiresOnUtc means the reply carries no expiry time.
/// </summary>
public sealed record WellaliaCloudBackupImportAuthorizeResponse(
   bool IsAuthorized,
   string Message,
   string DataKeyBase64,
   string CiphertextSha256,
   long CiphertextSizeBytes,
   DateTime? AuthorizationExpiresOnUtc,
   WellaliaCloudBackupSummary Backup);

public sealed record WellaliaDeviceSessionExchangeRequest(
   string ProductCode,
   string LicenseKey,
   string MachineCode,
   string DeviceCredential,
   DateTime RequestedOnUtc,
   string Nonce);

/// <summary>
/// A null ExpiresOnUtc means the session carries no expiry time.
/// </summary>
public sealed record WellaliaDeviceSession(
   string ProductCode,
   string MachineCode,
   string LicenseId,
   string LicenseKeySha256,
   string DeviceCredential,
   string Token,
   DateTime? ExpiresOnUtc);
