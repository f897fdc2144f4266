using System.Security.Cryptography;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

/// <summary>
/// Proves that a staged copy is still the document the phone declared: a file directly inside the
/// incoming folder, of the declared length, whose SHA-256 matches.
/// </summary>
internal static class MobileDocumentCaptureLocalReceiptPolicy
{
    public static MobileDocumentCaptureLocalReceipt Validate(
        string? localPath,
        string incomingDirectory,
        long expectedLength,
        string? expectedSha256)
    {
        var expected = MobileDocumentCaptureFilePolicy.NormalizeSha256(expectedSha256);
        if (string.IsNullOrWhiteSpace(localPath) || expected.Length != 64)
            return MobileDocumentCaptureLocalReceipt.Invalid("local_receipt_missing");
        try
        {
            var fullPath = Path.GetFullPath(localPath);
            // Only a file directly in the incoming folder counts, so a path the journal was made to
            // point elsewhere is never read, kept or deleted as a capture.
            if (!string.Equals(Path.GetDirectoryName(fullPath), Path.GetFullPath(incomingDirectory).TrimEnd(Path.DirectorySeparatorChar),
                    StringComparison.OrdinalIgnoreCase))
                return MobileDocumentCaptureLocalReceipt.Invalid("local_receipt_outside");
            var file = new FileInfo(fullPath);
            if (!file.Exists)
                return MobileDocumentCaptureLocalReceipt.Invalid("local_receipt_missing");
            if (file.Length != expectedLength)
                return MobileDocumentCaptureLocalReceipt.Invalid("local_receipt_mismatch");
            using var stream = file.OpenRead();
            var actual = Convert.ToHexString(SHA256.HashData(stream));
            return string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)
                ? new MobileDocumentCaptureLocalReceipt(true, string.Empty, fullPath, expected)
                : MobileDocumentCaptureLocalReceipt.Invalid("local_receipt_mismatch");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            return MobileDocumentCaptureLocalReceipt.Invalid("local_receipt_unreadable");
        }
    }
}
