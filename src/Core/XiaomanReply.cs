namespace ObviZo.Core;

/// <summary>
/// Splits a reply into what is held back and what is shown. What sits
/// between 【心里】 and 【对用户说】 never reaches the screen; what follows
/// 【对用户说】 is what the user sees.
///
/// A reply without the markers is shown whole.
/// </summary>
public static class XiaomanReply
{
    /// <summary>Marks the private part of a reply.</summary>
    public const string ThinkMark = "【心里】";

    /// <summary>What he is to hear — only what follows it.</summary>
    public const string SayMark = "【对用户说】";

    /// <returns>What to say, and what (if anything) never was meant to be shown.</returns>
    public static (string? Held, string Shown) Split(string? raw)
    {
        // Blank input has nothing to hold and shows nothing.
        if (string.IsNullOrWhiteSpace(raw)) return (null, "");
        var t = raw.Trim();

        // The spoken half is marked, so everything before it is the hold.
        var say = t.IndexOf(SayMark, StringComparison.Ordinal);
        if (say >= 0)
        {
            var before = t[..say];
            var think = before.IndexOf(ThinkMark, StringComparison.Ordinal);
            // Without a think mark, all the text before the say mark is held.
            var held = (think < 0 ? before : before[(think + ThinkMark.Length)..]).Trim();
            var shown = t[(say + SayMark.Length)..].Trim();

            // Nothing follows the speaking mark: show the whole reply.
            if (shown.Length == 0) return (null, t);
            return (held.Length == 0 ? null : held, shown);
        }

        // Only the hold mark — what precedes it is said, what follows is held.
        var mark = t.IndexOf(ThinkMark, StringComparison.Ordinal);
        if (mark >= 0)
        {
            // Without a say mark, the text before the think mark is shown, and it may be empty.
            var said = t[..mark].Trim();
            var held = t[(mark + ThinkMark.Length)..].Trim();
            // An empty held part comes back as null, never as an empty string.
            return (held.Length == 0 ? null : held, said);
        }

        return (null, t);
    }
}
