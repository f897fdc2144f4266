using PribeVo.Core.Licensing;
using PribeVo.Core.Services;
using Wellalia.Licensing;

namespace PribeVo.App.Services;

/// <summary>
/// The two decisions the start takes before anyone signs in: the required-update gate and the
/// licence gate. The start shows the windows; these only decide.
/// </summary>
public static class StartupGates
{
    /// <summary>
    /// The time of the last update check the server answered, beside the database.
    /// </summary>
    public static string CheckpointPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PribeVo", "required-update-check.json");

    /// <summary>
    /// A server that answers with a mandatory release blocks with that release; one that answers
    /// otherwise allows the start and records the check. When the server cannot be asked,
    /// RequiredUpdateStartupPolicy decides from the last recorded check (no release is kept
    /// between starts, so none is known then).
    /// </summary>
    public static async Task<(RequiredUpdateOfflineDecision Decision, WellaliaReleaseManifest? Release)> CheckRequiredUpdateAsync(
        WellaliaLocalLicenseService licenseService,
        RequiredUpdateGateCheckpointStore checkpoints,
        DateTimeOffset nowUtc)
    {
        var check = await licenseService.CheckForUpdateAsync("Stable");
        if (!check.IsAuthorityReachable)
        {
            return (RequiredUpdateStartupPolicy.EvaluateUnavailableAuthority(
                nowUtc, checkpoints.Load().LastSuccessfulCheckUtc, hasKnownMandatoryRelease: false), null);
        }

        if (check.UpdateAvailable && check.Release is { IsMandatory: true } release)
        {
            return (RequiredUpdateOfflineDecision.BlockKnownMandatoryRelease, release);
        }

        checkpoints.SaveSuccessfulCheck(nowUtc);
        return (RequiredUpdateOfflineDecision.AllowWithinGracePeriod, null);
    }

    /// <summary>
    /// Validates the installed licence and applies it to the access state as the shell's licence
    /// refresh does: a valid licence is writable, any other is read-only. Returns false unless the
    /// licence is valid or its validation failed only because it expired, so a missing licence, or
    /// one for another machine even once expired, needs activation to go on; an expired licence
    /// goes on read-only.
    /// </summary>
    public static async Task<bool> ApplyLicenseAsync(
        WellaliaLocalLicenseService licenseService,
        ILicenseAccessStateUpdater licenseAccessState,
        ILanguageService language)
    {
        var result = await licenseService.ValidateCurrentLicenseAsync();
        var isExpired = result.FailureReason == WellaliaOnlineLicenseFailureReason.Expired;
        licenseAccessState.Apply(
            !result.IsValid,
            result.IsValid || isExpired ? language["LicenseReadOnlyReason"] : language["LicenseActivationRequired"],
            result.License?.ExpiresOnUtc,
            result.License?.Edition ?? string.Empty);
        return result.IsValid || isExpired;
    }
}
