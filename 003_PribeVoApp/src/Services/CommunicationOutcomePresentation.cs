using PribeVo.Core.Services;

namespace PribeVo.App.Services;

/// <summary>
/// Translates a stable communication-log code at render time so the
/// current language is correct for records saved in one session and
/// displayed in another.
/// </summary>
public static class CommunicationOutcomePresentation
{
    /// <summary>
    /// Codes are trimmed and lower-cased, so " Busy " matches. An unknown code is shown exactly as
    /// stored.
    /// </summary>
    public static string Label(ILanguageService language, string outcome)
        => outcome.Trim().ToLowerInvariant() switch
        {
            "initiated" => language["MobileContactOutcomeInitiated"],
            "contacted" => language["MobileContactOutcomeContacted"],
            "no_answer" => language["MobileContactOutcomeNoAnswer"],
            "busy" => language["MobileContactOutcomeBusy"],
            "unavailable" => language["MobileContactOutcomeUnavailable"],
            "message_sent" => language["MobileContactOutcomeMessageSent"],
            "follow_up_required" => language["MobileContactOutcomeFollowUp"],
            _ => outcome
        };
}
