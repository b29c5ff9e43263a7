using ObviZo.Database;

namespace ObviZo.Core;

public static class FortuneRuntime
{
    public const string BirthKey = "fortune_birth";

    /// <summary>
    /// No fortune square is offered before this hour.
    /// </summary>
    public const int EarliestHour = 6;

    public static FortuneProfile? Profile(Repo repo) => FortuneProfile.Parse(repo.Settings.GetProtected(BirthKey));

    public static bool HasProfile(Repo repo) => Profile(repo) is not null;

    /// <summary>
    /// The chart built from the stored profile, cached until the stored text changes;
    /// <see cref="SaveBirth"/> and <see cref="Forget"/> clear it.
    /// </summary>
    private static string? _cachedRaw;
    private static BaziChart? _cachedChart;

    public static BaziChart? Chart(Repo repo)
    {
        // The raw protected text is compared instead of the parsed profile, so equal text reuses
        // the chart without parsing again.
        string? raw = repo.Settings.GetProtected(BirthKey);
        if (string.IsNullOrWhiteSpace(raw))
        {
            return null;
        }
        if (_cachedChart is not null && _cachedRaw == raw)
        {
            return _cachedChart;
        }
        // Malformed text returns null without touching the cache, so the old chart stays cached
        // but is not served because the raw text differs.
        FortuneProfile? profile = FortuneProfile.Parse(raw);
        if (profile is null)
        {
            return null;
        }
        _cachedChart = profile.Value.BuildChart();
        _cachedRaw = raw;
        return _cachedChart;
    }

    public static void SaveBirth(Repo repo, DateTime birth, bool hourKnown)
    {
        repo.Settings.SetProtected(BirthKey, new FortuneProfile(birth, hourKnown).Serialize());
        // Both cache fields are cleared together so the next Chart call rebuilds from the new
        // text.
        _cachedChart = null;
        _cachedRaw = null;
    }

    /// <summary>
    /// Deletes the stored birth data and the record of readings already seen.
    /// </summary>
    public static void Forget(Repo repo)
    {
        // An empty string rather than removal; Chart and Parse both treat whitespace as no
        // profile.
        repo.Settings.SetProtected(BirthKey, "");
        repo.Fortune.Clear();
        _cachedChart = null;
        _cachedRaw = null;
    }

    /// <summary>Null until a chart stands.</summary>
    public static FortuneDay? Today(Repo repo) => For(repo, DateTime.Now);

    /// <summary>
    /// The reading follows the local date of the argument, so DateTime.Now yields the user's local
    /// day.
    /// </summary>
    public static FortuneDay? For(Repo repo, DateTime day) => Chart(repo) is { } chart ? FortuneDay.For(chart, day) : null;

    /// <summary>
    /// Whether the fortune square belongs on the surface: a profile exists, today's
    /// reading has not been read, and the hour is not before <see cref="EarliestHour"/>.
    /// </summary>
    public static bool BangVisible(Repo repo) => BangVisible(
        /* hasProfile */ HasProfile(repo),
        /* readToday  */ repo.Fortune.WasRead(TimeUtils.Today()),
        DateTime.Now.Hour);

    /// <summary>
    /// Split out with plain inputs so the rule can be checked without a repo or clock; hour is 0 to
    /// 23 local.
    /// </summary>
    public static bool BangVisible(bool hasProfile, bool readToday, int hour) =>
        hasProfile && !readToday && hour >= EarliestHour;

    /// <summary>
    /// Records today's reading as read and logs the interaction.
    /// </summary>
    public static void MarkRead(Repo repo)
    {
        // The mark is stored under the same day key that BangVisible checks, which hides the
        // square for the rest of the day.
        repo.Fortune.MarkRead(TimeUtils.Today());
        InteractionLogger.Fortune(repo);
    }

    /// <summary>
    /// Whether today's reading has already been read.
    /// </summary>
    public static bool ReadToday(Repo repo) => repo.Fortune.WasRead(TimeUtils.Today());
}
