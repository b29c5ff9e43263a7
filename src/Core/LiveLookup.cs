namespace ObviZo.Core;

/// <summary>
/// Decides whether a question needs fresh fact, so Chat can run the
/// bounded lookup before the reply instead of answering from memory.
/// Conservative on purpose: a normal letter ("聊聊", "在干嘛") must stay
/// silent — only fact-shaped questions count.
/// </summary>
public static class LiveLookup
{
    // Fact-shaped asks. Plain date / time questions are excluded.
    private static readonly string[] Keys =
    {
        "多少度", "几度", "天气", "气温",
        "时间表", "高铁", "航班", "车次",
        "新闻", "汇率", "股价", "大盘", "油价", "打仗", "开战",
        "比分", "查一下", "查一查", "帮我查", "多少钱", "房价",
        "酒店", "机票", "门票", "车票"
    };

    /// <summary>
    /// Matching is plain substring, so "天气" anywhere in a long letter still triggers a lookup.
    /// </summary>
    public static bool Needs(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        var t = text.Trim();
        // Exact whole-text match only; "今天几号，天气怎样" falls through to the keywords and returns true.
        if (IsDateOnly(t)) return false;
        foreach (var k in Keys)
            if (t.Contains(k, StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// These clock questions are answered locally, not by a lookup.
    /// </summary>
    private static bool IsDateOnly(string text) =>
        text is "今天几号" or "今天几号啊" or "今天星期几" or "现在几点" or "现在几点了";
}
