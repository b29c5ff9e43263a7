using System.Globalization;
using ObviZo.Database;
using ObviZo.Database.Dao;

namespace ObviZo.Core;

/// <summary>
/// 共同经历：游戏结果、仙运、摸头记进 interaction_events，聊天时再说回给小满。
/// Records go to the active character; the chat reads them back for its own character.
/// </summary>
public static class InteractionLogger
{
    /// <summary>A pet or a drag; one row a day is enough to say "on n days".</summary>
    public static void Touch(Repo repo)
    {
        string id = ActiveId(repo);
        if (repo.Interactions.HasToday(id, "pet", TimeUtils.Today())) return;
        repo.Interactions.Add(id, "pet", "");
    }

    public static void Seek(Repo repo, bool found) =>
        repo.Interactions.Add(ActiveId(repo), "seek", found ? "found" : "miss");

    /// <summary>result is fox, user, draw or resign.</summary>
    public static void Gomoku(Repo repo, string result, int stones) =>
        repo.Interactions.Add(ActiveId(repo), "gomoku", result + ":" + stones.ToString(CultureInfo.InvariantCulture));

    /// <summary>outcome is "win|lose:landlord|farmer:ally|opponent".</summary>
    public static void Doudizhu(Repo repo, string outcome) =>
        repo.Interactions.Add(ActiveId(repo), "doudizhu", outcome);

    /// <summary>One finished round of 飞花令: true when the user caught it, false when Xiaoman did.</summary>
    public static void Feihua(Repo repo, bool userWon) =>
        repo.Interactions.Add(ActiveId(repo), "feihua", userWon ? "you" : "fox");

    public static void Fortune(Repo repo) =>
        repo.Interactions.Add(ActiveId(repo), "fortune", "");

    /// <summary>
    /// The game in progress, else the last gomoku game logged; null when there is neither.
    /// </summary>
    public static string? GetLatestGame(Repo repo, string characterId, string? locale)
    {
        string? line = null;
        if (PlayNow.Snapshot() is { } now)
        {
            string key = "rel.now." + now.Kind + "." + now.State;
            line = I18n.TFor(locale, key, ("n", now.Detail.ToString(CultureInfo.InvariantCulture)));
            if (line == key) line = null;
        }
        if (line == null)
        {
            var last = repo.Interactions.List(characterId).LastOrDefault(e => e.EventType == "gomoku");
            if (last == null) return null;
            var (result, stones) = SplitGomoku(last.Summary);
            line = I18n.TFor(locale, "rel.now.gomoku." + result,
                ("when", When(last.CreatedAt, locale)),
                ("address", Address(repo)),
                ("n", stones.ToString(CultureInfo.InvariantCulture)));
        }
        return I18n.TFor(locale, "rel.now.lead") + "\n" + line + "\n" + I18n.TFor(locale, "rel.now.rule");
    }

    /// <summary>
    /// Counts of the last <paramref name="days"/> calendar days (today included), one line per
    /// kind of event; null when nothing was logged in that window.
    /// </summary>
    public static string? GetRecentSummary(Repo repo, string characterId, int days, string? locale)
    {
        string since = DateTime.Now.Date.AddDays(1 - days).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        var recent = repo.Interactions.List(characterId)
            .Where(e => string.CompareOrdinal(e.CreatedAt, since) >= 0)
            .ToList();
        string address = Address(repo);
        string sep = I18n.Normalize(locale) == I18n.En ? ", " : "，";
        var lines = new List<string>();

        string Part(string key, int n) => I18n.TFor(locale, key,
            ("address", address), ("n", n.ToString(CultureInfo.InvariantCulture)));

        void Line(string key, int total, params (string Key, int N)[] parts)
        {
            if (total == 0) return;
            var bits = new List<string> { Part(key, total) };
            foreach (var (k, n) in parts)
                if (n > 0) bits.Add(Part(k, n));
            lines.Add(string.Join(sep, bits));
        }

        int Count(string type, Func<string, bool>? match = null) =>
            recent.Count(e => e.EventType == type && (match == null || match(e.Summary)));

        Line("rel.sum.gomoku", Count("gomoku"),
            ("rel.sum.fox", Count("gomoku", s => SplitGomoku(s).Result == "fox")),
            ("rel.sum.user", Count("gomoku", s => SplitGomoku(s).Result == "user")),
            ("rel.sum.draw", Count("gomoku", s => SplitGomoku(s).Result == "draw")));
        Line("rel.sum.doudizhu", Count("doudizhu"),
            ("rel.sum.doudizhu.win", Count("doudizhu", s => s.StartsWith("win", StringComparison.Ordinal))),
            ("rel.sum.doudizhu.ally", Count("doudizhu", s => s.EndsWith(":ally", StringComparison.Ordinal))));
        Line("rel.sum.feihua", Count("feihua"),
            ("rel.sum.feihua.you", Count("feihua", s => s == "you")),
            ("rel.sum.feihua.fox", Count("feihua", s => s == "fox")));
        Line("rel.sum.seek.found", Count("seek", s => s == "found"));
        Line("rel.sum.seek.miss", Count("seek", s => s == "miss"));
        Line("rel.sum.fortune", Count("fortune"));
        Line("rel.sum.pet", Count("pet"));

        if (lines.Count == 0) return null;
        return I18n.TFor(locale, "rel.sum.lead") + "\n" + string.Join("\n", lines);
    }

    // The app boots and switches characters through this setting, with the same fallback.
    private static string ActiveId(Repo repo) => repo.Settings.Get("active_character") ?? "loli";

    private static string Address(Repo repo) => UserProfile.ResolveAddress(repo.Settings.Get("user_address"));

    private static (string Result, int Stones) SplitGomoku(string summary)
    {
        int i = summary.IndexOf(':');
        if (i < 0) return (summary, 0);
        int.TryParse(summary.AsSpan(i + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out int n);
        return (summary[..i], n);
    }

    private static string When(string createdAt, string? locale)
    {
        if (!DateTime.TryParseExact(createdAt, "yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var at))
            return "";
        string clock = I18n.FormatClock(at);
        return at.Date == DateTime.Now.Date
            ? I18n.TFor(locale, "rel.now.today", ("clock", clock))
            : I18n.TFor(locale, "rel.now.day", ("date", I18n.FormatDate(at)), ("clock", clock));
    }
}
