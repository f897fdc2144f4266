using System.Net;
using PribeVo.App.Services;

namespace PribeVo.Tests.App;

public sealed class MobilePhonePolicyTests
{
    /// <summary>
    /// Matching ignores surrounding spaces and letter case, and needs both member and session to
    /// match. The wildcard, relay routes, empty values and null never match.
    /// </summary>
    [Theory]
    [InlineData(" Member-1 ", "SESSION-1", true)]
    [InlineData("member-2", "session-1", false)]
    [InlineData("member-1", "session-2", false)]
    [InlineData("*", "session-1", false)]
    [InlineData("relay:member-1", "session-1", false)]
    [InlineData("", "session-1", false)]
    [InlineData(null, "session-1", false)]
    [InlineData("member-1", "", false)]
    public void Capture_belongs_to_a_route_only_when_it_names_that_member_and_phone(string? destination, string session, bool matches)
        => Assert.Equal(matches, MobileDocumentRouteSelectionPolicy.Matches(destination, session, "member-1", "session-1"));

    /// <summary>
    /// "*" and blank destinations are not concrete. A "relay:" route is concrete but relay-only.
    /// </summary>
    [Theory]
    [InlineData("member-1", true, false)]
    [InlineData("*", false, false)]
    [InlineData(" ", false, false)]
    [InlineData("relay:owner", true, true)]
    public void Inbox_takes_concrete_routes_that_are_not_relay_only(string destination, bool concrete, bool relayOnly)
    {
        Assert.Equal(concrete, MobileDocumentRouteSelectionPolicy.IsConcreteRoute(destination));
        Assert.Equal(relayOnly, MobileDocumentRouteSelectionPolicy.IsRelayOnlyRoute(destination));
    }

    [Fact]
    public void Processing_journal_keeps_the_staged_copy_never_reopens_a_completed_capture_and_resends_only_changes()
    {
        var item = Item();
        // Merge trims the local path.
        var staged = MobileDocumentCaptureProcessingPolicy.Merge(null, item, MobileDocumentCaptureProcessingState.Processing, " C:/in/a.jpg ", "receipt-1")
            with { ProcessingConfirmed = true };

        // Empty path and receipt do not overwrite the staged copy, and a repeat of the same state
        // returns the staged entry unchanged.
        var repeated = MobileDocumentCaptureProcessingPolicy.Merge(staged, item, MobileDocumentCaptureProcessingState.Processing, "", "");
        // Completing keeps the staged path and receipt but resets ProcessingConfirmed, so the
        // completion is sent again.
        var completed = MobileDocumentCaptureProcessingPolicy.Merge(staged, item, MobileDocumentCaptureProcessingState.Completed, null, null);
        // A Failed report after a confirmed completion leaves the entry Completed and confirmed.
        var late = MobileDocumentCaptureProcessingPolicy.Merge(completed with { ProcessingConfirmed = true }, item,
            MobileDocumentCaptureProcessingState.Failed, null, null);

        Assert.Equal(staged, repeated);
        Assert.Equal(("C:/in/a.jpg", "receipt-1", false), (completed.LocalPath, completed.DownloadReceipt, completed.ProcessingConfirmed));
        Assert.Equal(MobileDocumentCaptureProcessingState.Completed, completed.State);
        Assert.Equal((MobileDocumentCaptureProcessingState.Completed, true), (late.State, late.ProcessingConfirmed));
    }

    /// <summary>
    /// A "code" or "error" field in a JSON body wins, trimmed and lower-cased. A null, empty,
    /// non-JSON or field-less body falls back to the HTTP status.
    /// </summary>
    [Theory]
    [InlineData(HttpStatusCode.Unauthorized, null, "not_connected")]
    [InlineData(HttpStatusCode.Forbidden, "", "not_authorized")]
    [InlineData(HttpStatusCode.Gone, "not json", "expired")]
    [InlineData(HttpStatusCode.RequestEntityTooLarge, "{}", "invalid_length")]
    [InlineData(HttpStatusCode.TooManyRequests, null, "busy")]
    [InlineData(HttpStatusCode.BadGateway, null, "unavailable")]
    [InlineData(HttpStatusCode.Conflict, """{"code":" Batch_Closed "}""", "batch_closed")]
    [InlineData(HttpStatusCode.BadRequest, """{"error":"capture_limit"}""", "capture_limit")]
    public void Refused_capture_requests_are_classified_by_the_servers_code_then_the_status(HttpStatusCode status, string? body, string code)
    {
        var failure = MobileDocumentCaptureFailurePolicy.CreateFailure(status, body);

        Assert.Equal(code, failure.Code);
        Assert.False(string.IsNullOrWhiteSpace(failure.Message));
    }

    private static MobileDocumentCaptureItem Item() => new("cap-1", "ready", DateTime.UtcNow, DateTime.UtcNow, DateTime.UtcNow.AddHours(1),
        "image/jpeg", 1024, new string('a', 64), "Galaxy", "member-1", "session-1", "mobile", "batch-1", 1, 1,
        "Admin", "Galaxy", "android", "team_member", "member-1");
}
