/*
 * Computes the Beijing-time instants of the 24 solar terms and finds which term-month a moment
 * falls in. Term turns a term index into a target solar longitude and brackets it inside one
 * calendar month. It then bisects on Julian Day using ApparentLongitude shifted by DeltaTSeconds,
 * converting between Beijing time and UTC at both ends. MonthGateAt builds on Term, comparing a
 * moment against the even-numbered terms. JulianDay and FromJulianDay convert between DateTime and
 * Julian Day, while JulianDayNumber gives a whole-day count.
 */
using System;

namespace ObviZo.Core;

/// <summary>
/// 二十四节气时刻（北京时间）；盘面月支按节气月。
/// </summary>
public static class SolarTerms
{
    public const int Count = 24;

    /// <summary>
    /// Array position is the index every method uses, starting at 立春, so indices 22 and 23 fall in
    /// January of the next calendar year.
    /// </summary>
    public static readonly string[] Names =
    {
        "立春", "雨水", "惊蛰", "春分", "清明", "谷雨",
        "立夏", "小满", "芒种", "夏至", "小暑", "大暑",
        "立秋", "处暑", "白露", "秋分", "寒露", "霜降",
        "立冬", "小雪", "大雪", "冬至", "小寒", "大寒",
    };

    public const int XiaoManIndex = 7;
    private const double BeijingOffsetHours = 8.0;

    /// <summary>偶数号为月节；立春=0、惊蛰=2，连续十二个月节落地支寅到丑。</summary>
    public static bool IsMonthGate(int index) => Ganzhi.Mod(index, Count) % 2 == 0;

    /// <summary>
    /// Example: index 0 gives (2+0)%12 = 2 and index 22 gives (2+11)%12 = 1; indices outside 0..23
    /// are wrapped first.
    /// </summary>
    public static int MonthGateBranch(int index) => (2 + Ganzhi.Mod(index, Count) / 2) % 12;

    /// <summary>
    /// Each term is 15° further on from 315° at index 0; index 3 gives 360 % 360 = 0.
    /// </summary>
    public static double TargetLongitude(int index) => (315.0 + 15.0 * Ganzhi.Mod(index, Count)) % 360.0;

    /// <summary>index 号节气的北京时间时刻；在节气所在月份内对太阳视黄经二分求解。</summary>
    public static DateTime Term(int year, int index)
    {
        index = Ganzhi.Mod(index, Count);
        double target = TargetLongitude(index);
        // Terms 0..21 fall in month index/2+2 (index 0 in February, index 21 in December); 22 and
        // 23 fall in January, which is why MonthGateAt asks for year+1 for index 22.
        int probeMonth = index < 22 ? index / 2 + 2 : 1;
        var probe = new DateTime(year, probeMonth, 1);
        // The search window is the first 27 days of that month, so the term must lie inside it.
        DateTime hi = probe.AddDays(27);
        // ΔT in days is added to each UT probe because ApparentLongitude expects dynamical time,
        // while the bracket itself stays in UT.
        double dtDays = DeltaTSeconds(year) / 86400.0;
        // Subtracting 8 hours turns the Beijing-time bracket into UTC before taking the Julian
        // Day.
        double aLo = JulianDay(probe.AddHours(-BeijingOffsetHours));
        double aHi = JulianDay(hi.AddHours(-BeijingOffsetHours));
        // Sixty halvings of a 27-day span shrink the interval far below a second, beyond what
        // FromJulianDay's whole-second rounding can show.
        for (int iteration = 0; iteration < 60; iteration++)
        {
            double mid = (aLo + aHi) * 0.5;
            // A negative gap means the sun has not yet reached the target, so the term lies in the
            // later half.
            if (LongitudeGap(mid + dtDays, target) < 0) aLo = mid;
            else aHi = mid;
        }
        // The midpoint is a UT instant; adding 8 hours gives Beijing time again.
        return FromJulianDay((aLo + aHi) * 0.5).AddHours(BeijingOffsetHours);
    }

    /// <summary>太阳视黄经 (Meeus, 低精度)。</summary>
    public static double ApparentLongitude(double jde)
    {
        // T counts Julian centuries from JD 2451545.0.
        double T = (jde - 2451545.0) / 36525.0;
        double meanLongitude = 280.46646 + 36000.76983 * T + 0.0003032 * T * T;
        double meanAnomaly = Radians(357.52911 + 35999.05029 * T - 0.0001537 * T * T);
        double center = (1.914602 - 0.004817 * T - 0.000014 * T * T) * Math.Sin(meanAnomaly)
            + (0.019993 - 0.000101 * T) * Math.Sin(2 * meanAnomaly)
            + 0.000289 * Math.Sin(3 * meanAnomaly);
        double omega = Radians(125.04 - 1934.136 * T);
        return Norm360(meanLongitude + center - 0.00569 - 0.00478 * Math.Sin(omega));
    }

    /// <summary>含 when 的节气月：月节序号与以立春起算的年。</summary>
    public static (int Index, int Year) MonthGateAt(DateTime when)
    {
        int year = when.Year;
        // Before this year's 立春, the moment belongs to the previous term-year.
        if (when < Term(year, 0)) year--;
        // Scans month-start terms from latest to earliest, so the first one already passed is the
        // containing month.
        for (int index = 22; index >= 0; index -= 2)
        {
            int termYear = index == 22 ? year + 1 : year;
            if (when >= Term(termYear, index)) return (index, year);
        }
        return (0, year);
    }

