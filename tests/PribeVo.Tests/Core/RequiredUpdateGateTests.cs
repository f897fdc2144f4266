/*
 * Checks how startup is decided when the update authority cannot be reached, and how the last
 * successful check is persisted. Each store operation uses a fresh instance on the same temporary
 * path, so only the file carries state between steps.
 */
using PribeVo.Core.Licensing;

namespace PribeVo.Tests.Core;

public sealed class RequiredUpdateGateTests
{
    private static readonly DateTimeOffset Now = new(2026, 5, 27, 8, 0, 0, TimeSpan.Zero);

    [Theory]
    [InlineData(true, 1.0, RequiredUpdateOfflineDecision.BlockKnownMandatoryRelease)]
    [InlineData(false, null, RequiredUpdateOfflineDecision.BlockUntilAuthorityIsReachable)]
    [InlineData(false, 72.0, RequiredUpdateOfflineDecision.AllowWithinGracePeriod)]
    [InlineData(false, 72.02, RequiredUpdateOfflineDecision.BlockUntilAuthorityIsReachable)]
    [InlineData(false, -0.05, RequiredUpdateOfflineDecision.AllowWithinGracePeriod)]
    [InlineData(false, -0.1, RequiredUpdateOfflineDecision.BlockUntilAuthorityIsReachable)]
    public void Offline_start_is_allowed_only_within_72_hours_of_a_trusted_check(bool mandatoryKnown, double? hoursSinceCheck, RequiredUpdateOfflineDecision expected)
    {
        // A null hours value means no check was ever made. Negative values put the last check
        // slightly in the future.
        DateTimeOffset? lastCheck = hoursSinceCheck is { } hours ? Now.AddHours(-hours) : null;

        // A known mandatory release always blocks. Otherwise starting is allowed up to 72 hours
        // after the last check, inclusive, and for a small skew into the future: -0.05 hours,
        // three minutes, is allowed, while -0.1, six minutes, is blocked.
        Assert.Equal(expected, RequiredUpdateStartupPolicy.EvaluateUnavailableAuthority(Now, lastCheck, mandatoryKnown));
    }

    [Fact]
    public void Checkpoint_survives_a_restart_and_a_damaged_one_fails_closed()
    {
        // Unique temporary directory. The nested Updates folder does not exist beforehand, so
        // saving must create it.
        var directory = Path.Combine(Path.GetTempPath(), "pribevo-tests-" + Guid.NewGuid().ToString("N"));
        var path = Path.Combine(directory, "Updates", "required-update-gate.json");
        try
        {
            Assert.Null(new RequiredUpdateGateCheckpointStore(path).Load().LastSuccessfulCheckUtc);
            // 09:00 at +01:00 is 08:00 UTC, which must load back as Now with a zero offset.
            new RequiredUpdateGateCheckpointStore(path).SaveSuccessfulCheck(new DateTimeOffset(2026, 5, 27, 9, 0, 0, TimeSpan.FromHours(1)));

            var saved = new RequiredUpdateGateCheckpointStore(path).Load().LastSuccessfulCheckUtc;
            Assert.Equal((Now, TimeSpan.Zero), (saved!.Value, saved.Value.Offset));

            // A corrupt file loads as no checkpoint, which the offline policy above treats as
            // blocking.
            File.WriteAllText(path, "{ damaged");
            Assert.Null(new RequiredUpdateGateCheckpointStore(path).Load().LastSuccessfulCheckUtc);
        }
        finally
        {
            // Removes the directory even when an assertion fails.
            Directory.Delete(directory, recursive: true);
        }
    }
}
