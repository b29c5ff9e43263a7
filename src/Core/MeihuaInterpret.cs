namespace ObviZo.Core;

/// <summary>
/// 体用 reading for one cast: the body and use trigrams, their relation, and
/// the final relation after the moving line changes.
/// </summary>
public readonly record struct TiYongReading(
    Trigram Ti,
    Trigram Yong,
    TiYongKind Relation,
    TiYongKind Final
);

/// <summary>
/// Deeper meaning for one 梅花 cast, kept apart from <see cref="MeihuaEngine"/>.
/// </summary>
public static class MeihuaInterpret
{
    public static TiYongReading Relation(MeihuaResult result)
    {
        // Moving line 4–6 lies in the upper trigram, making it 用 and the lower one 体; lines 1–3 do
        // the opposite.
        bool yaoShang = result.DongYao >= 4;
        Trigram ti = yaoShang ? result.BenGua.Lower : result.BenGua.Upper;
        Trigram yong = yaoShang ? result.BenGua.Upper : result.BenGua.Lower;
        // The changed trigram is taken from the same half as 用, since only that half's line flips.
        Trigram bian = yaoShang ? result.BianGua.Upper : result.BianGua.Lower;

        // Both comparisons use 体 as the body, so the final relation reads 变 against the unchanged
        // 体.
        return new TiYongReading(
            ti,
            yong,
            Compare(yong.Element, ti.Element),
            Compare(bian.Element, ti.Element));
    }

    /// <summary>Stable string key for a 体用 arc (not a display label).</summary>
    public static string KindKey(TiYongKind kind) => kind switch
    {
        TiYongKind.YongShengTi => "yong_sheng_ti",
        TiYongKind.TiShengYong => "ti_sheng_yong",
        TiYongKind.YongKeTi => "yong_ke_ti",
        TiYongKind.TiKeYong => "ti_ke_yong",
        _ => "bihe",
    };

    /// <summary>Card-stable picker: the same hexagram + moving line always pick the
    /// same variant (via <see cref="FortuneDay.StableHash"/>).</summary>
    public static string Line(MeihuaResult result, string prefix, TiYongKind kind)
    {
        // Hash input includes the prefix, so different sections of one card can pick different
        // variants; only two variants, 0 or 1, exist per key.
        int pick = (int)(FortuneDay.StableHash($"{result.BenGua.Name}|{result.DongYao}|{prefix}") % 2);
        return I18n.T($"divination.{prefix}.{KindKey(kind)}.{pick}");
    }

    /// <summary>
    /// Four-rung ladder from the 体用 mapping:
    /// <c>yong_sheng_ti</c> great → <c>{ti_ke_yong, bihe}</c> good →
    /// <c>ti_sheng_yong</c> even → else hard.
    /// </summary>
    public static DivinationGrade Grade(TiYongReading reading) => reading.Relation switch
    {
        TiYongKind.YongShengTi => DivinationGrade.Great,
        TiYongKind.TiKeYong or TiYongKind.BiHe => DivinationGrade.Good,
        TiYongKind.TiShengYong => DivinationGrade.Even,
        _ => DivinationGrade.Hard,
    };

    /// <summary>
    /// Keys must match the translation tables; anything unknown maps to "hard".
    /// </summary>
    public static string GradeKey(DivinationGrade grade) => grade switch
    {
        DivinationGrade.Great => "great",
        DivinationGrade.Good => "good",
        DivinationGrade.Even => "even",
        _ => "hard",
    };

    /// <summary>
    /// One life-situation line. The situation is the visitor's own question,
    /// placed after the grade. Variant by <see cref="FortuneDay.StableHash"/>
    /// over hexagram + moving line, same convention as <see cref="Line"/>.
    /// </summary>
    public static string MatterLine(MeihuaResult result, string question)
    {
        var grade = Grade(Relation(result));
        // Uses the fixed "matter" tag, so its variant is independent of the Line picks for that
        // card.
        int pick = (int)(FortuneDay.StableHash($"{result.BenGua.Name}|{result.DongYao}|matter") % 2);
        string matter = string.IsNullOrWhiteSpace(question)
            ? I18n.T("divination.matter_unsaid_short")
            : question.Trim();
        return I18n.T($"divination.matter.{GradeKey(grade)}.{pick}", ("matter", matter));
    }

    /// <summary>
    /// 卦辞 (judgement) or 象辞 (image) for a King-Wen number. Empty when
    /// unknown — caller skips the line.
    /// </summary>
    public static string Gloss(Hexagram hex, string part)
    {
        int n = hex.KingWenOrder;
        if (n < 1 || n > 64) return "";
        return I18n.T($"divination.gloss.{n:00}.{part}");
    }

    /// <summary>
    /// A hexagram's 爻辞 for one moving line; lines outside 1–6 read as line 1.
    /// Empty when the hexagram number is unknown.
    /// </summary>
    public static string YaoPlain(Hexagram hex, int line)
    {
        int n = hex.KingWenOrder;
        // Position is clamped before the hexagram check; an unknown hexagram still returns empty.
        int pos = line is >= 1 and <= 6 ? line : 1;
        if (n < 1 || n > 64) return "";
        return I18n.T($"divination.gloss.{n:00}.yao{pos}");
    }

    /// <summary>
    /// Checks run in this order; with five elements in a cycle, the last case is the only one left,
    /// incoming being controlled by body.
    /// </summary>
    public static TiYongKind Compare(WuXing incoming, WuXing body)
    {
        if (incoming == body) return TiYongKind.BiHe;
        if (Generates(incoming, body)) return TiYongKind.YongShengTi;
        if (Generates(body, incoming)) return TiYongKind.TiShengYong;
        if (Controls(incoming, body)) return TiYongKind.YongKeTi;
        return TiYongKind.TiKeYong;
    }

    /// <summary>One step on in the generating cycle.</summary>
    private static bool Generates(WuXing from, WuXing to) =>
        ((int)from + 1) % 5 == (int)to;

    /// <summary>Two steps on in the cycle.</summary>
    private static bool Controls(WuXing from, WuXing to) =>
        ((int)from + 2) % 5 == (int)to;
}
