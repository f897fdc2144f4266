/*
 * Checks that the start-alert suppression file keeps the later of two suppression times, and that
 * a suppression ends exactly at the stored moment.
 */
using PribeVo.App.Services;

namespace PribeVo.Tests.App;

public sealed class StartupAlertPreferenceServiceTests
{
    [Fact]
    public void Hide_for_today_lasts_until_midnight_and_a_later_remind_later_does_not_shorten_it()
    {
        // A unique folder per run keeps tests isolated; the finally block removes it.
        var path = Path.Combine(Path.GetTempPath(), $"pribevo-alerts-{Guid.NewGuid():N}", "until.txt");
        var morning = new DateTime(2026, 3, 10, 9, 0, 0);
        try
        {
            StartupAlertPreferenceService.SuppressUntil(path, morning.Date.AddDays(1));
            // This second, earlier deadline must not replace midnight.
            StartupAlertPreferenceService.SuppressUntil(path, morning + StartupAlertPreferenceService.RemindLaterDelay);

            // 9:00 plus 14 hours is 23:00, which is still before midnight, so the alert stays
            // hidden.
            Assert.True(StartupAlertPreferenceService.IsSuppressed(path, morning.AddHours(14)));
            // At midnight itself the alert shows again, so the end time is exclusive.
            Assert.False(StartupAlertPreferenceService.IsSuppressed(path, morning.Date.AddDays(1)));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }
}
