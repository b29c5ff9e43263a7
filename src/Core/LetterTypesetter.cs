namespace ObviZo.Core;
using System.Text.RegularExpressions;

/// <summary>
/// Splits a localized letter into a greeting, body paragraphs and a closing
/// for display.
/// </summary>
public static class LetterTypesetter
{
    // 称呼 + '！' or '．' at the start (TSV voiced beats: {称呼}！\n\n…).
    private static readonly Regex GreetingPrefix =
        new(@"^(?:\{称呼\})+[！!。：:．.]\s*", RegexOptions.Compiled);

    // Legacy letters.csv lines smashed several sentences into one logical "line".
    // Only used when the text has no structured blank-line layout.
    private static readonly Regex SentenceGap = new(
        @"(?<=[。！？」』])[ \t]+(?=\S)", RegexOptions.Compiled);
    /// <summary>
    /// Loose " - " between words marks an inline list item; only applied to flat legacy text, so a
    /// hyphen in structured letters survives.
    /// </summary>
    private static readonly Regex DashList = new(@"[ \t]+-[ \t]+", RegexOptions.Compiled);

    /// <summary>
    /// Split a localized letter into render blocks. Prefers the already
    /// reordered TSV shape (greeting / beats / closing); falls back to
    /// heuristic repair for older cell text.
    /// </summary>
    public static LetterParts Parse(string text)
    {
        // Normalizing first means later checks only ever see '\n' line ends and no outer
        // whitespace.
        text = UserProfile.NormalizeLetterOpening(Normalize(text));
        if (text.Length == 0) return new LetterParts("", Array.Empty<string>(), "");

        string greeting = "";
        // The prefix regex is anchored and repeats the placeholder, so "{称呼}{称呼}！" is taken as one
        // greeting; text without the placeholder keeps no greeting.
        var gm = GreetingPrefix.Match(text);
        if (gm.Success)
        {
            greeting = gm.Value.Trim();
            text = text[gm.Length..].TrimStart();
        }

        // Paragraphs separated by blank lines are authoritative.
        var body = (HasStructuredBreaks(text) ? SplitParas(text) : SplitParas(BurstWall(text)))
            .Where(p => p.Length > 0).ToList();

        string closing = "";
        // Only the last paragraph can become the closing; a single-paragraph letter that reads as
        // a closing leaves the body empty.
        if (body.Count > 0 && IsClosing(body[^1]))
        {
            closing = body[^1];
            body.RemoveAt(body.Count - 1);
        }

        return new LetterParts(greeting, body, closing);
    }

    /// <summary>Ordered text blocks for the UI, closing kept last.</summary>
    public static IEnumerable<string> Blocks(LetterParts parts)
    {
        // Empty greeting or closing is skipped so the UI never renders a blank block.
        if (parts.Greeting.Length > 0) yield return parts.Greeting;
        foreach (var b in parts.Body) yield return b;
        if (parts.Closing.Length > 0) yield return parts.Closing;
    }

    /// <summary>Structured layout already carries 称呼 and every body beat.</summary>
    private static bool HasStructuredBreaks(string text) =>
        text.Contains("\n\n", StringComparison.Ordinal) ||
        text.Count(c => c == '\n') >= 2;

    /// <summary>Legacy flat letters: burst sentence walls into paragraphs.</summary>
    private static string BurstWall(string text)
    {
        // Sentence gaps go first, then dash lists; both insert blank lines so SplitParas treats
        // each piece as its own paragraph.
        text = SentenceGap.Replace(text, "\n\n");
        text = DashList.Replace(text, "\n\n");
        return text;
    }

    /// <summary>
    /// Split on a blank line, collapsing the single newlines inside each
    /// paragraph.
    /// </summary>
    private static List<string> SplitParas(string text) =>
        text.Split(new[] { "\n\n" }, StringSplitOptions.None)
            .Select(p => string.Join(" ", p.Split('\n', StringSplitOptions.RemoveEmptyEntries)).Trim())
            .Where(p => p.Length > 0).ToList();

    /// <summary>
    /// Checked on the final body paragraph only; matching is ordinal, so the placeholder must
    /// appear literally with the full-width comma.
    /// </summary>
    private static bool IsClosing(string para)
    {
        var p = para.TrimStart();
        // Starts from the address form, or promises to tell her something.
        return p.StartsWith("{称呼}，", StringComparison.Ordinal)
            || p.Contains("小满觉得", StringComparison.Ordinal)
            || p.Contains("小满想说", StringComparison.Ordinal)
            || p.Contains("小满想告诉", StringComparison.Ordinal)
            || p.Contains("小滿覺得", StringComparison.Ordinal)
            || p.Contains("小滿想說", StringComparison.Ordinal);
    }

    /// <summary>
    /// Null becomes empty, which Parse returns as an all-empty LetterParts.
    /// </summary>
    private static string Normalize(string text) =>
        (text ?? "").Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace('\r', '\n').Trim();
}
