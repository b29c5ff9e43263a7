/*
 * Keeps the user's gender and chosen address as shared static state, filled from the settings
 * store by Load, and rewrites reply text around that address. Personalize turns both address
 * placeholders into the resolved vocative and the time placeholder into the clock. LockUserAddress
 * runs Personalize first, then rewrites wrongly gendered sibling terms where IsUserVocative judges
 * them aimed at the user. The one-argument overloads read Address, so Load should run before them.
 */
using System.Text;
using ObviZo.Database;

namespace ObviZo.Core;

/// <summary>
/// Per-user settings for how the user is addressed.
///
/// <see cref="Address"/> fills the "{称呼}" slot. Default is <see cref="AddressPlaceholder"/>
/// (哥哥/姐姐), which means the user has not chosen an address yet.
///
/// Spoken text may carry the literal {现在时间} placeholder; it is
/// substituted with the current clock time.
/// </summary>
public static class UserProfile
{
    public static string Gender { get; set; } = "";

    /// <summary>Stored in the settings table under "user_address".</summary>
    public static string Address { get; set; } = AddressPlaceholder;

    public const string AddressPlaceholder = "哥哥/姐姐";
    public const string TimePlaceholder = "{现在时间}";
    public const string BraceAddressPlaceholder = "{称呼}";

    public static bool HasChosenAddress => IsChosen(Address);
    /// <summary>
    /// Yields the trimmed address once chosen, otherwise the localized "you" form.
    /// </summary>
    public static string Vocative => ResolveAddress(Address);

    public static void Load(Repo repo)
    {
        Gender = repo.Settings.Get("user_gender") ?? "";
        Address = repo.Settings.Get("user_address") ?? "";
        // A missing or blank setting falls back to the placeholder, so HasChosenAddress reads
        // false instead of an empty string counting as a choice.
        if (string.IsNullOrWhiteSpace(Address)) Address = AddressPlaceholder;
    }

    public static bool IsChosen(string? address)
        => !string.IsNullOrWhiteSpace(address) && address != AddressPlaceholder;

    /// <summary>Without a chosen address the localized "you" form is used.</summary>
    public static string ResolveAddress(string? address)
        => IsChosen(address) ? address!.Trim() : I18n.T("address.you");

    public static string NormalizeLetterOpening(string? text)
    {
        text = CollapseLeadingBraceRun(text ?? "");
        return CollapseLeadingVocative(text, Address);
    }

    public static string CollapseLeadingBraceRun(string text)
    {
        // Only a run of two or more changes anything: "{称呼}{称呼}{称呼}你好" becomes "{称呼}你好", while a
        // single "{称呼}" is left alone.
        if (!text.StartsWith(BraceAddressPlaceholder + BraceAddressPlaceholder, StringComparison.Ordinal))
            return text;
        var i = 0;
        while (text.AsSpan(i).StartsWith(BraceAddressPlaceholder, StringComparison.Ordinal))
            i += BraceAddressPlaceholder.Length;
        return BraceAddressPlaceholder + text[i..];
    }

    /// <summary>Collapses a repeated address at the start of a bubble into a single one.</summary>
    public static string CollapseLeadingVocative(string text, string? address)
    {
        var vocative = ResolveAddress(address);
        // An empty vocative would make the loop below never advance, and text shorter than two
        // copies cannot start with a repeat.
        if (vocative.Length == 0 || text.Length < vocative.Length * 2) return text;
        if (!text.StartsWith(vocative + vocative, StringComparison.Ordinal)) return text;
        var i = 0;
        while (i + vocative.Length <= text.Length
               && string.CompareOrdinal(text, i, vocative, 0, vocative.Length) == 0)
            i += vocative.Length;
        // With address "哥哥", "哥哥哥哥哥哥在吗" advances i to 6 and returns "哥哥在吗".
        return i >= 2 * vocative.Length ? vocative + text[i..] : text;
    }

    /// <summary>Expand the address placeholders and {现在时间}.</summary>
    public static string Personalize(string? text)
        => Personalize(text, Address);

    public static string Personalize(string? text, string? address)
    {
        // Null becomes an empty string; empty text is returned unchanged.
        if (string.IsNullOrEmpty(text)) return text ?? "";
        var vocative = ResolveAddress(address);
        text = text.Replace(AddressPlaceholder, vocative);
        text = text.Replace(BraceAddressPlaceholder, vocative);
        // The clock is read only when a slot exists, and one reading fills both the time
        // placeholder and the fixed literal 12点过7分.
        if (text.Contains(TimePlaceholder, StringComparison.Ordinal) || text.Contains("12点过7分", StringComparison.Ordinal))
        {
            var now = NowClock();
            text = text.Replace(TimePlaceholder, now).Replace("12点过7分", now);
        }
        return text;
    }

    /// <summary>Fix gendered slips in user-directed copy only.</summary>
    public static string LockUserAddress(string? text) => LockUserAddress(text, Address);

    public static string LockUserAddress(string? text, string? address)
    {
        // Placeholders are expanded before rewriting because the slash placeholder itself contains
        // both sibling terms and would otherwise be partly rewritten.
        text = Personalize(text, address);
        if (string.IsNullOrEmpty(text)) return text;
        var vocative = ResolveAddress(address);
        // A sister address rewrites only brother terms and a brother address only sister terms;
        // any other address, including the localized "you" form, rewrites all four.
        if (I18n.IsSister(vocative))
        {
            text = RewriteVocative(text, "哥哥", vocative);
            return RewriteVocative(text, I18n.T("address.brother"), vocative);
        }
        if (I18n.IsBrother(vocative))
        {
            text = RewriteVocative(text, "姐姐", vocative);
            return RewriteVocative(text, I18n.T("address.sister"), vocative);
        }
        text = RewriteVocative(text, "哥哥", vocative);
        text = RewriteVocative(text, "姐姐", vocative);
        text = RewriteVocative(text, I18n.T("address.brother"), vocative);
        return RewriteVocative(text, I18n.T("address.sister"), vocative);
    }

    static string NowClock() => I18n.FormatClock(DateTime.Now);

    static string RewriteVocative(string text, string wrong, string right)
    {
        if (wrong == right || text.IndexOf(wrong, StringComparison.Ordinal) < 0) return text;
        var sb = new StringBuilder(text.Length);
        var i = 0;
        while (i < text.Length)
        {
            var at = text.IndexOf(wrong, i, StringComparison.Ordinal);
            if (at < 0)
            {
                sb.Append(text, i, text.Length - i);
                break;
            }
            sb.Append(text, i, at - i);
            // Each match is judged on its own, so one line can keep one sibling term and rewrite
            // another.
            sb.Append(IsUserVocative(text, at) ? right : wrong);
            i = at + wrong.Length;
        }
        return sb.ToString();
    }

    static bool IsUserVocative(string text, int at)
    {
        // A preceding pronoun, measure word or other listed prefix marks someone else's sibling,
        // as in "我哥哥", which stays as written.
        foreach (var prev in OtherPersonPrefixes)
        {
            var s = at - prev.Length;
            if (s >= 0 && string.CompareOrdinal(text, s, prev, 0, prev.Length) == 0) return false;
        }
        // At the start of the text the term is the user's; after "的" it is possessive and kept,
        // except when "小满的" precedes it, which is still rewritten.
        return at < 1 || text[at - 1] != '的' || (at >= 3 && string.CompareOrdinal(text, at - 3, "小满的", 0, 3) == 0);
    }

    static readonly string[] OtherPersonPrefixes =
    [
        "小满", "我", "你", "他", "她", "它", "个", "些", "位", "们", "人妖", "漂亮", "是",
    ];
}
