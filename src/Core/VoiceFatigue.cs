/*
 * Reduces each reply to a punctuation-and-length fingerprint, keeps the last Window fingerprints
 * in a queue, and reports when all of them match. The caller records one fingerprint per reply
 * through Record and, when NeedsToneShift is true, can add the text from ShiftRule, which names
 * the repeated shape through Describe in English, traditional or simplified Chinese. An empty
 * fingerprint, meaning plain statements, never triggers a shift.
 */
using System.Text.RegularExpressions;

namespace ObviZo.Core;

/// <summary>
/// Remembers the sentence shape of the last few replies and asks for a
/// tone shift when they all repeat the same one. Texture, never content.
/// </summary>
public sealed class VoiceFatigue
{
    public const int Window = 3;
    readonly Queue<string> _recent = new();

    /// <summary>
    /// Counts as a stage action any full-width parenthetical of 2 to 12 characters or an ASCII one
    /// of 2 to 24.
    /// </summary>
    static readonly Regex StageMark = new(@"（[^）]{2,12}）|\([^)]{2,24}\)", RegexOptions.Compiled);

    /// <summary>Cadence of one reply; stable when the surface shape repeats.</summary>
    public static string Fingerprint(IReadOnlyList<string> bubbles)
    {
        // Bubbles are joined without separators, so the length check applies to the whole reply.
        var text = string.Join("", bubbles ?? Array.Empty<string>());
        var marks = new List<string>();
        if (text.Contains('？') || text.Contains('?')) marks.Add("q");
        if (text.Contains('~') || text.Contains('～')) marks.Add("tilde");
        if (text.Contains('…') || text.Contains("...", StringComparison.Ordinal)) marks.Add("ellipsis");
        if (StageMark.IsMatch(text)) marks.Add("stage");
        if (text.Length > 0 && text.Length <= 12) marks.Add("short");
        // Marks are added in a fixed order so the same shape gives the same string: "你在吗？～" yields
        // "q+tilde+short".
        return string.Join("+", marks);
    }

    public void Record(string fingerprint)
    {
        // Null is stored as empty, and the oldest entries are dropped so at most Window remain.
        _recent.Enqueue(fingerprint ?? "");
        while (_recent.Count > Window) _recent.Dequeue();
    }

    public bool NeedsToneShift()
    {
        // Until Window replies are recorded nothing can repeat.
        if (_recent.Count < Window) return false;
        var distinct = _recent.Distinct().Count();
        // Requires all entries identical and non-empty; Peek returns the oldest, which equals the
        // others when this holds.
        return distinct == 1 && _recent.Peek().Length > 0;
    }

    public string RepeatedFingerprint() => _recent.Count == 0 ? "" : _recent.Peek();

    public void Clear() => _recent.Clear();

    public static string Describe(string fingerprint, string locale)
    {
        var en = I18n.Normalize(locale) == "en";
        // An empty fingerprint names plain statements; unknown keys are ignored, and if none are
        // known a generic phrase is returned.
        if (string.IsNullOrEmpty(fingerprint))
            return en ? "plain statements" : "平述句";
        var parts = new List<string>();
        foreach (var k in fingerprint.Split('+'))
            switch (k)
            {
                case "q": parts.Add(en ? "questions" : "反问"); break;
                case "tilde": parts.Add(en ? "tildes" : "波浪号"); break;
                case "ellipsis": parts.Add(en ? "trailing ellipses" : "省略号"); break;
                case "stage": parts.Add(en ? "little actions" : "小动作"); break;
                case "short": parts.Add(en ? "very short lines" : "极短句"); break;
            }
        parts.RemoveAll(string.IsNullOrEmpty);
        if (parts.Count == 0)
            return en ? "the same cadence" : "同一种句式";
        var sep = en ? ", " : "、";
        return string.Join(sep, parts);
    }

    public static string ShiftRule(string fingerprint, string locale)
    {
        var shape = Describe(fingerprint, locale);
        // Normalized "en" and "zh-Hant" get their own text; any other locale falls to simplified
        // Chinese.
        return I18n.Normalize(locale) switch
        {
            "en" => $"# Tone shift (required)\n"
                    + $"The last {Window} replies all used the same sentence shape ({shape}).\n"
                    + "Change it this time:\n"
                    + "- If those were questions, state something instead\n"
                    + "- If those trailed off, use a period\n"
                    + "- If those were little actions, say one quiet line\n"
                    + "A single \"mm\" is allowed, or one plain sentence.\n"
                    + "A person does not use the same cadence every time.",
            "zh-Hant" => $"# 語氣調整（重要）\n"
                         + $"你最近連續 {Window} 次回覆都是同一種句式（{shape}）。\n"
                         + "這次必須換一種說法：\n"
                         + "- 如果之前都在反問，這次直接陳述\n"
                         + "- 如果之前都用省略號，這次用句號\n"
                         + "- 如果之前都在做小動作，這次安靜地說一句話\n"
                         + "可以只回一個「嗯」，或一句很平的話。\n"
                         + "真人不會每次都同一個腔調。",
            _ => $"# 语气调整（重要）\n"
                 + $"你最近连续 {Window} 次回复都是同一种句式（{shape}）。\n"
                 + "这次必须换一种说法：\n"
                 + "- 如果之前都在反问，这次直接陈述\n"
                 + "- 如果之前都用省略号，这次用句号\n"
                 + "- 如果之前都在做小动作，这次安静地说一句话\n"
                 + "可以只回一个「嗯」，或一句很平的话。\n"
                 + "真人不会每次都同一个腔调。",
        };
    }
}
