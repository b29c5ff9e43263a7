namespace ObviZo.Core;

public sealed record FortuneDay(
    string Date,           // yyyy-MM-dd
    BaziPillar DayPillar,
    FortuneLevel Level,
    int Score,
    WuXing DayElement,
    string WealthDirection,
    /// <summary>Index into its level's line pool.</summary>
    int LineIndex,
    int GoodForIndex,
    int WatchIndex,
    int WordsIndex,
    /// <summary>Index of the solar term falling on this day, or -1 on an ordinary day.</summary>
    int SolarTermIndex,
    string DayGodKey,
    int GodLineIndex,
    int JianChuIndex,
    int YiA,
    int YiB,
    int JiA,
    int JiB)
{
    public const int LinePool = 6;
    public const int GoodForPool = 4;
    public const int WatchPool = 6;
    public const int WordsPool = 6;
    public const int GodLinePool = 3;
    public const int AlmanacPool = 3;

    public string LevelKey => Level switch
    {
        FortuneLevel.Great => "great",
        FortuneLevel.Good => "good",
        FortuneLevel.Even => "even",
        _ => "careful",
    };

    public string LevelLabel => I18n.T($"fortune.level.{LevelKey}");

    public string Line => I18n.T($"fortune.line.{LevelKey}.{LineIndex}");

    public string GoodFor => I18n.T($"fortune.good_for.{ElementKey(DayElement)}.{GoodForIndex}");

    public string Watch => I18n.T($"fortune.watch.{LevelKey}.{WatchIndex}");

    public string Words => I18n.T($"fortune.words.{LevelKey}.{WordsIndex}");

    public string WealthDirectionLabel => I18n.T($"fortune.dir.{WealthDirection}");

    public string DayGodTitle => I18n.T($"fortune.god.{DayGodKey}");

    public string DayGodLine => I18n.T($"fortune.god.{DayGodKey}.line.{GodLineIndex}");

    public string JianChuKey => ObviZo.Core.JianChu.Key(JianChuIndex);

    public string YiText => JoinAlmanac("yi", YiA, YiB);

    public string JiText => JoinAlmanac("ji", JiA, JiB);

    // Two clauses sit in one cell. A first clause that already ends in a full stop
    // is followed directly; otherwise the localised list separator goes between them.
    private string JoinAlmanac(string side, int a, int b)
    {
        string first = I18n.T($"fortune.{side}.{JianChuKey}.{a}").Trim();
        string second = I18n.T($"fortune.{side}.{JianChuKey}.{b}").Trim();
        if (first.EndsWith('。') || first.EndsWith('．'))
        {
            return first + second;
        }
        return first + I18n.T("fortune.list_sep") + second;
    }

    public bool IsSolarTermDay => SolarTermIndex >= 0;

    public static string ElementKey(WuXing element) => element switch
    {
        WuXing.Wood => "wood",
        WuXing.Fire => "fire",
        WuXing.Earth => "earth",
        WuXing.Metal => "metal",
        _ => "water",
    };

    /// <summary>
    /// The reading for one chart on one local date. The same chart and date always
    /// give the same day, since every pick is seeded from the chart and the date text.
    /// </summary>
    public static FortuneDay For(BaziChart chart, DateTime day)
    {
        DateTime date = day.Date;
        int jdn = SolarTerms.JulianDayNumber(date.Year, date.Month, date.Day);
        // The day pillar comes straight from the Julian day number, so it cycles every 60 days
        // regardless of the chart; the +9 and +1 offsets align the stem and branch counters.
        BaziPillar today = new(Ganzhi.Mod(jdn + 9, 10), Ganzhi.Mod(jdn + 1, 12));

        int score = Weigh(chart, today);
        // Weigh ranges from -3 to 3: 2 and 3 are great, 1 good, 0 and -1 even, -2 and -3 careful.
        FortuneLevel level = score switch
        {
            >= 2 => FortuneLevel.Great,
            1 => FortuneLevel.Good,
            >= -1 => FortuneLevel.Even,
            _ => FortuneLevel.Careful,
        };

        string key = date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // Seeding from the fingerprint and the date text keeps every pick stable for one chart and
        // day while differing across charts on the same day.
        ulong seed = StableHash(chart.Fingerprint + "|" + key);

        int monthGateBranch = SolarTerms.MonthGateBranch(SolarTerms.MonthGateAt(date).Item1);
        // yiA reuses the same seed bits as YiA, so it equals YiA.
        int yiA = Slice(seed, 48, 3);
        int jiA = Slice(seed, 56, 3);

        // Each pick reads its own byte of the seed so the picks vary independently; YiA and JiA
        // share bytes 48 and 56 with yiA and jiA, and those bytes end at bit 63.
        return new FortuneDay(
            Date: key,
            DayPillar: today,
            Level: level,
            Score: score,
            DayElement: today.StemElement,
            WealthDirection: PickWealthDirection(chart, seed),
            LineIndex: Slice(seed, 0, LinePool),
            GoodForIndex: Slice(seed, 8, GoodForPool),
            WatchIndex: Slice(seed, 16, WatchPool),
            WordsIndex: Slice(seed, 24, WordsPool),
            SolarTermIndex: SolarTermOn(date),
            DayGodKey: ShiShen.Key(ShiShen.Of(chart.Day.Stem, today.Stem)),
            GodLineIndex: Slice(seed, 40, GodLinePool),
            JianChuIndex: JianChu.Of(today.Branch, monthGateBranch),
            YiA: Slice(seed, 48, AlmanacPool),
            YiB: (yiA + 1 + Slice(seed, 52, 2)) % AlmanacPool,
            JiA: Slice(seed, 56, AlmanacPool),
            JiB: (jiA + 1 + Slice(seed, 60, 2)) % AlmanacPool);
    }

    /// <summary>
    /// How the day lands for <i>this</i> chart: a favourable stem element adds two,
    /// an unfavourable one takes two away; the branch element counts one either way.
    /// </summary>
    private static int Weigh(BaziChart chart, BaziPillar today)
    {
        int score = 0;

        // Favourable is checked first, so an element listed in both sets counts as favourable.
        if (chart.Favorable.Contains(today.StemElement))
        {
            score += 2;
        }
        else if (chart.Unfavorable.Contains(today.StemElement))
        {
            score -= 2;
        }

        // The earthly branch weighs less than the stem.
        if (chart.Favorable.Contains(today.BranchElement))
        {
            score += 1;
        }
        else if (chart.Unfavorable.Contains(today.BranchElement))
        {
            score -= 1;
        }

        return score;
    }

    private static string PickWealthDirection(BaziChart chart, ulong seed)
    {
        // Branches fix directions; any branch of the wealth element will do.
        WuXing wealth = chart.WealthElement;
        List<int> candidates = [];
        for (int branch = 0; branch < 12; branch++)
        {
            if (Ganzhi.BranchElement(branch) == wealth)
            {
                candidates.Add(branch);
            }
        }
        // Only reached when no branch matches the wealth element; east is the fixed fallback.
        if (candidates.Count == 0)
        {
            return "east";
        }
        return Ganzhi.Direction(candidates[Slice(seed, 32, candidates.Count)]);
    }

    /// <summary>
    /// Which term, if any, falls on this date. Each month holds two candidate terms.
    /// </summary>
    private static int SolarTermOn(DateTime date)
    {
        // Term indices run so that month m holds terms 2(m-2) and 2(m-2)+1, e.g. March gives 2 and
        // 3; January wraps to 22 and 23.
        int start = date.Month == 1 ? 22 : (date.Month - 2) * 2;
        for (int index = start; index <= start + 1; index++)
        {
            if (SolarTerms.Term(date.Year, index).Date == date)
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Takes one byte at the given bit offset and reduces it into the pool, e.g. byte 0x2A (42)
    /// with pool 6 gives 0; pools of one or fewer always give 0. The small modulo bias from 256 is
    /// kept.
    /// </summary>
    private static int Slice(ulong seed, int shift, int poolSize) =>
        poolSize > 1 ? (int)((seed >> shift & 0xFF) % (ulong)poolSize) : 0;

    /// <summary>
    /// FNV-1a 64. Never <see cref="HashCode"/>: .NET randomises that per process,
    /// and seeding from it would have the chart read differently on every launch.
    /// </summary>
    public static ulong StableHash(string text)
    {
        const ulong Prime = 1099511628211ul;
        // FNV-1a mixes each UTF-16 char whole rather than byte by byte, so the hash differs from
        // the byte-wise form; changing it would reshuffle every stored reading.
        ulong hash = 14695981039346656037ul;

        foreach (char c in text)
        {
            // XOR before multiply is what makes this FNV-1a rather than FNV-1.
            hash ^= c;
            hash *= Prime;
        }

        return hash;
    }
}
