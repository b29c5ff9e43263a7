/*
 * Local-clock helpers: ISO-style timestamps, an hour-to-period label, night checks, a calendar-day
 * count since an install timestamp, and a mapping from affinity points to levels 1-6.
 */
namespace ObviZo.Database;

public static class TimeUtils
{
    public static string NowIso() => DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
    public static string Today() => DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    
    public static string GetTimePeriod() => GetTimePeriod(DateTime.Now);

    /// <summary>
    /// The checks run in order and their ranges don't overlap. Hours 19-21 give evening, 22-23 give
    /// night and 0-5 give late_night, so hour 20 → evening and hour 3 → late_night.
    /// </summary>
    public static string GetTimePeriod(DateTime when)
    {
        var h = when.Hour;
        if (h >= 6 && h < 10) return "morning";
        if (h >= 10 && h < 12) return "late_morning";
        if (h >= 12 && h < 14) return "noon";
        if (h >= 14 && h < 17) return "afternoon";
        if (h >= 17 && h < 19) return "dusk";
        if (h >= 22) return "night";
        if (h >= 19 && h < 22) return "evening";
        return "late_night";
    }

    public static bool IsNightHour(int hour) => hour >= 22 || hour < 6;
    public static bool IsNightTime() => IsNightHour(DateTime.Now.Hour);

    // 以记录时刻（createdAt 中的本地小时）判夜，而不是“现在”。
    public static bool NightFromCreatedAt(string? createdAt)
    {
        // Characters 11-12 are the HH of the NowIso format. A value that is too short or has a
        // non-numeric hour there counts as not night.
        if (string.IsNullOrEmpty(createdAt) || createdAt.Length < 13) return false;
        return int.TryParse(createdAt.AsSpan(11, 2), out var h) && IsNightHour(h);
    }

    /// <summary>日历日差，不乘 24 小时。</summary>
    public static int CalendarDaysTogether(string? installIso, DateTime now)
    {
        // Counts calendar dates inclusively. Install and now on the same date give 1, and an
        // install at 23:59 with now at 00:01 the next day gives 2. A missing, unparseable or
        // future install time also gives 1.
        if (string.IsNullOrWhiteSpace(installIso)) return 1;
        if (!DateTime.TryParseExact(installIso, "yyyy-MM-ddTHH:mm:ss",
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var inst)
            && !DateTime.TryParse(installIso, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out inst))
            return 1;

        var days = (now.Date - inst.Date).Days + 1;
        return days < 1 ? 1 : days;
    }

    /// <summary>好感度积分 → 1-6 阶。</summary>
    public static int AffinityLevelFromPoints(double points)
    {
        if (points >= 400) return 6;
        if (points >= 200) return 5;
        if (points >= 100) return 4;
        if (points >= 50) return 3;
        if (points >= 20) return 2;
        return 1;
    }
}
