/*
 * Decides when a news item offered once per window may be shown. It defines three daily time
 * windows and builds keys for each window's text, fetch attempts and read state per day. It also
 * has a red-dot test and works out what a click should do. Outside a window nothing lights, and
 * once the clock moves past a window, its keys for that day are not produced again.
 */
namespace ObviZo.Core;

/// <summary>
/// 今日新鲜点的时间窗。
/// 时间不对完全沉默，过后再也没有那一份新闻。
/// </summary>
public static class NewsWindows
{
    /// <summary>当前时间落在哪一个窗内；不在任何窗内返回 null。</summary>
    public static int? Slot(DateTime now)
    {
        var t = now.TimeOfDay;
        // Each window's start is inclusive and its end exclusive: 10:59 gives 0, 11:00 gives null
        // and 21:59 gives 2.
        if (t >= TimeSpan.FromHours(8) && t < TimeSpan.FromHours(11)) return 0;
        if (t >= TimeSpan.FromHours(12) && t < TimeSpan.FromHours(15)) return 1;
        if (t >= TimeSpan.FromHours(18) && t < TimeSpan.FromHours(22)) return 2;
        return null;
    }

    public static string DayKey(DateTime now) => now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public static string TextKey(string day, int slot) => $"news_share:{day}:{slot}";

    public static string TriesKey(string day, int slot) => $"news_share_tries:{day}:{slot}";

    public static string ReadKey(string day, int slot) => $"news_share_read:{day}:{slot}";

    /// <summary>红点是否该亮。</summary>
    public static bool ShouldLight(
        bool configured,
        bool canSearch,
        bool webSearchOn,
        DateTime now,
        bool read,
        int tries,
        bool hasText)
    {
        if (!configured || !canSearch || !webSearchOn) return false;
        if (Slot(now) is not { } slot) return false;
        if (read) return false;
        if (hasText) return true;
        // Without cached text, the dot stays lit only until two tries have failed: tries of 0 or 1
        // light it, 2 does not.
        return tries < 2;
    }

    /// <summary>点一下红点。</summary>
    public static Click OnClick(bool read, bool hasText, int tries)
    {
        // Checked in the same order as ShouldLight. A read window does nothing, cached text is
        // shown without a fetch, and a fetch happens only below two tries.
        if (read) return new Click(Fetch: false, ShowCached: false, TriesAfterFail: tries);
        if (hasText) return new Click(Fetch: false, ShowCached: true, TriesAfterFail: tries);
        if (tries >= 2) return new Click(Fetch: false, ShowCached: false, TriesAfterFail: tries);
        return new Click(Fetch: true, ShowCached: false, TriesAfterFail: tries);
    }

    public readonly record struct Click(bool Fetch, bool ShowCached, int TriesAfterFail);
}
