/*
 * Checks an AI fold reply and splits it into a cleaned portrait and an optional list of care
 * lines. The two parts are separated by a line holding only three dashes. A reply is rejected when
 * it is blank, when the portrait looks empty after sanitizing, or when fewer than two of the known
 * block titles appear.
 */
using System.Text.RegularExpressions;

namespace ObviZo.Core;

public sealed record FoldParse(bool Ok, string Portrait, CareLine[] Lines);

public static class PortraitFoldParser
{
    public const int MinTitles = 2;
    public const int MaxCareChars = 40;

    public static readonly string[] BlockTitles =
    [
        "【这个人是谁】",
        "【最近在经历】",
        "【情绪和怎样安慰】",
        "【关系里的人】",
        "【还没完的事】",
        "【已经过去】",
    ];

    static readonly Regex CareRow = new(@"^- (mood|event|person)｜(.+)$", RegexOptions.Compiled);

    public static FoldParse Reject() => new(false, "", Array.Empty<CareLine>());

    public static FoldParse Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return Reject();

        var text = raw.Replace("\r\n", "\n").Trim();
        string portraitPart;
        string carePart;
        var divider = IndexOfDivider(text);
        if (divider < 0)
        {
            portraitPart = text;
            carePart = "";
        }
        else
        {
            portraitPart = text[..divider];
            carePart = text[(divider + 3)..];
        }

        var portrait = UserPortrait.Sanitize(portraitPart);
        if (UserPortrait.LooksEmpty(portrait)) return Reject();
        if (BlockTitles.Count(t => portrait.Contains(t, StringComparison.Ordinal)) < MinTitles) return Reject();

        return new FoldParse(true, portrait, ParseCare(carePart));
    }

    public static CareLine[] ParseCare(string careRaw)
    {
        var list = new List<CareLine>();
        var lines = careRaw.Replace("\r\n", "\n").Split('\n');
        foreach (var line in lines)
        {
            var m = CareRow.Match(line.Trim());
            if (!m.Success) continue;
            var text = m.Groups[2].Value.Trim();
            // A row whose text is empty or longer than 40 characters is dropped rather than
            // shortened.
            if (text.Length == 0 || text.Length > MaxCareChars || text.Contains('\n')) continue;
            // Ids count accepted rows only, so skipped lines leave no gaps: c1, c2, c3.
            list.Add(new CareLine("c" + (list.Count + 1), m.Groups[1].Value, text));
        }
        return list.ToArray();
    }

    /// <summary>
    /// Returns the character offset where the first line that equals three dashes after trimming
    /// begins. It adds each line's length plus one for its newline, so for "ab\n---\nx" it returns
    /// 3. Only the first such line divides.
    /// </summary>
    static int IndexOfDivider(string text)
    {
        var parts = text.Split('\n');
        var offset = 0;
        foreach (var part in parts)
        {
            if (part.Trim() == "---") return offset;
            offset += part.Length + 1;
        }
        return -1;
    }
}
