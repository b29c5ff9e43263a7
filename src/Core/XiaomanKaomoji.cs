using System.Collections.Generic;

namespace ObviZo.Core;

/// <summary>
/// Weaves one kaomoji face into a reply that has none. Stickers and action
/// lines are never touched; if the reply already carries a face, nothing changes.
/// </summary>
public static class XiaomanKaomoji
{
    /// <summary>Her voice already carries one — from the prompt or from us.</summary>
    public static bool HasFace(string? text)
    {
        var t = text ?? "";
        return t.Contains('ω') || t.Contains('▽') || t.Contains('︿') || t.Contains('´') || t.Contains('•')
               || t.Contains(">_<", StringComparison.Ordinal) || t.Contains("QwQ", StringComparison.Ordinal) || t.Contains("T_T", StringComparison.Ordinal);
    }

    /// <summary>
    /// Put a face on the last spoken line. Never touches stickers or action
    /// lines, and does nothing when any line already carries a face.
    /// Does nothing to a list or help text.
    /// </summary>
    public static IReadOnlyList<string> Weave(IReadOnlyList<string>? bubbles)
    {
        // A null list comes back as an empty array; an empty list comes back as it is.
        if (bubbles is not { Count: > 0 }) return bubbles ?? Array.Empty<string>();
        for (var i = 0; i < bubbles.Count; i++)
            if (!XiaomanStickers.IsMarker(bubbles[i]) && HasFace(bubbles[i]))
                return bubbles;
        if (LooksLikeHelp(bubbles)) return bubbles;

        // The mood is read from all the bubbles together, while the face goes on just one line.
        var face = Pick(string.Join("\n", bubbles));
        var list = new List<string>(bubbles);
        for (var i = list.Count - 1; i >= 0; i--)
        {
            // Walks back from the end so the face lands on the last line that is neither a sticker
            // nor an action.
            if (XiaomanStickers.IsMarker(list[i])) continue;
            if (ChatBubble.IsActionLine(list[i])) continue;
            list[i] = Attach(list[i], face);
            return list;
        }
        // Only stickers or action lines: the reply is returned unchanged.
        return bubbles;
    }

    /// <summary>
    /// Pick a face matching the mood of the text — 开心/紧张/委屈/
    /// 晚安/(´・ω・`) as the fallback.
    /// </summary>
    static string Pick(string text)
    {
        // The checks run in order and the first match wins, so confusion words win over happy
        // ones.
        if (text.Contains("不懂") || text.Contains("陌生") || text.Contains("什么字") || text.Contains("這個字") || text.Contains("这个字"))
            return "(｡•́︿•̀｡)";
        if (text.Contains("开心") || text.Contains("開心") || text.Contains("嘿嘿") || text.Contains("哈哈"))
            return "(´▽`)";
        if (text.Contains("害怕") || text.Contains("吓") || text.Contains("嚇") || text.Contains("担心") || text.Contains("擔心"))
            return "(´；ω；`)";
        if (text.Contains("委屈") || text.Contains("哼") || text.Contains("生气") || text.Contains("生氣"))
            return "(>_<)";
        if (text.Contains("晚安") || text.Contains("睡觉") || text.Contains("睡覺"))
            return "(´-ω-`)";
        if (text.Contains("想你") || text.Contains("想妳"))
            return "(´；ω；`)";
        return "(´・ω・`)";
    }

    static string Attach(string line, string face)
    {
        var t = (line ?? "").TrimEnd();
        if (t.Length == 0) return face;
        var last = t[^1];
        // The face goes before one trailing punctuation mark, so "好呀！" becomes "好呀(´▽`)！".
        if (last is '!' or '?' or '~' or '…' or '。' or '！' or '？' or '～')
            return t[..^1] + face + last;
        return t + face;
    }

    /// <summary>
    /// Help panels are not diary entries — '**' markup with digits, or list rows.
    /// List-shaped rows need two (one-line disclaimers stay eligible).
    /// </summary>
    static bool LooksLikeHelp(IReadOnlyList<string> bubbles)
    {
        var bulletRows = 0;
        foreach (var b in bubbles)
        {
            // One bubble with "**" and any digit is enough to count as help.
            if (b.Contains("**", StringComparison.Ordinal) && b.Any(char.IsDigit))
                return true;
            foreach (var row in b.Split('\n'))
                if (ChatMarkup.LooksLikeList(row.Trim()))
                    bulletRows++;
        }
        // List rows are counted across all bubbles; two rows mark help, one does not.
        return bulletRows >= 2;
    }
}
