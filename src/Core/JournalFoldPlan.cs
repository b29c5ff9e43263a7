/*
 * Splits a journal page into chunks of at most 8000 characters and tracks progress with a stored
 * fold offset. The offset only counts while the page's stored fold timestamp equals its current
 * updated timestamp, so any edit restarts the page from 0. Plan prefers to end a chunk just after
 * a newline found in the chunk's last 200 characters. Before text leaves, StripSecrets drops every
 * blank-line paragraph that MemoryPlanner.LooksSecret flags. NeedsWork and CollectUnfolded apply
 * the same EffectiveOffset rule, and TodayBody joins the current day's pages and keeps only their
 * tail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ObviZo.Core;

/// <summary>
/// NewOffset is the value to store next. Request is false when filtering left no text. PageDone is
/// true once NewOffset reaches the end of the body.
/// </summary>
public sealed record FoldChunk(string Outbound, int NewOffset, bool Request, bool PageDone);

public static class JournalFoldPlan
{
    public const int ChunkChars = 8000;
    public const int NewlineLookback = 200;
    public const int TodayChatChars = 1500;

    /// <summary>
    /// A blank body has nothing to fold, so work is needed only to reset old bookkeeping: a
    /// timestamp mismatch or a non-zero offset.
    /// </summary>
    public static bool NeedsWork(string? body, string? updatedAt, int foldOffset, string? foldUpdatedAt)
    {
        body ??= "";
        if (string.IsNullOrWhiteSpace(body))
            return foldUpdatedAt != updatedAt || foldOffset != 0;
        return EffectiveOffset(body, updatedAt, foldOffset, foldUpdatedAt) < body.Length;
    }

    /// <summary>
    /// A negative offset restarts at 0, and an offset past the end is clamped to the body length.
    /// When the timestamps match, the body is dereferenced, so callers must pass a non-null body.
    /// </summary>
    public static int EffectiveOffset(string? body, string? updatedAt, int foldOffset, string? foldUpdatedAt)
    {
        if (!string.Equals(foldUpdatedAt, updatedAt, StringComparison.Ordinal)) return 0;
        if (foldOffset < 0) return 0;
        return foldOffset <= body!.Length ? foldOffset : body.Length;
    }

    public static FoldChunk Plan(string? body, string? updatedAt, int foldOffset, string? foldUpdatedAt)
    {
        body ??= "";
        if (string.IsNullOrWhiteSpace(body))
            return new FoldChunk("", 0, false, PageDone: true);

        int start = EffectiveOffset(body, updatedAt, foldOffset, foldUpdatedAt);
        if (start >= body.Length)
            return new FoldChunk("", start, false, PageDone: true);

        int remaining = body.Length - start;
        int length = Math.Min(ChunkChars, remaining);
        if (length < remaining)
        {
            // Example: start 0 with 10000 characters remaining gives end 7999 and floor 7800, so
            // indices 7999 down to 7800 are searched. A newline at 7900 shortens the chunk to 7901
            // characters, ending on that newline.
            int end = start + length - 1;
            int floor = Math.Max(start, start + length - NewlineLookback);
            int nl = body.LastIndexOf('\n', end, end - floor + 1);
            if (nl >= floor)
                length = nl + 1 - start;
            if (length <= 0)
                length = Math.Min(ChunkChars, remaining);
        }

        var raw = body.Substring(start, length);
        var outbound = StripSecrets(raw);
        // The offset advances by the raw length even when StripSecrets removed text, so dropped
        // paragraphs are not offered again. A chunk that strips to nothing still moves the offset
        // but sets Request to false.
        int next = start + length;
        return new FoldChunk(outbound.Trim(), next, Request: !string.IsNullOrWhiteSpace(outbound), PageDone: next >= body.Length);
    }

    public static string StripSecrets(string? raw)
    {
        // CRLF is normalised first so that Windows blank lines also split paragraphs. A flagged
        // paragraph is dropped whole, and the kept paragraphs are rejoined with a single blank
        // line.
        var blocks = (raw ?? "").Replace("\r\n", "\n").Split("\n\n");
        var kept = new List<string>();
        foreach (var block in blocks)
        {
            var text = block.Trim();
            if (text.Length == 0) continue;
            if (MemoryPlanner.LooksSecret(text)) continue;
            kept.Add(text);
        }
        return string.Join("\n\n", kept);
    }

    /// <summary>
    /// Pages are taken in the order given, and each one adds its filtered, unfolded tail. The text
    /// is cut at maxChars, so the last piece may be truncated mid-paragraph.
    /// </summary>
    public static string CollectUnfolded(
        IEnumerable<ObviZo.Database.JournalEntry> newestFirst,
        int maxChars)
    {
        var collected = new StringBuilder();
        foreach (var page in newestFirst)
        {
            if (string.IsNullOrWhiteSpace(page.Body)) continue;
            int offset = EffectiveOffset(page.Body, page.UpdatedAt, page.FoldOffset, page.FoldUpdatedAt);
            if (offset >= page.Body.Length) continue;
            var text = StripSecrets(page.Body[offset..]);
            if (text.Length == 0) continue;
            if (collected.Length > 0) collected.Append("\n\n");
            int room = maxChars - collected.Length;
            if (room <= 0) break;
            collected.Append(text.Length <= room ? text : text[..room]);
            if (collected.Length >= maxChars) break;
        }
        return collected.ToString();
    }

    /// <summary>
    /// Only pages whose Day string equals today are used, in PageNo order. The tail is kept, so the
    /// newest text survives: 2000 characters with maxChars 1500 loses the first 500.
    /// </summary>
    public static string TodayBody(IEnumerable<ObviZo.Database.JournalEntry> pages, string today, int maxChars)
    {
        var body = new StringBuilder();
        foreach (var page in pages.Where(p => p.Day == today).OrderBy(p => p.PageNo))
        {
            var text = (page.Body ?? "").Replace("\r\n", "\n").Trim();
            if (text.Length == 0) continue;
            if (body.Length > 0) body.Append("\n\n");
            body.Append(text);
        }
        var all = body.ToString();
        return all.Length <= maxChars ? all : all[^maxChars..];
    }
}
