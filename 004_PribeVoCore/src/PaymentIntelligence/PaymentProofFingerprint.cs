/*
 * Produces a SHA-256 file fingerprint as an uppercase hex string, from either a byte span or a
 * stream.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace PribeVo.Core.PaymentIntelligence;

public static class PaymentProofFingerprint
{
    public static string ComputeSha256(ReadOnlySpan<byte> bytes) =>
        Convert.ToHexString(SHA256.HashData(bytes));

    /// <summary>
    /// Hashes from the stream's current position to its end and does not dispose the stream.
    /// </summary>
    public static string ComputeSha256(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
