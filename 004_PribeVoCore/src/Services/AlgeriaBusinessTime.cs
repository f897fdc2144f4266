/*
 * Converts between UTC and Algeria business-local time through one time zone, resolved once when
 * the type is first used. Values going out as local get Unspecified kind. ToUtc reads any non-UTC
 * value as Algeria wall-clock time. UtcRangeForLocalDate builds on ToUtc to turn a business date
 * into a UTC range.
 */
namespace PribeVo.Core.Services;

/// <summary>
/// Single source for operational dates and times used by PribeVo.
/// UTC values may be persisted; human-facing schedules/reports use Algeria business time.
/// </summary>
public static class AlgeriaBusinessTime
{
    public const string IanaTimeZoneId = "Africa/Algiers";
    public const string WindowsTimeZoneId = "W. Central Africa Standard Time";

    /// <summary>
    /// Set once at type initialization, and every conversion below uses it.
    /// </summary>
    public static TimeZoneInfo TimeZone { get; } = ResolveTimeZone();

    public static DateTime UtcNow => DateTime.UtcNow;
    public static DateTime LocalNow => FromUtc(UtcNow);
    public static DateTime Today => LocalNow.Date;

    /// <summary>
    /// Unspecified values are taken as already UTC, so a 10:00 Unspecified input stays 10:00 UTC.
    /// </summary>
    public static DateTime EnsureUtc(DateTime value) => value.Kind switch
    {
        DateTimeKind.Utc => value,
        DateTimeKind.Local => value.ToUniversalTime(),
        _ => DateTime.SpecifyKind(value, DateTimeKind.Utc)
    };

    public static DateTime FromUtc(DateTime value)
    {
        // Marking the result Unspecified lets ToUtc later read it as Algeria wall-clock time.
        return DateTime.SpecifyKind(
            TimeZoneInfo.ConvertTimeFromUtc(EnsureUtc(value), TimeZone),
            DateTimeKind.Unspecified);
    }

    public static DateTime ToUtc(DateTime businessLocal)
    {
        if (businessLocal.Kind == DateTimeKind.Utc)
        {
            return businessLocal;
        }

        // A Local-kind input keeps its wall-clock reading and is not converted from the machine's
        // zone.
        var unspecified = DateTime.SpecifyKind(businessLocal, DateTimeKind.Unspecified);
        // Invalid means a wall-clock time skipped by a forward clock change in this zone.
        if (TimeZone.IsInvalidTime(unspecified))
        {
            throw new ArgumentException("The Algeria business time is invalid.", nameof(businessLocal));
        }

        return TimeZoneInfo.ConvertTimeToUtc(unspecified, TimeZone);
    }

    public static DateTime NormalizeLocal(DateTime value)
    {
        return value.Kind == DateTimeKind.Utc ? FromUtc(value) : DateTime.SpecifyKind(value, DateTimeKind.Unspecified);
    }

    public static (DateTime StartUtc, DateTime EndUtc) UtcRangeForLocalDate(DateTime businessDate)
    {
        // The time of day is dropped, and the end is next midnight, so the range is
        // start-inclusive and end-exclusive. With a +1 hour offset, local midnight maps to 23:00
        // UTC the day before.
        var start = DateTime.SpecifyKind(businessDate.Date, DateTimeKind.Unspecified);
        return (ToUtc(start), ToUtc(start.AddDays(1)));
    }

    private static TimeZoneInfo ResolveTimeZone()
    {
        // Tries the IANA id, then the Windows id, and skips an id that is missing or invalid.
        foreach (var id in new[] { IanaTimeZoneId, WindowsTimeZoneId })
        {
            try
            {
                return TimeZoneInfo.FindSystemTimeZoneById(id);
            }
            catch (TimeZoneNotFoundException) { }
            catch (InvalidTimeZoneException) { }
        }

        // The fallback is a fixed +1 hour offset with no daylight rules.
        return TimeZoneInfo.CreateCustomTimeZone(
            IanaTimeZoneId,
            TimeSpan.FromHours(1),
            "Algeria Time",
            "Algeria Time");
    }
}
