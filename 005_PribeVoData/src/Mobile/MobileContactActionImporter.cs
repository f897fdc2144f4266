/*
 * Imports a single contact action sent from the mobile app, and a repeated action id returns its
 * first result instead of being applied again. It first looks for a stored receipt with the same
 * external action id and replays that receipt's disposition, id and reason. For a new action it
 * validates the payload and then finds the candidate by encoding every student id and comparing
 * each with the submitted opaque id. Inside one transaction it writes a call log (only for a valid
 * action with exactly one matching student), a receipt and an audit entry. Rejected actions also
 * get a receipt, so resending them returns the same rejection.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using PribeVo.Core.Models;
using PribeVo.Core.Services;

namespace PribeVo.Data.Mobile;

/// <summary>
/// Applies each submitted mobile contact action once and records both the contact log and its audit entry.
/// </summary>
public sealed class MobileContactActionImporter
{
    /// <summary>
    /// Ordinal matching is case-sensitive, so "SMS" does not count as the channel code "sms".
    /// </summary>
    private static readonly StringComparer CodeComparer = StringComparer.Ordinal;
    private static readonly HashSet<string> Channels = new(["call", "sms", "whatsapp", "whatsapp_call"], CodeComparer);
    private static readonly HashSet<string> Outcomes = new([
        "initiated",
        "contacted",
        "no_answer",
        "busy",
        "unavailable",
        "message_sent",
        "follow_up_required"], CodeComparer);

    private readonly IAppDbContextFactory _dbContextFactory;

    public MobileContactActionImporter(IAppDbContextFactory dbContextFactory)
    {
        _dbContextFactory = dbContextFactory;
    }

    public async Task<MobileContactImportResult> ApplyAsync(
        MobileContactInboxAction action,
        string currentSnapshotId,
        Func<int, string> encodeCandidateId,
        MobileContactImportActor actor,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        ArgumentNullException.ThrowIfNull(encodeCandidateId);

        await using var db = _dbContextFactory.CreateDbContext();
        // SingleOrDefaultAsync throws if more than one receipt has the same external id, so that
        // id is treated as unique.
        var existing = await db.MobileContactActionReceipts
            .AsNoTracking()
            .SingleOrDefaultAsync(item => item.ExternalActionId == action.ActionId, cancellationToken)
            .ConfigureAwait(false);
        if (existing is not null)
        {
            // The last argument is false because a replay never creates a new call log.
            return new MobileContactImportResult(existing.Disposition, existing.Id.ToString(CultureInfo.InvariantCulture), existing.RejectionReason, false);
        }

        var validationReason = Validate(action, currentSnapshotId);
        int? studentId = null;
        if (validationReason is null)
        {
            // Every student id is loaded into memory and encoded one by one, so the work grows
            // with the number of students.
            var ids = await db.Students.AsNoTracking().Select(student => student.Id).ToListAsync(cancellationToken).ConfigureAwait(false);
            // Taking two matches is enough to tell a unique candidate from an ambiguous one
            // without encoding the rest.
            var matches = ids.Where(id => string.Equals(encodeCandidateId(id), action.CandidateId, StringComparison.Ordinal)).Take(2).ToArray();
            validationReason = matches.Length switch
            {
                0 => "candidate_not_found",
                1 => null,
                _ => "candidate_identity_ambiguous"
            };
            // The student id stays null for any rejection, so no call log is written below.
            studentId = matches.Length == 1 ? matches[0] : null;
        }

        // The transaction makes the call log, receipt and audit entry commit or roll back
        // together.
        await using var transaction = await db.Database.BeginTransactionAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            CandidateCallLog? log = null;
            var disposition = validationReason is null ? "applied" : "rejected";
            if (studentId is { } resolvedStudentId)
            {
                // SingleAsync throws if the student row has gone since the id lookup, and the
                // catch block then rolls everything back.
                var phone = await db.Students.AsNoTracking()
                    .Where(student => student.Id == resolvedStudentId)
                    .Select(student => student.Phone)
                    .SingleAsync(cancellationToken)
                    .ConfigureAwait(false);
                // A device label such as "Tab 3" gives the Operator "PribeVo Mobile · Tab 3". The
                // "whatsapp_call" channel falls to the default arm and is logged as "Call".
                log = new CandidateCallLog
                {
                    StudentId = resolvedStudentId,
                    CalledAt = AlgeriaBusinessTime.FromUtc(action.ContactedOnUtc),
                    PhoneNumber = phone ?? string.Empty,
                    Operator = string.IsNullOrWhiteSpace(action.SourceDeviceLabel) ? "PribeVo Mobile" : $"PribeVo Mobile · {Bound(action.SourceDeviceLabel, 120)}",
                    ContactType = action.Channel switch
                    {
                        "sms" => "SMS",
                        "whatsapp" => "WhatsApp",
                        _ => "Call"
                    },
                    Result = action.Outcome,
                    Notes = Bound(action.Note, 1000)
                };
                db.CandidateCallLogs.Add(log);
                // This first save gives the log its Id, which the receipt and the audit entry then
                // reference within the same transaction.
                await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            }

            // The receipt is written for both applied and rejected actions, and the replay check
            // at the top relies on it.
            var receipt = new MobileContactActionReceipt
            {
                ExternalActionId = action.ActionId,
                ServerSequence = action.ServerSequence,
                CandidateCallLogId = log?.Id,
                SourceSnapshotId = action.SourceSnapshotId,
                CandidateOpaqueId = action.CandidateId,
                PortalAccountReference = Bound(action.PortalAccountReference, 160),
                ActorDisplayName = Bound(action.ActorDisplayName, 160),
                SourceMobileSessionReference = Bound(action.SourceMobileSessionReference, 160),
                SourceDeviceLabel = Bound(action.SourceDeviceLabel, 160),
                SourcePlatform = Bound(action.SourcePlatform, 80),
                Channel = action.Channel,
                Outcome = action.Outcome,
                FollowUpOnUtc = action.FollowUpOnUtc is { } followUp ? EnsureUtc(followUp) : null,
                RecordedOnUtc = EnsureUtc(action.RecordedOnUtc),
                Disposition = disposition,
                RejectionReason = validationReason ?? string.Empty,
                AppliedAtUtc = DateTime.UtcNow
            };
            db.MobileContactActionReceipts.Add(receipt);
            db.AuditLogs.Add(new AuditLog
            {
                CreatedAt = AlgeriaBusinessTime.LocalNow,
                UserId = actor.UserId,
                UserName = Bound(actor.UserName, 120),
                UserDisplayName = Bound(actor.UserDisplayName, 160),
                ActionKey = disposition == "applied" ? "mobile_contact_imported" : "mobile_contact_rejected",
                ModuleKey = "contact_records",
                EntityId = log?.Id,
                Subject = action.ActionId,
                Details = disposition == "applied"
                    ? $"Source=mobile; Channel={action.Channel}; Outcome={action.Outcome}; Device={Bound(action.SourceDeviceLabel, 80)}; FollowUpUtc={action.FollowUpOnUtc:O}"
                    : $"Source=mobile; Rejection={validationReason}"
            });

            // This second save writes the receipt and audit entry, and nothing becomes permanent
            // until the commit.
            await db.SaveChangesAsync(cancellationToken).ConfigureAwait(false);
            await transaction.CommitAsync(cancellationToken).ConfigureAwait(false);
            // The last flag is true only when this call added a new call log.
            return new MobileContactImportResult(disposition, receipt.Id.ToString(CultureInfo.InvariantCulture), validationReason ?? string.Empty, log is not null);
        }
        catch
        {
            // CancellationToken.None lets the rollback still run when the failure came from
            // cancellation.
            await transaction.RollbackAsync(CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// Returns null when the action is acceptable, otherwise a reason code. Field shape is checked
    /// first, then the snapshot id, then whether channel and outcome fit together, then the contact
    /// time, then the follow-up date.
    /// </summary>
    private static string? Validate(MobileContactInboxAction action, string currentSnapshotId)
    {
        if (string.IsNullOrWhiteSpace(action.ActionId)
            || action.ActionId.Length > 128
            || action.ServerSequence < 0L
            || string.IsNullOrWhiteSpace(action.SourceSnapshotId)
            || action.SourceSnapshotId.Length > 64
            || string.IsNullOrWhiteSpace(action.CandidateId)
            || action.CandidateId.Length > 80
            || !Channels.Contains(action.Channel)
            || !Outcomes.Contains(action.Outcome)
            || action.Note?.Length > 1000
            || action.Note?.Contains('<') == true
            || action.Note?.Contains('>') == true)
        {
            return "invalid_payload";
        }
        if (!string.Equals(action.SourceSnapshotId, currentSnapshotId, StringComparison.Ordinal))
        {
            return "snapshot_mismatch";
        }
        // Voice channels cannot report "message_sent", and message channels cannot report
        // "no_answer" or "busy"; for example, "sms" with "busy" gives "invalid_payload".
        var voiceChannel = action.Channel is "call" or "whatsapp_call";
        if ((voiceChannel && action.Outcome == "message_sent")
            || (!voiceChannel && action.Outcome is "no_answer" or "busy"))
        {
            return "invalid_payload";
        }
        // The contact time must be no more than 120 days old and no more than 10 minutes ahead of
        // the current UTC time.
        var recorded = EnsureUtc(action.ContactedOnUtc);
        if (recorded < DateTime.UtcNow.AddDays(-120) || recorded > DateTime.UtcNow.AddMinutes(10))
        {
            return "invalid_payload";
        }
        if (action.Outcome == "follow_up_required" && action.FollowUpOnUtc is null)
        {
            return "invalid_payload";
        }
        return null;
    }

    private static DateTime EnsureUtc(DateTime value) => AlgeriaBusinessTime.EnsureUtc(value);

    /// <summary>
    /// Null becomes empty, the text is trimmed, and then it is cut to the maximum; for example, "
    /// abc  " with a maximum of 2 gives "ab".
    /// </summary>
    private static string Bound(string value, int maximum)
    {
        var text = (value ?? string.Empty).Trim();
        return text.Length <= maximum ? text : text[..maximum];
    }
}
