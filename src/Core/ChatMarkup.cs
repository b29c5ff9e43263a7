using System.Text;
using System.Text.RegularExpressions;

namespace ObviZo.Core;

/// <summary>
/// Turns a model reply into styled runs. The model writes in markdown; the chat
/// bubble renders that instead of showing the raw ** and () markers.
///
/// Parse is pure. Colours and weight are the view's job.
/// </summary>
public static class ChatMarkup
{
    /// <summary>What the renderer should make of a span.</summary>
    public enum Kind
    {
        Body,
        /// <summary>**bold** around a figure or a longer phrase, and bare figures like 32°C.</summary>
        Key,
        /// <summary>**bold** around a short name or phrase, no digits.</summary>
        Label,
        /// <summary>A short parenthetical.</summary>
        Stage,
        /// <summary>A parenthetical that opens 来源 or 出处.</summary>
        Cite,
        /// <summary>A hard line break in the source.</summary>
        Break
    }

    public readonly record struct Run(Kind Kind, string Text);

    /// <summary>A line to its place. Asked for so a bubble can tell a list from prose.</summary>
    public enum BlockKind
    {
        /// <summary>Ordinary text.</summary>
        Text,
        /// <summary>"1.方法一：" and friends.</summary>
        ListItem,
        /// <summary>A line that is wholly a stage or cite parenthetical.</summary>
        StageLine,
        /// <summary>Blank lines after some content, collapsed into one.</summary>
        Gap
    }

    // Figures that count as Key without bold: exchange rates, money, percentages, temperatures.
    private static readonly Regex Fact = new(
        @"1美元\s*[≈~＝=]\s*\d+(?:\.\d+)?\s*元" +
        @"|\d{1,8}(?:\.\d{1,6})?\s*(?:元|美元|人民币|万元|%|％)" +
        @"|-?\d{1,3}(?:\.\d+)?\s*°C", RegexOptions.Compiled);

    /// <summary>Split a reply into runs, in reading order.</summary>
    public static List<Run> Parse(string? text)
    {
        // Returns an empty list for null or empty input, so callers never need to check for null.
        var runs = new List<Run>();
        if (string.IsNullOrEmpty(text)) return runs;

        int len = text.Length;
        int i = 0;

        while (i < len)
        {
            char ch = text[i];

            // A carriage return is dropped rather than breaking, so "\r\n" produces exactly one
            // Break run.
            if (ch == '\r') { i++; continue; }

            if (ch == '\n')
            {
                runs.Add(new Run(Kind.Break, "\n"));
                i++;
                continue;
            }

            // **bold**. Closed by the next "**".
            if (ch == '*' && i + 1 < len && text[i + 1] == '*')
            {
                // This uses an ordinal search for the next "**". Unmatched "**" with no closer
                // falls through and is emitted as body text, stars included.
                int close = text.IndexOf("**", i + 2, StringComparison.Ordinal);
                if (close >= 0)
                {
                    var inner = text[(i + 2)..close].Replace("\r", "");
                    // "****" closes immediately with nothing inside. It produces no run and both
                    // markers are consumed.
                    if (inner.Length > 0)
                        runs.Add(new Run(ClassifyBold(inner), inner));
                    i = close + 2;
                    continue;
                }
            }

            // Parenthetical. Cite first, then stage; anything else stays body.
            if (ch == '(' || ch == '\uff08')
            {
                // A full-width opener only closes on a full-width closer, and an ASCII one only on
                // ASCII. Mixed pairs are left as body.
                char closeCh = ch == '\uff08' ? '\uff09' : ')';
                // The search does not track nesting. In "(a (b) c)", the first ")" closes, so the
                // inner text is "a (b".
                int close = text.IndexOf(closeCh, i + 1);
                if (close > i)
                {
                    var inner = text[(i + 1)..close];
                    // Cite is tested before stage because IsStage rejects anything containing 来源.
                    // A leading 来源 still has to be caught here.
                    if (IsCite(inner)) runs.Add(new Run(Kind.Cite, inner.Trim()));
                    else if (IsStage(inner)) runs.Add(new Run(Kind.Stage, inner.Trim()));
                    else AppendBody(runs, text[i..(close + 1)]);
                    i = close + 1;
                    continue;
                }
                // No closing bracket. It is body.
            }

            // The search starts at i + 1 so the current character is always consumed. A stray '*'
            // or an unclosed '(' cannot stall the loop.
            int next = NextSpecial(text, i + 1);
            AppendBody(runs, text[i..next]);
            i = next;
        }

        // Bare figures are only searched in Body runs. Text already inside bold or a parenthetical
        // is never split again.
        return HighlightFacts(runs);
    }

    /// <summary>Plain text with the stage parentheticals left out.</summary>
    public static string WithoutStage(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return "";
        var sb = new StringBuilder();
        foreach (var r in Parse(text))
            if (r.Kind != Kind.Stage) sb.Append(r.Kind == Kind.Break ? "\n" : r.Text);
        // Trim drops the whitespace left where a stage sat at the start or end.
        return sb.ToString().Trim();
    }

