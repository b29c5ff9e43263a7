/*
 * Validates and formats lines for a word-chain game in which every line must contain a seed word.
 * Normalize is the shared cleanup, so Check, UseKey and FeihuaTalk.TryParse measure and compare
 * text with punctuation and extra spacing removed. ContainsSeed matches CJK seeds by substring,
 * also across the small simplified/traditional map, and matches Latin seeds only at a word start.
 * Typeset is separate: it adds display punctuation and, for unpunctuated Chinese, splits the line
 * into equal clauses.
 */
using System.Text;

namespace ObviZo.Core;

public static class FeihuaRules
{
    public const int MinZh = 4;
    public const int MinEn = 8;
    public const int MaxLen = 40;

    /// <summary>
    /// Simplified-to-traditional seed pairs. ContainsSeed looks them up in both directions, and
    /// DisplaySeed uses them only for zh-Hant.
    /// </summary>
    private static readonly Dictionary<string, string> HansToHant = new(StringComparer.Ordinal)
    {
        ["风"] = "風",
        ["云"] = "雲",
        ["灯"] = "燈",
    };

    public static bool English(string pack) =>
        string.Equals(pack, "en", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Any locale that doesn't normalize to "en" gets the Chinese pack.
    /// </summary>
    public static string PackFor(string locale) =>
        I18n.Normalize(locale) == "en" ? "en" : "zh";

    public static string DisplaySeed(string seed, string locale) =>
        I18n.Normalize(locale) == "zh-Hant" && HansToHant.TryGetValue(seed, out var hant)
            ? hant
            : seed;

    public static string Normalize(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        var sb = new StringBuilder(raw.Length);
        var t = raw.Trim();
        // Example: "  Wind, blows!! " becomes "Wind blows". Punctuation and symbols are dropped,
        // and each whitespace run becomes one space.
        foreach (var ch in t)
        {
            if (char.IsWhiteSpace(ch))
            {
                // A space is skipped when the buffer is empty or already ends in one. A space left
                // before dropped trailing punctuation is removed by the final Trim.
                if (sb.Length > 0 && sb[^1] != ' ')
                    sb.Append(' ');
                continue;
            }

            if (char.IsPunctuation(ch) || char.IsSymbol(ch))
                continue;

            sb.Append(ch);
        }

        return sb.ToString().Trim();
    }

    public static string UseKey(string line, bool english)
    {
        var n = Normalize(line);
        return english ? n.ToLowerInvariant() : n;
    }

    public static bool ContainsSeed(string line, string seed)
    {
        if (string.IsNullOrEmpty(line) || string.IsNullOrEmpty(seed))
            return false;

        // Any character above 127 sends the seed down the substring path, so accented Latin seeds
        // are treated like CJK ones.
        var cjk = false;
        foreach (var ch in seed)
        {
            if (ch <= 127)
                continue;
            cjk = true;
            break;
        }

        if (cjk)
        {
            if (line.Contains(seed, StringComparison.Ordinal))
                return true;
            if (HansToHant.TryGetValue(seed, out var hant) &&
                line.Contains(hant, StringComparison.Ordinal))
                return true;
            // Reverse lookup: a traditional seed also matches its simplified form in the line.
            foreach (var pair in HansToHant)
            {
                if (pair.Value == seed &&
                    line.Contains(pair.Key, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        // 拉丁词：须在词首出现（前面不是字母）
        var low = line.ToLowerInvariant();
        var s = seed.ToLowerInvariant();
        var i = 0;
        // Each occurrence is tried in turn and only the preceding character matters. Seed "rain"
        // matches "rainbow" but not "brain".
        while ((i = low.IndexOf(s, i, StringComparison.Ordinal)) >= 0)
        {
            if (i == 0 || !char.IsLetter(low[i - 1]))
                return true;
            i++;
        }

        return false;
    }

    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so an empty line reports Empty even
    /// though it also lacks the seed. Lengths are measured on normalized text, spaces included.
    /// </summary>
    public static FeihuaReject Check(string raw, string seed, ISet<string> used, bool english)
    {
        var n = Normalize(raw);
        if (n.Length == 0)
            return FeihuaReject.Empty;
        if (n.Length > MaxLen)
            return FeihuaReject.TooLong;
        if (!ContainsSeed(n, seed))
            return FeihuaReject.NoSeed;
        if (english)
        {
            if (n.Length < MinEn)
                return FeihuaReject.TooShort;
            // A line that is only the seed word is rejected as too short, whatever its length.
            if (string.Equals(n, seed, StringComparison.OrdinalIgnoreCase))
                return FeihuaReject.TooShort;
        }
        else if (n.Length < MinZh)
        {
            return FeihuaReject.TooShort;
        }

        // Counts distinct non-space characters, case-folded. "aaaa bbbb" has 2, so it fails the
        // English minimum of 4.
        if (DistinctCount(n) < (english ? 4 : 3))
            return FeihuaReject.Gibberish;
        // This matches only if the used set stores entries in the same UseKey form.
        if (used.Contains(UseKey(n, english)))
            return FeihuaReject.Repeat;

        return FeihuaReject.Ok;
    }

    /// <summary>
    /// 成条接龙只收一条场面句；展示时补逗号与句号。
    /// 七言整语言主动分句：十四拆七夜阑卧听风吹雨，十二拆六东风又绿江南岸。
    /// 已有标点原样留。
    /// </summary>
    public static string Typeset(string raw, bool english)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return "";
        var t = raw.Trim();
        if (english)
        {
            if (t.EndsWith('.') || t.EndsWith('!') || t.EndsWith('?') ||
                t.EndsWith('。'))
                return t;
            if (!char.IsLetter(t[^1]))
                return t;
            return t + ".";
        }

        // ASCII punctuation becomes full-width first so that the check below sees it.
        t = t
            .Replace(",", "，")
            .Replace(".", "。")
            .Replace(";", "；")
            .Replace("!", "！")
            .Replace("?", "？");
        // Existing punctuation is kept. A closing 。 is added only when the line doesn't already
        // end in 。, ！ or ？.
        if (t.IndexOfAny(['，', '。', '、', '；', '！', '？']) >= 0)
        {
            if (!EndsStop(t))
                t += "。";
            return t;
        }

        // Whitespace is dropped before counting, so clause lengths count only visible characters.
        var chars = t.Where(c => !char.IsWhiteSpace(c)).ToList();
        var n = chars.Count;
        if (n == 0)
            return "";
        var step = CutStep(n);
        if (step <= 0)
            return new string(chars.ToArray()) + "。";
        return Join(chars, step);
    }

    private static bool EndsStop(string t) =>
        t.EndsWith('。') || t.EndsWith('！') || t.EndsWith('？');

    /// <summary>
    /// Returns the clause length for n characters, or 0 for no split. 14, 21 and 28 give 7; 10 and
    /// 20 give 5. 15 is excluded from the five rule and gives 7, cutting 7, 7, 1. 13 gives 6,
    /// cutting 6, 6, 1. 9 and 11 give 0.
    /// </summary>
    private static int CutStep(int n)
    {
        if (n >= 14 && n % 7 == 0)
            return 7;
        if (n >= 10 && n != 15 && n % 5 == 0)
            return 5;
        return n switch
        {
            8 => 4,
            12 => 6,
            13 => 6,
            15 => 7,
            _ => 0,
        };
    }

    private static string Join(List<char> chars, int step)
    {
        var parts = new List<string>();
        // The last piece takes whatever is left, so it can be shorter than step.
        for (var i = 0; i < chars.Count; i += step)
            parts.Add(new string(chars.GetRange(i, Math.Min(step, chars.Count - i)).ToArray()));
        return string.Join("，", parts) + "。";
    }

    private static int DistinctCount(string line)
    {
        var set = new HashSet<char>();
        foreach (var ch in line)
        {
            if (!char.IsWhiteSpace(ch))
                set.Add(char.ToLowerInvariant(ch));
        }

        return set.Count;
    }
}
