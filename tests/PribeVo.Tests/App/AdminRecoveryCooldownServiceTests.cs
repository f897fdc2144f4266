/*
 * Checks that a recorded admin recovery attempt stops sending for the server's retry delay, or 60
 * seconds when none is given, and that a reset clears it.
 */
using PribeVo.App.Services;

namespace PribeVo.Tests.App;

public sealed class AdminRecoveryCooldownServiceTests
{
    [Theory]
    [InlineData(null, 60)]
    [InlineData(300, 300)]
    public async Task A_counted_request_waits_the_server_delay_or_the_default_across_restarts_until_reset(int? retryAfterSeconds, int expectedSeconds)
    {
        // A fresh temporary folder per run keeps cooldown files from other runs out of the test;
        // the finally block deletes it even when an assertion fails.
        var folder = Directory.CreateTempSubdirectory("pribevo-cooldown-").FullName;
        var path = Path.Combine(folder, "admin-recovery-cooldown.txt");
        try
        {
            await new AdminRecoveryCooldownService(path).RecordAttemptAsync(retryAfterSeconds);

            // Each step builds a new service on the same path, so the cooldown can only come from
            // the file, as after a restart.
            var afterRestart = await new AdminRecoveryCooldownService(path).GetStatusAsync();
            Assert.False(afterRestart.CanSend);
            // The range allows up to 5 seconds between recording and reading; with 300 expected,
            // any value from 295 to 300 passes.
            Assert.InRange(afterRestart.SecondsRemaining, expectedSeconds - 5, expectedSeconds);

            await new AdminRecoveryCooldownService(path).ResetAsync();
            Assert.Equal(new AdminRecoveryCooldownStatus(true, 0), await new AdminRecoveryCooldownService(path).GetStatusAsync());
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
