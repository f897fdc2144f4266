/*
 * Holds the private data shapes the capture service reads and writes: a page of capture items with
 * its paging hints, the items and their content metadata, a batch acknowledgement, and a cloud OCR
 * result. A page turns its hints into a MobileDocumentCaptureCursor for the next request. Each
 * item is checked and normalized into a MobileDocumentCaptureItem by ToModel, for items belonging
 * to a given member and mobile session, or by ToInboxModel, for batched items sent from mobile.
 * Both return null for an item that fails any check, so callers can filter it out instead of
 * catching an exception.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.App.Services;

internal sealed partial class PribeVoMobileDocumentCaptureService
    : IDisposable
{
    /// <summary>
    /// Acknowledges a batch by pairing each item Id with its Sha256, so each entry names one exact
    /// piece of content.
    /// </summary>
    private sealed record DesktopDocumentCaptureBatchAcknowledgementDto(
        IReadOnlyList<DesktopDocumentCaptureBatchAcknowledgementItemDto>
            Items);

    private sealed record DesktopDocumentCaptureBatchAcknowledgementItemDto(
        string Id,
        string Sha256);

    /// <summary>
    /// One page of capture items plus the hints for fetching the page after it.
    /// </summary>
    private sealed class DocumentCapturePageDto
    {
        public DateTime? ServerTimeUtc { get; init; }
        public bool HasMore { get; init; }
        public bool ReplaySafe { get; init; }
        public DateTime? NextAfter { get; init; }
        public string? NextAfterId { get; init; }

        /// <summary>
        /// Prefers the page's own NextAfter/NextAfterId pair, but only when the time is not default
        /// and the id is not blank. Otherwise it falls back to the last usable item, and returns
        /// null when there is none. For example, NextAfter set but NextAfterId blank still falls
        /// through to the items.
        /// </summary>
        public MobileDocumentCaptureCursor? ToCursor()
        {
            if (NextAfter is DateTime nextAfter &&
                nextAfter != default &&
                !string.IsNullOrWhiteSpace(NextAfterId))
            {
                // ToUniversalTime treats an Unspecified-kind time as local before converting, so
                // the cursor is always in UTC form.
                return new MobileDocumentCaptureCursor(
                    nextAfter.ToUniversalTime(),
                    NextAfterId.Trim());
            }

            // Searching from the end skips items with no timestamp or a blank Id, so a malformed
            // trailing item does not clear the cursor.
            var last = Items.LastOrDefault(item =>
                item.UpdatedOnUtc != default &&
                !string.IsNullOrWhiteSpace(item.Id));

            return last is null
                ? null
                : new MobileDocumentCaptureCursor(
                    last.UpdatedOnUtc.ToUniversalTime(),
                    last.Id.Trim());
        }

        public IReadOnlyList<DocumentCaptureItemDto> Items { get; init; } =
            Array.Empty<DocumentCaptureItemDto>();
    }

    private sealed class DocumentCaptureItemDto
    {
        public string Id { get; init; } = string.Empty;
        public string Status { get; init; } = string.Empty;
        public string? BatchId { get; init; }
        /// <summary>
        /// Position within a batch, counted from 1; it is checked against ItemCount only when
        /// BatchId is set.
        /// </summary>
        public int ItemIndex { get; init; }
        public int ItemCount { get; init; }
        public string? MemberId { get; init; }
        /// <summary>
        /// The member the capture is destined for; see MobileDocumentRouteSelectionPolicy.
        /// </summary>
        public string? DestinationMemberId { get; init; }
        /// <summary>
        /// ToModel also maps a blank Origin to "desktop" and lowercases any other value.
        /// </summary>
        public string Origin { get; init; } = "desktop";
        public string MobileSessionId { get; init; } = string.Empty;
        public string? OriginPrincipalType { get; init; }
        public string? OriginPrincipalId { get; init; }
        public DateTime CreatedOnUtc { get; init; }
        public DateTime? ReadyOnUtc { get; init; }
        public DateTime UpdatedOnUtc { get; init; }
        public DateTime ExpiresOnUtc { get; init; }
        public string? DeviceLabel { get; init; }
        public string? OriginMemberDisplayName { get; init; }
        public string? OriginDeviceLabel { get; init; }
        public string? OriginPlatform { get; init; }
        public DocumentCaptureContentDto? Content { get; init; }

        /// <summary>
        /// Accepts the item only if its MemberId and MobileSessionId match the arguments, ignoring
        /// case. The content must be 1 to 15,728,640 bytes (15 * 1024 * 1024), have a hash that
        /// normalizes to 64 characters, and be exactly "image/jpeg" or "image/png", compared
        /// case-sensitively.
        /// </summary>
        public MobileDocumentCaptureItem? ToModel(
            string memberId,
            string mobileSessionId)
        {
            // && binds tighter than ||, so the two content-type comparisons form one clause,
            // rejecting any type other than those two. Index limits apply only to batched items:
            // BatchId "b1" with ItemIndex 3 and ItemCount 2 returns null, while an item without a
            // batch skips those limits.
            if (string.IsNullOrWhiteSpace(Id) ||
                ExpiresOnUtc == default ||
                Content is null ||
                !string.Equals(
                    MemberId,
                    memberId,
                    StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(
                    MobileSessionId,
                    mobileSessionId,
                    StringComparison.OrdinalIgnoreCase) ||
                Content.SizeBytes <= 0 ||
                Content.SizeBytes > 15 * 1024 * 1024 ||
                MobileDocumentCaptureFilePolicy.NormalizeSha256(
                    Content.Sha256).Length != 64 ||
                Content.ContentType != "image/jpeg" &&
                Content.ContentType != "image/png" ||
                string.IsNullOrWhiteSpace(memberId) ||
                string.IsNullOrWhiteSpace(mobileSessionId) ||
                (!string.IsNullOrWhiteSpace(BatchId) &&
                 (ItemIndex < 1 ||
                  ItemIndex > 12 ||
                  ItemCount < 1 ||
                  ItemCount > 12 ||
                  ItemIndex > ItemCount)))
            {
                return null;
            }
            // Fills gaps with defaults: a blank DeviceLabel becomes "PribeVo Mobile", and a blank
            // origin device label falls back to DeviceLabel first. Zero or negative index/count
            // become 1, the principal type becomes "team_member", and the principal id becomes the
            // trimmed memberId. memberId and mobileSessionId themselves are passed on as given.
            return new MobileDocumentCaptureItem(
                Id.Trim(),
                Status.Trim(),
                CreatedOnUtc,
                ReadyOnUtc,
                ExpiresOnUtc,
                Content.ContentType,
                Content.SizeBytes,
                MobileDocumentCaptureFilePolicy.NormalizeSha256(
                    Content.Sha256),
                string.IsNullOrWhiteSpace(DeviceLabel)
                    ? "PribeVo Mobile"
                    : DeviceLabel.Trim(),
                memberId,
                mobileSessionId,
                string.IsNullOrWhiteSpace(Origin)
                    ? "desktop"
                    : Origin.Trim().ToLowerInvariant(),
                string.IsNullOrWhiteSpace(BatchId)
                    ? string.Empty
                    : BatchId.Trim(),
                ItemIndex > 0 ? ItemIndex : 1,
                ItemCount > 0 ? ItemCount : 1,
                string.IsNullOrWhiteSpace(OriginMemberDisplayName)
                    ? string.Empty
                    : OriginMemberDisplayName.Trim(),
                string.IsNullOrWhiteSpace(OriginDeviceLabel)
                    ? string.IsNullOrWhiteSpace(DeviceLabel)
                      ? "PribeVo Mobile"
                      : DeviceLabel.Trim()
                    : OriginDeviceLabel.Trim(),
                string.IsNullOrWhiteSpace(OriginPlatform)
                    ? string.Empty
                    : OriginPlatform.Trim(),
                string.IsNullOrWhiteSpace(OriginPrincipalType)
                    ? "team_member" : OriginPrincipalType.Trim().ToLowerInvariant(),
                string.IsNullOrWhiteSpace(OriginPrincipalId)
                    ? memberId.Trim() : OriginPrincipalId.Trim());
        }


        /// <summary>
        /// Accepts only items with origin "mobile" and a BatchId, so the batch index limits of 1 to
        /// 12 always apply. It does not compare against a caller's member or session. Instead, the
        /// origin principal, member and session are validated together by
        /// MobileAccessRoutingPolicy, and content gets the same size, hash and type checks as
        /// ToModel.
        /// </summary>
        public MobileDocumentCaptureItem? ToInboxModel()
        {
            if (string.IsNullOrWhiteSpace(Id)
                || ExpiresOnUtc == default
                || Content is null
                || !string.Equals(
                    Origin, "mobile", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(BatchId)
                || !PribeVo.Core.Services.MobileAccessRoutingPolicy
                    .IsValidDocumentCaptureInboxOrigin(
                        OriginPrincipalType, OriginPrincipalId,
                        MemberId, MobileSessionId)
                || ItemIndex < 1
                || ItemIndex > 12
                || ItemCount < 1
                || ItemCount > 12
                || ItemIndex > ItemCount
                || Content.SizeBytes <= 0
                || Content.SizeBytes > 15 * 1024 * 1024
                || MobileDocumentCaptureFilePolicy.NormalizeSha256(
                    Content.Sha256).Length != 64
                || Content.ContentType != "image/jpeg"
                    && Content.ContentType != "image/png")
            {
                return null;
            }

            // The device-label argument here prefers OriginDeviceLabel, unlike ToModel. A null
            // MemberId becomes an empty string, and index and count pass through unchanged because
            // the checks above already bounded them.
            return new MobileDocumentCaptureItem(
                Id.Trim(), Status.Trim(), CreatedOnUtc, ReadyOnUtc, ExpiresOnUtc,
                Content.ContentType, Content.SizeBytes,
                MobileDocumentCaptureFilePolicy.NormalizeSha256(
                    Content.Sha256),
                string.IsNullOrWhiteSpace(OriginDeviceLabel)
                    ? string.IsNullOrWhiteSpace(DeviceLabel)
                        ? "PribeVo Mobile"
                        : DeviceLabel.Trim()
                    : OriginDeviceLabel.Trim(),
                (MemberId ?? string.Empty).Trim(),
                MobileSessionId.Trim(), "mobile", BatchId.Trim(),
                ItemIndex, ItemCount,
                string.IsNullOrWhiteSpace(OriginMemberDisplayName)
                    ? string.Empty : OriginMemberDisplayName.Trim(),
                string.IsNullOrWhiteSpace(OriginDeviceLabel)
                    ? string.IsNullOrWhiteSpace(DeviceLabel)
                        ? "PribeVo Mobile"
                        : DeviceLabel.Trim()
                    : OriginDeviceLabel.Trim(),
                string.IsNullOrWhiteSpace(OriginPlatform)
                    ? string.Empty : OriginPlatform.Trim(),
                OriginPrincipalType!.Trim().ToLowerInvariant(),
                OriginPrincipalId!.Trim());
        }
    }

    /// <summary>
    /// Metadata for an item's stored content. Sha256 is normalized by
    /// MobileDocumentCaptureFilePolicy before its length is checked or kept.
    /// </summary>
    private sealed class DocumentCaptureContentDto
    {
        public string ContentType { get; init; } = string.Empty;
        public long SizeBytes { get; init; }
        public string Sha256 { get; init; } = string.Empty;
    }

    /// <summary>
    /// Result of a cloud OCR attempt: the recognized text with its mean confidence, a remaining
    /// count, and an optional billing month and fallback reason.
    /// </summary>
    private sealed class CloudOcrRecoveryDto
    {
        public bool CloudUsed { get; init; }
        public string Text { get; init; } = string.Empty;
        public double MeanConfidence { get; init; }
        public int Remaining { get; init; }
        public string? BillingMonth { get; init; }
        public string? FallbackReason { get; init; }
    }
}
