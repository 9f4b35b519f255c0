namespace Cerberus.Core.Dashboard;

/// <summary>
/// A closed range of local dates. One instance per snapshot carries the zone every
/// completion in that snapshot is bucketed against, so a snapshot can never mix zones:
/// the burn-down and the trend would otherwise disagree about which day a late-night
/// completion landed on, and the two columns beside them would contradict each other.
/// </summary>
internal readonly record struct DashboardRange(DateOnly First, DateOnly Last, TimeZoneInfo Zone)
{
    /// <summary>The <paramref name="days"/> days ending today.</summary>
    public static DashboardRange Ending(DateTime nowUtc, int days, TimeZoneInfo zone)
    {
        var last = DayOf(nowUtc, zone);
        // Covers exactly days dates including today: with days = 7 and today the 10th, First is
        // the 4th. Zero or negative days gives First after Last, so Days() yields nothing.
        return new DashboardRange(last.AddDays(1 - days), last, zone);
    }

    /// <summary>Every date in range, oldest first.</summary>
    public IEnumerable<DateOnly> Days()
    {
        for (var day = First; day <= Last; day = day.AddDays(1))
            yield return day;
    }

    /// <summary>The local date a moment falls on — all the bucketing the dashboard does.</summary>
    public DateOnly DayOf(DateTime time) => DayOf(time, Zone);

    /// <summary>
    /// Compares local dates, not instants, so both ends are whole days inclusive.
    /// </summary>
    public bool Contains(DateTime time)
    {
        var day = DayOf(time);
        return day >= First && day <= Last;
    }

    /// <summary>
    /// The zone is passed in so Ending can find today before a range exists.
    /// </summary>
    private static DateOnly DayOf(DateTime time, TimeZoneInfo zone)
    {
        // Marked Local, a value is carried through unconverted — ConvertTimeFromUtc would
        // happily reinterpret its wall clock. Unspecified is treated as UTC on purpose: a
        // LiteDB round-trip hands back Unspecified, and guessing Local there would shift
        // every day the instant it is read somewhere else. Production timestamps are all utc.
        var utc = time.Kind == DateTimeKind.Local
            ? time.ToUniversalTime()
            : DateTime.SpecifyKind(time, DateTimeKind.Utc);
        // DateOnly.FromDateTime keeps only the date of the converted local time, so a completion
        // at 23:30 UTC counts toward the next day in a zone ahead of UTC.
        return DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(utc, zone));
    }
}
