/*
 * Checks an uploaded document capture in a fixed order: size, then leading signature bytes, then
 * declared content type, then SHA-256 digest. It returns the first rule that fails as an error
 * code. DetectFormat maps the signature to PNG or JPEG, and the normalizers make header-style type
 * and digest strings comparable.
 */
using System;
using System.Security.Cryptography;

namespace PribeVo.Core.Services;

public static class MobileDocumentCaptureFilePolicy
{
    /// <summary>
    /// 15 MiB, or 15,728,640 bytes.
    /// </summary>
    public const long MaxBytes = 15L * 1024 * 1024;

    private sealed record MobileDocumentImageFormat(string Extension, string ContentType);

    public static MobileDocumentCaptureValidation Validate(
        ReadOnlySpan<byte> signature,
        long length,
        string contentType,
        string expectedSha256,
        string actualSha256)
    {
        if (length <= 0 || length > MaxBytes)
        {
            return MobileDocumentCaptureValidation.Invalid("invalid_length");
        }

        // "image/JPEG; charset=binary" becomes "image/jpeg" here.
        var normalizedContentType = NormalizeContentType(contentType);
        var format = DetectFormat(signature);
        if (format is null)
        {
            return MobileDocumentCaptureValidation.Invalid("invalid_signature");
        }

        if (!string.Equals(normalizedContentType, format.ContentType, StringComparison.OrdinalIgnoreCase))
        {
            return MobileDocumentCaptureValidation.Invalid("mime_mismatch");
        }

        var expected = NormalizeSha256(expectedSha256);
        // A non-hex input normalizes to empty and fails the length test. That test runs first, so
        // Convert.FromHexString only ever receives 64 hex characters.
        var actual = NormalizeSha256(actualSha256);
        // Compare the canonical 256-bit digests without allowing message shape to change branching.
        if (expected.Length != 64
            || actual.Length != 64
            || !CryptographicOperations.FixedTimeEquals(Convert.FromHexString(expected), Convert.FromHexString(actual)))
        {
            return MobileDocumentCaptureValidation.Invalid("hash_mismatch");
        }

        // Extension and content type come from the detected signature, not from the caller's
        // header.
        return new MobileDocumentCaptureValidation(true, string.Empty, format.Extension, format.ContentType);
    }

    /// <summary>
    /// Accepts a bare or quoted digest, optionally prefixed with "sha256=" or "sha256-" in any
    /// case. It returns upper-case hex, or empty when any character left is not hex.
    /// </summary>
    public static string NormalizeSha256(string? value)
    {
        var normalized = (value ?? string.Empty).Trim().Trim('"');
        if (normalized.StartsWith("sha256=", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[7..];
        }
        else if (normalized.StartsWith("sha256-", StringComparison.OrdinalIgnoreCase))
        {
            normalized = normalized[7..];
        }

        return normalized.All(Uri.IsHexDigit)
            ? normalized.ToUpperInvariant()
            : string.Empty;
    }

    private static string NormalizeContentType(string? value)
    {
        return (value ?? string.Empty)
            .Split(';', 2)[0]
            .Trim()
            .ToLowerInvariant();
    }

    /// <summary>
    /// Input too short for either signature matches neither and yields null.
    /// </summary>
    private static MobileDocumentImageFormat? DetectFormat(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length >= 8
            && bytes.Slice(0, 8).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }))
        {
            return new MobileDocumentImageFormat(".png", "image/png");
        }

        if (bytes.Length >= 3 && bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
        {
            return new MobileDocumentImageFormat(".jpg", "image/jpeg");
        }

        return null;
    }
}
