/*
 * Computes a birth chart from a birth time. Build derives the year and month pillars from the
 * solar-term month gate and solar year, the day pillar from the Julian day number, and the hour
 * pillar from the clock hour when it is known. The constructor then scores the five elements from
 * the pillars and decides day-master strength by comparing the supporting scores against the
 * draining ones. That decision selects the favorable and unfavorable element lists. All results
 * are computed once and exposed as read-only properties.
 */
namespace ObviZo.Core;

/// <summary>
/// 八字命盘：由出生时间求四柱、五行分数、日主强弱与喜用神。
/// </summary>
public sealed class BaziChart
{
    /// <summary>晚子时分界（23 点起进入次日日柱）。</summary>
    public const int LateZiHour = 23;

    public DateTime Birth { get; }
    /// <summary>birth 是否含可信的出生时辰。</summary>
    public bool HourKnown { get; }
    /// <summary>按节气划分的年份（可能与日期年份相差 1）。</summary>
    public int SolarYear { get; }

    public BaziPillar Year { get; }
    public BaziPillar Month { get; }
    public BaziPillar Day { get; }
    /// <summary>出生时辰未知时为 null。</summary>
    public BaziPillar? Hour { get; }
    public WuXing DayMaster { get; }

    /// <summary>
    /// 五行分数：天干各计 1；地支藏干按 1 / 0.35 / 0.2 计，月支藏干再乘 1.5。
    /// </summary>
    public IReadOnlyList<double> ElementScores { get; }
    /// <summary>印比（扶身）是否占上风——决定喜用神是身强取财官食伤还是身弱取印比。</summary>
    public bool DayMasterStrong { get; }
    /// <summary>对日主有利的五行（身强：财→官→食伤；身弱：印→比）。</summary>
    public IReadOnlyList<WuXing> Favorable { get; }
    /// <summary>喜用神之外的五行。</summary>
    public IReadOnlyList<WuXing> Unfavorable { get; }
    /// <summary>四柱（含时柱与是否知道时辰）的稳定序列化。</summary>
    public string Fingerprint { get; }

    private BaziChart(DateTime birth, bool hourKnown, int solarYear,
        BaziPillar year, BaziPillar month, BaziPillar day, BaziPillar? hour)
    {
        Birth = birth;
        HourKnown = hourKnown;
        SolarYear = solarYear;
        Year = year;
        Month = month;
        Day = day;
        Hour = hour;
        DayMaster = day.StemElement;

        var scores = ScoreElements(year, month, day, hour);
        ElementScores = scores;

        // Support is the day master plus the element that generates it; drain is the other three.
        // A tie counts as strong, because the test is >=.
        double support = scores[(int)DayMaster] + scores[(int)Ganzhi.GeneratedBy(DayMaster)];
        double drain = scores[(int)Ganzhi.Controls(DayMaster)]
                       + scores[(int)Ganzhi.ControlledBy(DayMaster)]
                       + scores[(int)Ganzhi.Generates(DayMaster)];
        DayMasterStrong = support >= drain;
        Favorable = DayMasterStrong
            // 身强：我克者(财) > 克我者(官) > 我生者(食伤)
            ? new[] { Ganzhi.Controls(DayMaster), Ganzhi.ControlledBy(DayMaster), Ganzhi.Generates(DayMaster) }
            // 身弱：生我者(印) > 同气(比)
            : new[] { Ganzhi.GeneratedBy(DayMaster), DayMaster };
        // The remaining elements are listed in enum index order, giving three when weak or two
        // when strong.
        Unfavorable = Enumerable.Range(0, 5).Select(i => (WuXing)i)
            .Where(e => !Favorable.Contains(e)).ToArray();

        // Pillar names are joined with "|". "--" stands in for a missing hour, and a final "h" or
        // "x" records whether the hour was known.
        Fingerprint = string.Join("|",
            year.Name, month.Name, day.Name, hour?.Name ?? "--", hourKnown ? "h" : "x");
    }

