namespace ObviZo.Core;

/// <summary>
/// Display names for pillars, elements and birth hours, in Chinese characters
/// when the app runs in Chinese and romanised otherwise.
/// </summary>
public static class FortuneText
{
    /// <summary>Birth hours offered to choose from.</summary>
    public static readonly int[] HourChoices = [23, 0, 2, 4, 6, 8, 10, 12, 14, 16, 18, 20, 22];

    /// <summary>Every language but Chinese shows the romanised names.</summary>
    public static bool Romanised => !I18n.Language.StartsWith("zh", StringComparison.OrdinalIgnoreCase);

    public static string Pillar(BaziPillar pillar) => Romanised ? pillar.Pinyin : pillar.Name;

    public static string Element(WuXing element) => Romanised ? Ganzhi.ElementPinyin[(int)element] : Ganzhi.ElementNames[(int)element];

    public static string Elements(IEnumerable<WuXing> elements) => Romanised
        ? string.Join("/", elements.Select(Element))
        : string.Concat(elements.Select(Element));

    /// <summary>
    /// Label for a birth-hour choice: its earthly branch name and the span it covers.
    /// The first branch is split at midnight into 23:00–24:00 and 00:00–01:00.
    /// </summary>
    public static string HourOption(int hour)
    {
        // Each branch spans two hours starting on odd hours, so hour+1 halved gives it: 23 and 0
        // both give branch 0, 2 gives 1, 22 gives 11.
        int branch = ((hour + 1) / 2) % 12;
        string branchName = Romanised ? Ganzhi.BranchPinyin[branch] : Ganzhi.BranchNames[branch];
        // 23 and 0 are the two halves of the first branch split at midnight; every other choice h
        // covers h-1 to h+1, e.g. 4 covers 03:00 to 05:00.
        int start = hour == 23 ? 23 : hour == 0 ? 0 : hour - 1;
        int end = hour == 23 ? 24 : hour == 0 ? 1 : start + 2;

        return I18n.T("fortune.hour_option",
            ("name", branchName),
            ("from", $"{start:00}:00"),
            ("to", end == 24 ? "24:00" : $"{end:00}:00"));
    }
}
