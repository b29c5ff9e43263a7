using System;
using System.Globalization;
using ObviZo.Database;

namespace ObviZo.Core;

/// <summary>
/// 日志本的翻页和标题规则：一天一页起笔；没起标题的页以当天日期作标题，日期本身不入库。
/// </summary>
public static class JournalBook
{
    /// <summary>还没有页，或最新一页不是今天的，就该接一页新的。</summary>
    public static bool NeedsFreshPage(JournalEntry? latest, string today) =>
        latest == null || latest.Day != today;

    /// <summary>存着的标题；空着就显示那一天的日期行。</summary>
    public static string DisplayTitle(string title, string day) =>
        string.IsNullOrWhiteSpace(title) ? DateLine(day) : title;

    /// <summary>输入中书脊页签上的标题，与保存后再打开时看到的一致。</summary>
    public static string ShownTitle(string typed, string day) =>
        DisplayTitle(StoredTitle(typed, day), day);

    /// <summary>要存的标题：空白或正是日期行时存空串。</summary>
    public static string StoredTitle(string typed, string day)
    {
        string t = (typed ?? "").Trim();
        return t == DateLine(day) ? "" : t;
    }

    /// <summary>那一天（yyyy-MM-dd）按当前语言写出的日期；读不出就原样返回。</summary>
    public static string DateLine(string day) =>
        DateTime.TryParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? I18n.FormatDate(d)
            : day;
}