    private static double LongitudeGap(double jde, double target)
    {
        // Wrapping to (-180, 180] keeps the sign meaningful near 0°: at longitude 359° with target
        // 0° the gap is -1, not 359.
        double gap = ApparentLongitude(jde) - target;
        while (gap > 180) gap -= 360;
        while (gap <= -180) gap += 360;
        return gap;
    }

    /// <summary>ΔT = TT - UT (秒)，Espenak-Meeus 分段多项式。</summary>
    public static double DeltaTSeconds(int year)
    {
        // Each branch is a polynomial in years counted from its own reference year; years from
        // 2050 on use the last formula.
        if (year < 1920)
        {
            double t = year - 1900;
            return -2.79 + t * (1.494119 + t * (-0.0598939 + t * (0.0061966 + t * -0.000197)));
        }
        if (year < 1941)
        {
            double t = year - 1920;
            return 21.20 + t * (0.84493 + t * (-0.0761 + t * 0.0020936));
        }
        if (year < 1961)
        {
            double t = year - 1950;
            return 29.07 + 0.407 * t - t * t / 233.0 + t * t * t / 2547.0;
        }
        if (year < 1986)
        {
            double t = year - 1975;
            return 45.45 + 1.067 * t - t * t / 260.0 - t * t * t / 718.0;
        }
        if (year < 2005)
        {
            double t = year - 2000;
            return 63.86 + t * (0.3345 + t * (-0.060374 + t * (0.0017275 + t * (0.000651814 + t * 0.00002373599))));
        }
        if (year < 2050)
        {
            double t = year - 2000;
            return 62.92 + t * (0.32217 + t * 0.005589);
        }
        double u = (year - 1820) / 100.0;
        return -20 + 32 * u * u - 0.5628 * (2150 - year);
    }

    /// <summary>UTC 的 Julian Day；公历按 Meeus。</summary>
    public static double JulianDay(DateTime utc)
    {
        int year = utc.Year;
        int month = utc.Month;
        // The time of day becomes a fraction of the day, so 12:00 adds 0.5.
        double day = utc.Day + (utc.Hour + (utc.Minute + (utc.Second + utc.Millisecond / 1000.0) / 60) / 60) / 24;
        // January and February are counted as months 13 and 14 of the previous year, so the leap
        // day sits at the end of the counted year.
        if (month <= 2) { year--; month += 12; }
        int century = year / 100;
        int gregorian = 2 - century + century / 4;
        return Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1)) + day + gregorian - 1524.5;
    }

    /// <summary>公历日期的儒略日序数。</summary>
    public static int JulianDayNumber(int year, int month, int day)
    {
        if (month <= 2) { year--; month += 12; }
        int century = year / 100;
        int gregorian = 2 - century + century / 4;
        // Using -1524.0 instead of -1524.5 gives the integer day number, equal to what JulianDay
        // returns for noon of that date.
        return (int)(Math.Floor(365.25 * (year + 4716)) + Math.Floor(30.6001 * (month + 1))
            + day + gregorian - 1524.0);
    }

    public static DateTime FromJulianDay(double jd)
    {
        double z = Math.Floor(jd + 0.5);
        double f = jd + 0.5 - z;
        double alpha = z;
        // Values from 2299161 on get the Gregorian correction; earlier ones are read as Julian
        // calendar dates.
        if (z >= 2299161)
        {
            double g = Math.Floor((z - 1867216.25) / 36524.25);
            alpha = z + 1 + g - Math.Floor(g / 4);
        }
        double b = alpha + 1524;
        double c = Math.Floor((b - 122.1) / 365.25);
        double d = Math.Floor(365.25 * c);
        double e = Math.Floor((b - d) / 30.6001);
        double dayFraction = b - d - Math.Floor(30.6001 * e) + f;
        int day = (int)Math.Floor(dayFraction);
        // An e of 14 or 15 maps to January or February, and those months belong to the next year,
        // hence the split on month > 2.
        int month = e < 14 ? (int)e - 1 : (int)e - 13;
        int year = month > 2 ? (int)c - 4716 : (int)c - 4715;

        double hoursRaw = (dayFraction - day) * 24;
        int hours = (int)Math.Floor(hoursRaw);
        double minutesRaw = (hoursRaw - hours) * 60;
        int minutes = (int)Math.Floor(minutesRaw);
        // Seconds are rounded, so 59.6 becomes 60 and carries into minutes and then hours; an hour
        // of 24 is absorbed by AddHours.
        int seconds = (int)Math.Round((minutesRaw - minutes) * 60);
        if (seconds >= 60) { seconds -= 60; minutes++; }
        if (minutes >= 60) { minutes -= 60; hours++; }
        return new DateTime(year, month, day).AddHours(hours).AddMinutes(minutes).AddSeconds(seconds);
    }

    private static double Radians(double degrees) => degrees * Math.PI / 180.0;

    /// <summary>归一化到 [0,360)。</summary>
    private static double Norm360(double degrees)
    {
        // C# % keeps the dividend's sign, so -30 stays -30 and is lifted to 330.
        double r = degrees % 360.0;
        return r < 0 ? r + 360.0 : r;
    }
}
