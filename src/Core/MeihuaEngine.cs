using System.Globalization;

namespace ObviZo.Core;

/// <summary>
/// A single divination, cast at a moment. <see cref="NianZhi"/> and
/// <see cref="ShiChen"/> are 0-based branch indexes; <see cref="Month"/> and
/// <see cref="Day"/> are the lunar month and day. No display label lives
/// here — those belong to the UI layer.
/// </summary>
public sealed record MeihuaResult(
    DateTime AskedAt,
    int NianZhi,
    int Month,
    int Day,
    int ShiChen,
    Hexagram BenGua,
    Hexagram HuGua,
    Hexagram BianGua,
    int DongYao,
    string Method = "time"
)
{
    /// <summary>The 本卦/互卦/变卦/动爻 summary, as a translated phrase.</summary>
    public string Relation => I18n.T("divination.relation",
        ("ben", BenGua.Name), ("hu", HuGua.Name),
        ("bian", BianGua.Name), ("dongyao", DongYao.ToString()));
}

/// <summary>
/// 梅花易数: casts 本卦, 互卦, 变卦 and the moving line from the time or
/// from two numbers.
/// </summary>
public static class MeihuaEngine
{
    /// <summary>
    /// Cast a hexagram by the time method. <paramref name="question"/>
    /// nudges the upper trigram slightly through <see cref="QuestionNudge"/>.
    /// </summary>
    public static MeihuaResult Divinate(DateTime now, string? question = null)
    {
        // Year, lunar date and 时辰 are all read from the same now, keeping one cast consistent.
        int nianZhi = NianZhi0Based(now);
        var (month, day) = LunarMonthDay(now);
        int shiChen = ShiChen0Based(now);
        // Branch and 时辰 are 0-based here but 1-based in the sums: 子 counts as 1.
        int year1 = nianZhi + 1;
        int hour1 = shiChen + 1;
        int nudge = QuestionNudge(question);
        // Only the upper trigram carries the question nudge; lower and moving line stay purely
        // time-based.
        int upper = Ganzhi.Mod(year1 + month + day + nudge, 8);
        int lower = Ganzhi.Mod(year1 + month + day + hour1, 8);
        // The remainder by 6 is the line, a remainder of 0 meaning line 6; e.g. sum 14 gives line 2.
        int dong = Ganzhi.Mod(year1 + month + day + hour1 - 1, 6) + 1;
        return Compose(now, nianZhi, month, day, shiChen, upper, lower, dong, "time");
    }

    /// <summary>
    /// 活卦 / 数字卦: two numbers in, same 本卦/互卦/变卦/动爻 arithmetic.
    /// The same two numbers in the same 时辰 always give the same hexagram.
    /// Negative or large numbers fold in exactly.
    /// </summary>
    public static MeihuaResult DivinateByNumbers(DateTime now, int n1, int n2)
    {
        int nianZhi = NianZhi0Based(now);
        var (month, day) = LunarMonthDay(now);
        int shiChen = ShiChen0Based(now);
        // First number sets the upper trigram, second the lower, matching Compose's parameter
        // order.
        int upper = Ganzhi.Mod(n1, 8);
        int lower = Ganzhi.Mod(n2, 8);
        // The moving line adds the 1-based 时辰, so the same pair in another 时辰 can move a different
        // line; as above, a remainder of 0 by 6 means line 6.
        int dong = Ganzhi.Mod(n1 + n2 + (shiChen + 1) - 1, 6) + 1;
        return Compose(now, nianZhi, month, day, shiChen, upper, lower, dong, "numbers");
    }


    /// <summary>
    /// Deterministic question-shaped cushion: the same question always adds
    /// the same small offset.
    /// </summary>
    public static int QuestionNudge(string? question)
    {
        if (string.IsNullOrWhiteSpace(question)) return 0;
        // Trimmed so surrounding spaces don't change the offset; result stays within 0–7.
        return (int)(FortuneDay.StableHash(question.Trim()) % 8);
    }

    /// <summary>
    /// Builds the 本卦 from the two trigram numbers, then derives 互卦 and
    /// 变卦 from it and the moving line.
    /// </summary>
    private static MeihuaResult Compose(DateTime now, int nianZhi, int month,
        int day, int shiChen, int upper, int lower, int dong1_6, string method)
    {
        // Hexagram takes lower first, upper second.
        var ben = new Hexagram(lower, upper);
        var hu = MutualHexagram(ben);
        // The moving line is 1–6 counted from the bottom.
        var bian = ben.FlipLine(dong1_6);
        return new MeihuaResult(now, nianZhi, month, day, shiChen,
            ben, hu, bian, dong1_6, method);
    }

    /// <summary>
    /// 农历 month and day, from the lunisolar calendar.
    /// </summary>
    private static (int Month, int Day) LunarMonthDay(DateTime now)
    {
        // GetMonth counts a leap year's months 1–13; from the leap month on, one is taken off so
        // the leap month keeps the number of the month it repeats.
        var lunar = new ChineseLunisolarCalendar();
        int month = lunar.GetMonth(now), leap = lunar.GetLeapMonth(lunar.GetYear(now));
        return (leap > 0 && month >= leap ? month - 1 : month, lunar.GetDayOfMonth(now));
    }

    /// <summary>
    /// 年支 by 立春, not by the calendar new year. A failed compute falls
    /// back to the calendar year rather than losing the cast.
    /// </summary>
    public static int NianZhi0Based(DateTime now)
    {
        try
        {
            int ganzhiYear = now.Year;
            // Term index 0 is 立春; dates before it belong to the previous ganzhi year.
            var thisSpring = SolarTerms.Term(ganzhiYear, 0);
            var nextSpring = SolarTerms.Term(ganzhiYear + 1, 0);
            if (now < thisSpring)
                ganzhiYear--;
            else if (now >= nextSpring)
                ganzhiYear++;
            // The +8 offset makes e.g. 2024 give (2024 + 8) mod 12 = 4.
            return Ganzhi.Mod(ganzhiYear + 8, 12);
        }
        catch
        {
            // Any failure in the solar-term lookup falls back to the calendar year, so early
            // February can be one year off.
            return Ganzhi.Mod(now.Year + 8, 12);
        }
    }

    /// <summary>
    /// 时辰: 23:00–00:59 is 子时 (index 0), then two-hour rungs from 01:00.
    /// </summary>
    public static int ShiChen0Based(DateTime now)
    {
        int h = now.Hour;
        // Hour 23 wraps to 子; otherwise e.g. 01:00 → 1, 12:00 → 6, 22:00 → 11.
        if (h == 23) return 0;
        return (h + 1) / 2;
    }

    /// <summary>
    /// 互卦: the core of a hexagram — lines 2-3-4 become the lower body,
    /// lines 3-4-5 the upper.
    /// </summary>
    public static Hexagram MutualHexagram(Hexagram ben)
    {
        // Lines are bits read from the bottom, bit 0 being the lowest line of each trigram.
        int[] l = ben.SixLines(); // l[0] at the bottom
        int lowerBits = l[1] | l[2] << 1 | l[3] << 2;
        int upperBits = l[2] | l[3] << 1 | l[4] << 2;
        return new Hexagram(Trigram.IndexOfLines(lowerBits), Trigram.IndexOfLines(upperBits));
    }

    /// <summary>
    /// Translated label for a 时辰 index.
    /// </summary>
    public static string ShiChenLabel(int shiChen0Based) =>
        I18n.T($"divination.shichen.{shiChen0Based}");
}
