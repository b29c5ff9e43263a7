namespace ObviZo.Core;

/// <summary>
/// A traditional "fortune" read-out for one day: colours you should wear, flowers you should
/// keep about, which way to face for wealth and for people, and whether today's branch ties
/// with the user's year branch.
///
/// Everything here is a function of (<see cref="BaziChart"/>, <see cref="FortuneDay"/>) — same
/// date, same chart, same advice.
///
/// Rules:
///   • Colours to wear: today's element first, then the chart's favourable element(s),
///     deduplicated, at most four. wood→green, fire→red, earth→yellow, metal→white, water→black.
///   • Flowers to keep about: likewise, at most two.
///   • Wealth point: taken from today's fortune reading.
///   • People point: the 桃花 (peach-blossom) branch for the user's YEAR branch (酉 for 申子辰,
///     午 for 巳酉丑, 卯 for 寅午戌, 子 for 亥卯未). Active flag is "today's day branch IS the
///     peach-blossom branch".
///   • Branch tie: today's day branch against the user's year branch.
///   • Caution line and vibe line: taken from today's fortune reading.
/// </summary>
/// <param name="FavorColors">Up to four colour keys: today's element first, then the chart's favourable element(s).</param>
/// <param name="FavorFlowers">Up to two flower keys: today's element first, then the chart's favourable element(s).</param>
/// <param name="WealthDirection">Direction of today's wealth, as given by the day reading.</param>
/// <param name="PeopleDirection">Direction of the 桃花 (peach-blossom) branch for the user's year branch.</param>
/// <param name="PeopleLuckActiveToday">True when today's day branch IS the user's peach-blossom branch.</param>
/// <param name="CautionLine">The day reading's caution line.</param>
/// <param name="VibeLine">The day reading's overall line.</param>
/// <param name="Tie">The tie between today's day branch and the user's year branch.</param>
public sealed record FortuneAdvice(
    IReadOnlyList<string> FavorColors,
    IReadOnlyList<string> FavorFlowers,
    string WealthDirection,
    string PeopleDirection,
    bool PeopleLuckActiveToday,
    string CautionLine,
    string VibeLine,
    BranchTie Tie)
{
    // Colour keys per element, ordered most-recommended-first. The labels live in the resources.
    private static readonly string[][] Colors =
    [
        /* wood  */ ["green",  "teal",    "olive"],
        /* fire  */ ["red",    "purple",  "crimson"],
        /* earth */ ["yellow", "khaki",   "brown"],
        /* metal */ ["white",  "silver",  "gold"],
        /* water */ ["black",  "blue",    "navy"],
    ];

    // Flower keys per element, ordered most-recommended-first. The labels live in the resources.
    private static readonly string[][] Flowers =
    [
        /* wood  */ ["orchid",      "bamboo",       "willow"],
        /* fire  */ ["camellia",   "pomegranate",  "rose"],
        /* earth */ ["sunflower",  "daisy",        "osmanthus"],
        /* metal */ ["chrysanthemum","bellflower", "lily"],
        /* water */ ["narcissus",  "lotus",        "lavender"],
    ];

    /// <summary>Build today's advice for a user.</summary>
    /// <param name="chart">The user's Bazi chart (Eight Characters).</param>
    /// <param name="day">Today's fortune reading for the user (the FortuneDay contract).</param>
    public static FortuneAdvice From(BaziChart chart, FortuneDay day)
    {
        // Today's element and the chart's favourable element each get their colour list.
        // Deduplicate (no double red).
        var favorColors = new List<string>();
        var favorFlowers = new List<string>();

        // Today's element first.
        Add(favorColors, ColorsFor(day.DayElement), take: 1);
        Add(favorFlowers, FlowersFor(day.DayElement), take: 1);

        // Then the chart's favourable band.
        foreach (var fav in chart.Favorable)
        {
            // For the daily colour list, the favourable band contributes two colours.
            Add(favorColors, ColorsFor(fav), take: 2);
            // Each favourable element adds at most one flower, against two colours. With a single
            // favourable element the list reaches two flowers and five colours before the final
            // cap.
            Add(favorFlowers, FlowersFor(fav), take: 1);
        }

        // Fall back to the day master's element when nothing was added.
        if (favorColors.Count == 0)
        {
            Add(favorColors, ColorsFor(chart.DayMaster), take: 1);
        }

        if (favorFlowers.Count == 0)
        {
            Add(favorFlowers, FlowersFor(chart.DayMaster), take: 1);
        }

        // Branch holds the peach-blossom branch index itself. Ganzhi.Direction receives a branch
        // index both here and inside PeachBlossomDirection.
        var peachBlossom = PeachBlossomDirection(chart);
        // This uses the same branch rule as the direction, so the flag and the people point always
        // refer to the same branch.
        var peopleActive = IsPeopleLuckActive(chart, day);

        // The caps are applied only here, after all additions, so today's element and the earliest
        // favourable entries are the ones that survive the cut to four colours and two flowers.
        return new FortuneAdvice(
            Enumerable.ToList(Enumerable.Take(favorColors, 4)),
            Enumerable.ToList(Enumerable.Take(favorFlowers, 2)),
            day.WealthDirection,
            Ganzhi.Direction(peachBlossom.Branch),
            peopleActive,
            day.Watch,
            day.Line,
            BranchTies.Of(day.DayPillar.Branch, chart.Year.Branch));
    }

    /// <summary>Localized one-sentence read on the day's tie-line (冲 / 合), if any.</summary>
    public string? TieLine => Tie switch
    {
        BranchTie.Clash => I18n.T("fortune.chong.line"),
        BranchTie.Combine => I18n.T("fortune.he.line"),
        _ => null,
    };

    private static void Add(List<string> into, IReadOnlyList<string> source, int take)
    {
        var added = 0;
        // The cap counts only names not already in the list.
        foreach (var name in source)
        {
            // List.Contains compares strings by value, so dedup works across elements that share a
            // key. The order of first appearance is kept, which is what makes today's element
            // lead.
            if (!into.Contains(name))
            {
                into.Add(name);
                // The cap counts only names actually appended, so a source whose leading keys are
                // already present still contributes up to take new ones further down its list. For
                // example, if "red" is already there and take is 2, fire adds "purple" and
                // "crimson".
                if (++added >= take)
                {
                    return;
                }
            }
        }
    }

    /// <summary>The 桃花 (peach-blossom) branch for the user's year branch and its direction.</summary>
    public static (int Branch, string Direction) PeachBlossomDirection(BaziChart chart)
    {
        // Only the year branch matters here. The day master and the other pillars play no part in
        // the people point.
        var branch = PeachBranchFor(chart.Year.Branch);
        return (branch, Ganzhi.Direction(branch));
    }

    /// <summary>Today's day branch is the user's peach-blossom branch.</summary>
    public static bool IsPeopleLuckActive(BaziChart chart, FortuneDay day)
        => day.DayPillar.Branch == PeachBranchFor(chart.Year.Branch);

    // The 桃花 (peach blossom) branch for each of the four branch groups.
    public static int PeachBranchFor(int branch) => (branch % 4) switch
    {
        0 => 9,  // 酉 (申子辰)
        1 => 6,  // 午 (巳酉丑)
        2 => 3,  // 卯 (寅午戌)
        _ => 0,  // 子 (亥卯未)
    };

    /// <summary>
    /// The element's integer value indexes the array directly, so WuXing must keep the order wood,
    /// fire, earth, metal, water. A value outside 0–4 throws IndexOutOfRangeException.
    /// </summary>
    public static IReadOnlyList<string> ColorsFor(WuXing element) => Colors[(int)element];

    public static IReadOnlyList<string> FlowersFor(WuXing element) => Flowers[(int)element];

    /// <summary>Colour and flower keys are looked up in the resources
    /// (<c>fortune.color.green</c>, <c>fortune.flower.orchid</c>, etc.).</summary>
    public static string ColorLabel(string key) => I18n.T("fortune.color." + key);

    /// <summary>
    /// The key is not checked against the list. Any string is concatenated into a resource name as
    /// it stands.
    /// </summary>
    public static string FlowerLabel(string key) => I18n.T("fortune.flower." + key);

    public IReadOnlyList<string> FavorColorLabels
        => Enumerable.ToList(Enumerable.Select(FavorColors, ColorLabel));

    public IReadOnlyList<string> FavorFlowerLabels
        => Enumerable.ToList(Enumerable.Select(FavorFlowers, FlowerLabel));

    /// <summary>
    /// The localized direction word for the people-luck point.
    /// </summary>
    public string PeopleDirectionLabel => I18n.T("fortune.dir." + PeopleDirection);

    /// <summary>
    /// The wealth direction comes from FortuneDay unchanged, so the resources need a fortune.dir
    /// entry for every value the day reading can produce.
    /// </summary>
    public string WealthDirectionLabel => I18n.T("fortune.dir." + WealthDirection);
}