    /// <summary>
    /// 构建命盘。hourKnown 为 true 时按 birth.Hour 求时柱；
    /// birth.Hour ≥ <see cref="LateZiHour"/> 时日柱取次日。
    /// </summary>
    public static BaziChart Build(DateTime birth, bool hourKnown)
    {
        // The solar year, not birth.Year, drives the year stem and branch. For example, solar year
        // 1984 gives (1984-4) mod 10 = 0 and mod 12 = 0.
        var (msIdx, solarYear) = SolarTerms.MonthGateAt(birth);
        // 年柱：以公元 4 年为甲子起算
        int yStem = Ganzhi.Mod(solarYear - 4, 10);
        int yBranch = Ganzhi.Mod(solarYear - 4, 12);
        int mBranch = SolarTerms.MonthGateBranch(msIdx);
        // 月干：五虎遁（甲己之年丙作首）
        int mStem = Ganzhi.Mod(yStem * 2 + 2 + Ganzhi.Mod(mBranch - 2, 12), 10);

        // 晚子时（已知时辰且 ≥ 23 点）日柱取次日
        var dayDate = hourKnown && birth.Hour >= LateZiHour ? birth.Date.AddDays(1) : birth.Date;
        int jdn = SolarTerms.JulianDayNumber(dayDate.Year, dayDate.Month, dayDate.Day);
        // Stem and branch come from the day number modulo 10 and 12 with fixed offsets, so each
        // following day advances both by one.
        int dStem = Ganzhi.Mod(jdn + 9, 10);
        int dBranch = Ganzhi.Mod(jdn + 1, 12);

        BaziPillar? hour = null;
        if (hourKnown)
        {
            // Hour 23 gives 24/2 = 12, then mod 12 = 0. Hour 0 gives 0, hours 1–2 give 1, and hour
            // 3 gives 2.
            int hBranch = ((birth.Hour + 1) / 2) % 12; // 23–0 点为子(0)，1–2 点为丑(1)……
            // 时上起遁：甲己日甲子、乙庚丙、丙辛戊、丁壬庚、戊癸壬（子时 = 日干 ×2）
            hour = new BaziPillar(Ganzhi.Mod(dStem * 2 + hBranch, 10), hBranch);
        }

        return new BaziChart(birth, hourKnown, solarYear,
            new BaziPillar(yStem, yBranch), new BaziPillar(mStem, mBranch), new BaziPillar(dStem, dBranch), hour);
    }

    /// <summary>我克者（财）。</summary>
    public WuXing WealthElement => Ganzhi.Controls(DayMaster);
    public WuXing StrongestElement
    {
        get
        {
            int best = 0;
            // A strict comparison means a tie goes to the lowest element index. The same holds for
            // WeakestElement.
            for (int i = 1; i < 5; i++) if (ElementScores[i] > ElementScores[best]) best = i;
            return (WuXing)best;
        }
    }
    public WuXing WeakestElement
    {
        get
        {
            int worst = 0;
            for (int i = 1; i < 5; i++) if (ElementScores[i] < ElementScores[worst]) worst = i;
            return (WuXing)worst;
        }
    }
    /// <summary>已知的各柱（时辰未知时不含时柱）。</summary>
    public IEnumerable<BaziPillar> Pillars
    {
        get
        {
            yield return Year;
            yield return Month;
            yield return Day;
            if (Hour is not null) yield return Hour;
        }
    }

    // 藏干权重 第一=1 第二=0.35 其余=0.2；月支藏干再乘 1.5
    private static double[] ScoreElements(BaziPillar year, BaziPillar month, BaziPillar day, BaziPillar? hour)
    {
        var scores = new double[5];
        foreach (var p in new[] { year, month, day, hour })
        {
            if (p is null) continue;
            scores[(int)p.StemElement] += 1.0;
            // ReferenceEquals is used because records compare by value. A year pillar equal in
            // value to the month pillar must not get the 1.5 factor.
            double monthFactor = ReferenceEquals(p, month) ? 1.5 : 1.0;
            var hidden = Ganzhi.Hidden(p.Branch);
            for (int k = 0; k < hidden.Count; k++)
            {
                // Example: a month branch with three hidden stems adds 1.5, 0.525 and 0.3. The
                // same branch in another pillar adds 1, 0.35 and 0.2.
                double strength = k == 0 ? 1.0 : k == 1 ? 0.35 : 0.2;
                scores[(int)Ganzhi.StemElement(hidden[k])] += strength * monthFactor;
            }
        }
        return scores;
    }
}