    /// <summary>One kind per line, blank lines after content kept as one Gap.</summary>
    public static List<(BlockKind Kind, string Text)> SplitBlocks(string? text)
    {
        var blocks = new List<(BlockKind, string)>();
        if (string.IsNullOrEmpty(text)) return blocks;

        foreach (var raw in text.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (string.IsNullOrWhiteSpace(line))
            {
                // A Gap is only added after content and never twice in a row. Leading blank lines
                // produce nothing. Trailing blank lines still leave one Gap at the end.
                if (blocks.Count > 0 && blocks[^1].Item1 != BlockKind.Gap) blocks.Add((BlockKind.Gap, ""));
                continue;
            }
            var t = line.Trim();
            // The list test runs first, so "1.(…)" is a ListItem even when the rest looks like a
            // stage.
            if (LooksLikeList(t)) blocks.Add((BlockKind.ListItem, t));
            else if (IsWholeLineStage(t)) blocks.Add((BlockKind.StageLine, t));
            else blocks.Add((BlockKind.Text, t));
        }
        return blocks;
    }

    public static bool HasKeyFact(IEnumerable<Run> runs) =>
        runs.Any(r => r.Kind == Kind.Key);

    public static Kind ClassifyBold(string inner) =>
        inner.Any(char.IsDigit) || inner.Length > 8 ? Kind.Key : Kind.Label;

    // "1. text", "1) text" and "1、text".
    public static bool LooksLikeList(string line)
    {
        int n = 0;
        while (n < line.Length && char.IsDigit(line[n])) n++;
        // At least one leading digit followed by ')', '.' or '、' counts. A bare number like "12"
        // has nothing after the digits and is not a list item.
        return n > 0 && n < line.Length && line[n] is ')' or '.' or '\u3001';
    }

    private static bool IsWholeLineStage(string line)
    {
        // The length must be at least 2 so the first and last characters are distinct brackets.
        // The bracket styles may differ here, unlike in Parse.
        if (line.Length < 2) return false;
        char first = line[0], last = line[^1];
        if (!(first is '(' or '\uff08' && last is ')' or '\uff09')) return false;
        var inner = line[1..^1];
        return IsCite(inner) || IsStage(inner);
    }

    private static bool IsCite(string inner) =>
        inner.StartsWith("来源", StringComparison.Ordinal) || inner.StartsWith("出处", StringComparison.Ordinal);

    private static bool IsStage(string inner)
    {
        // Empty or over-60-character parentheticals stay body. Long asides read as prose rather
        // than as stage directions.
        if (inner.Length > 60 || inner.Length == 0) return false;
        if (inner.Contains("来源", StringComparison.Ordinal)) return false;
        if (inner.Contains("http", StringComparison.OrdinalIgnoreCase)) return false;
        if (IsKaomoji(inner)) return false;
        int digits = 0;
        // Three or more digits mark data, such as a year or a number, rather than a stage
        // direction. Two digits are still allowed.
        foreach (char c in inner)
            if (char.IsDigit(c) && ++digits >= 3) return false;
        return true;
    }

    // Mostly symbols, at most one CJK ideograph.
    private static bool IsKaomoji(string inner)
    {
        int cjk = 0, other = 0;
        foreach (char c in inner)
        {
            if (char.IsWhiteSpace(c)) continue;
            // These ranges are the CJK Unified Ideographs and Extension A. Other scripts and
            // punctuation count as "other".
            if (c is (>= '\u4E00' and <= '\u9FFF') or (>= '\u3400' and <= '\u4DBF')) cjk++;
            else other++;
        }
        // Whitespace is ignored. For example, "^_^" has 3 others and 0 CJK, so it is kaomoji. "轻笑"
        // has 0 others, so it is not.
        return other >= 2 && cjk <= 1;
    }

    private static int NextSpecial(string text, int from)
    {
        for (int i = from; i < text.Length; i++)
        {
            char c = text[i];
            // This stop set must match the branches in Parse, or a marker would be swallowed into
            // body text.
            if (c is '\n' or '\r' or '(' or '\uff08') return i;
            if (c == '*' && i + 1 < text.Length && text[i + 1] == '*') return i;
        }
        return text.Length;
    }

    private static void AppendBody(List<Run> runs, string text)
    {
        if (text.Length == 0) return;
        // Adjacent body text is merged, so the renderer gets one run per stretch of plain text.
        if (runs.Count > 0 && runs[^1].Kind == Kind.Body)
        {
            runs[^1] = new Run(Kind.Body, runs[^1].Text + text);
            return;
        }
        runs.Add(new Run(Kind.Body, text));
    }

    private static List<Run> HighlightFacts(List<Run> runs)
    {
        var result = new List<Run>(runs.Count);
        foreach (var run in runs)
        {
            if (run.Kind != Kind.Body) { result.Add(run); continue; }
            int at = 0;
            foreach (Match m in Fact.Matches(run.Text))
            {
                // Body pieces are appended through AppendBody so they merge with a preceding body
                // run in the result.
                if (m.Index > at) AppendBody(result, run.Text[at..m.Index]);
                result.Add(new Run(Kind.Key, m.Value));
                at = m.Index + m.Length;
            }
            if (at < run.Text.Length) AppendBody(result, run.Text[at..]);
        }
        return result;
    }
}
