/*
 * Drives the merit engine against a fresh test database: most tests build a TestDb, make a
 * MeritEngine for the "loli" character with its timer off, feed it events, then call Flush before
 * reading the repositories. The repositories are what the asserts check, so they must see the
 * flushed events. FocusTracker has no clock seam, so two reflection helpers call its private Tick
 * and backdate its private last-input field to simulate passing minutes. The tests also cover
 * Steam app id resolution, daily login streaks across cultures, story unlocks, milestones, the
 * daily cap and the statistics queries.
 */
using System.Reflection;
using ObviZo.Core;
using ObviZo.Database;
using ObviZo.Database.Dao;
using ObviZo.Steam;

namespace ObviZo.Tests;

/// <summary>
/// xUnit does not run tests in the same collection in parallel, and these tests change process-wide
/// state such as the current culture and the I18n language.
/// </summary>
[Collection("static")]
public class MeritJobTests
{
    [Fact]
    public void Job01_start_one_instance_names_its_lock_and_wake_event_by_the_resolved_app_id()
    {
        // A 64-bit game id keeps the app id in its low 24 bits; nothing usable falls back to the
        // official id.
        var demo = SteamAppIds.Resolve(null, ((1UL << 40) | SteamAppIds.Demo).ToString(), "480");
        // A blank string, zero and text that is not a number all fall back to the official id.
        var official = SteamAppIds.Resolve(" ", "0", "not an id");

        Assert.Equal(SteamAppIds.Demo, demo);
        Assert.Equal(SteamAppIds.Official, official);
        // Each name ends in "." plus the id, so different app ids get different lock and wake
        // event names.
        Assert.EndsWith("." + demo, SteamAppIds.SingleInstanceMutexName(demo));
        Assert.EndsWith("." + demo, SteamAppIds.WakeEventName(demo));
        Assert.NotEqual(SteamAppIds.SingleInstanceMutexName(demo),
            SteamAppIds.SingleInstanceMutexName(official));
        // For one app id, the mutex and the wake event must still have different names.
        Assert.NotEqual(SteamAppIds.SingleInstanceMutexName(demo), SteamAppIds.WakeEventName(demo));
    }

    [Fact]
    public void Job04_merit_from_file_activity_lands_as_a_file_op_in_daily_stats()
    {
        using var t = new TestDb();
        var desk = Directory.CreateDirectory(Path.Combine(t.Dir, "desk")).FullName;
        using var engine = new MeritEngine(t.Repo, "loli", startTimer: false);
        // The watcher calls back on another thread, so the test waits on this event instead of
        // assuming the write is seen at once.
        using var fired = new ManualResetEventSlim();
        using var listen = new FileListenBinding();
        listen.Apply(true, () => { engine.RecordFileOp(); fired.Set(); }, new[] { desk });

        File.WriteAllText(Path.Combine(desk, "report.txt"), "done");
        // The wait is limited to five seconds, so a watcher that never fires fails the test
        // instead of hanging it.
        Assert.True(fired.Wait(5_000));
        // RecordFileOp only queues the event; the daily count is read after Flush stores it.
        engine.Flush();

        Assert.Equal(1, t.Repo.Merit.GetTodayCount("loli", "file_op"));
        Assert.True(t.Repo.Merit.GetTodayTotal("loli") >= MeritDao.EventValues["file_op"]);
    }

    // The tracker has no clock seam: its minute timer's Tick is driven directly, and the last
    // input is set back to stand for minutes without input.
    static void Tick(FocusTracker f) =>
        typeof(FocusTracker).GetMethod("Tick", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(f, null);

    /// <summary>
    /// The next Tick measures idle time from this backdated value, so it sees the given span with
    /// no input.
    /// </summary>
    static void QuietFor(FocusTracker f, TimeSpan span) =>
        typeof(FocusTracker).GetField("_lastInputTime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(f, DateTime.Now - span);

    [Fact]
    public void Job05_focus_hours_earn_merit_and_idle_away_then_return_speak()
    {
        using var t = new TestDb();
        using var engine = new MeritEngine(t.Repo, "loli", startTimer: false);
        using var focus = new FocusTracker();
        var lines = new List<string>();
        var hours = new List<int>();
        engine.OnWorkReaction += lines.Add;
        focus.OnFocusHour += h => { hours.Add(h); engine.RecordFocusHour(h); };
        focus.OnIdleAway += engine.RecordIdleAway;
        focus.OnIdleResume += engine.RecordIdleResume;

        // The loop makes 120 ticks, which stand for two hours of minutes, so OnFocusHour is raised
        // with 1 and then 2.
        for (int minute = 0; minute < 120; minute++) Tick(focus);
        engine.Flush();
        // App fires the rest nudge on even hours.
        Assert.Equal(new[] { 1, 2 }, hours);
        Assert.True(t.Repo.Merit.GetTodayTotal("loli") >= 2 * MeritDao.EventValues["focus_hour"]);

        // After six quiet minutes the ticks raise idle-away, and the input that follows raises
        // resume. This adds the idle and wake reactions after the two focus ones.
        QuietFor(focus, TimeSpan.FromMinutes(6));
        Tick(focus);
        Tick(focus);
        focus.OnInput();

        Assert.Equal(new[] { "react_focus", "react_focus_2", "react_idle", "react_wake" }, lines);
        // The range allows 6 or 7 because the clock keeps running between backdating the input and
        // the resume.
        Assert.InRange(focus.LastIdleMinutes, 6, 7);
    }

    [Fact]
    public void Job06_level_up_names_the_new_rank_and_finds_the_main_story_line_at_it()
    {
        // The test resets the language to Hans, so RankName below returns the Hans name.
        I18n.ResetToHans();
        using var t = new TestDb();
        // The shipped dialogue CSVs are imported, so a main_story line exists for rank 1.
        CsvDialogueImporter.ImportAll(t.Repo, TestDb.ShippedAssets(), I18n.Hans);
        using var engine = new MeritEngine(t.Repo, "loli", startTimer: false);
        var ups = new List<int>();
        engine.OnLevelUp += (_, rank) => ups.Add(rank);

        // 20 file ops give the 100 merit rank 1 asks for.
        for (int i = 0; i < 20; i++) engine.RecordFileOp();
        engine.Flush();

        var rank = Assert.Single(ups);
        Assert.Equal(1, rank);
        // The rank reported by the event must match the rank the repository calculates from the
        // stored total merit.
        Assert.Equal(rank, t.Repo.Ranks.CalculateRank("loli", t.Repo.Characters.Get("loli")!.TotalMerit));
        Assert.Equal("金丹", I18n.RankName(rank));
        Assert.Contains("第一件事",
            t.Repo.Dialogues.GetRandomExactRank("loli", "main_story", rank, int.MaxValue));
    }

    [Fact]
    public void Job07_daily_cap_is_announced_when_a_flush_gains_nothing()
    {
        using var t = new TestDb();
        using var engine = new MeritEngine(t.Repo, "loli", startTimer: false);
        var caps = 0;
        engine.OnDailyCapReached += () => caps++;

        // This flush stays under the cap without an announcement. Only the 25th op's flush, which
        // gains nothing, raises OnDailyCapReached, and the total stays at DAILY_MERIT_CAP.
        for (int i = 0; i < 24; i++) engine.RecordFileOp();
        engine.Flush();
        Assert.Equal(0, caps);

        engine.RecordFileOp();
        engine.Flush();
        Assert.Equal(1, caps);
        Assert.Equal(MeritDao.DAILY_MERIT_CAP, t.Repo.Merit.GetTodayTotal("loli"));
    }

    [Fact]
    public void Job08_crossing_a_milestone_pops_it_and_unlocks_its_quotes()
    {
        using var t = new TestDb();
        // The character starts 5 merit short of the 500 threshold, so one file op crosses it.
        t.Repo.Characters.UpdateMerit("loli", 495, 2);
        using var engine = new MeritEngine(t.Repo, "loli", startTimer: false);
        var reached = new List<Milestone>();
        engine.OnMilestonesReached += reached.AddRange;

        engine.RecordFileOp();
        engine.Flush();
        engine.RecordFileOp();
        engine.Flush();

        // All three milestones come from the first flush at 500; the second flush crosses nothing
        // new and adds none.
        Assert.Equal(3, reached.Count);
        Assert.All(reached, m => Assert.Equal(500, m.Threshold));
        // Crossing the milestones unlocked three quotes, and exactly one of them is in the "zen"
        // category.
        Assert.Equal(3, t.Repo.Quotes.Count());
        Assert.Equal("心若静，一切皆静；心若安，一切皆安。",
            Assert.Single(t.Repo.Quotes.GetAll("zen")).QuoteText);

        // A forced reseed replaces the milestones and keeps the quotes they unlocked.
        Seed.SeedAll(t.Repo, force: true);
        // After the forced reseed there are 12 milestones again, and the unlocked quotes are left
        // untouched.
        Assert.Equal(12, t.Repo.Milestones.GetAllFor("loli").Count);
        Assert.Equal(3, t.Repo.Quotes.Count());
    }

    [Fact]
    public void Job09_daily_login_counts_the_streak_and_unlocks_the_first_chapter()
    {
        using var t = new TestDb();
        var stories = new List<StoryNode>();
        // Each engine is disposed before the next one is made, so each ProcessDailyLogin acts like
        // a separate app start.
        using (var engine = new MeritEngine(t.Repo, "loli", startTimer: false))
        {
            engine.OnStoryUnlocked += stories.Add;
            Assert.Equal(1, engine.ProcessDailyLogin());
        }
        Assert.Equal("雨夜相遇", Assert.Single(stories).Title);

        // The next start is a day later.
        t.Db.Execute("UPDATE characters SET last_login_date = @D WHERE id = 'loli'",
            new { D = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd") });
        // The stored last login is moved back one day, so this login continues the streak to 2
        // instead of restarting it.
        using (var engine = new MeritEngine(t.Repo, "loli", startTimer: false))
            Assert.Equal(2, engine.ProcessDailyLogin());
        Assert.Equal(2, t.Repo.Characters.Get("loli")!.ConsecutiveDays);

        // A user whose culture counts years in another calendar keeps the streak too.
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // th-TH uses the Buddhist calendar, so a date formatted with the current culture would
        // carry a different year. The streak must still count.
        System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("th-TH");
        try
        {
            // The first of two more days reads the date stored above, the second one stored here.
            foreach (var days in new[] { 3, 4 })
            {
                // SQLite's date() moves the stored date back one day, so each loop turn looks like
                // the next day's login.
                t.Db.Execute("UPDATE characters SET last_login_date = date(last_login_date, '-1 day') WHERE id = 'loli'");
                using var engine = new MeritEngine(t.Repo, "loli", startTimer: false);
                Assert.Equal(days, engine.ProcessDailyLogin());
            }
        }
        finally { System.Globalization.CultureInfo.CurrentCulture = culture; }
    }

    [Fact]
    public void Job36_story_chapters_due_unlock_together_and_are_reread_in_order()
    {
        using var t = new TestDb();
        // The install date is set six days back, so several chapters are due at once.
        t.Db.Execute("UPDATE global_stats SET install_date = @D WHERE id = 1",
            new { D = DateTime.Now.AddDays(-6).ToString("yyyy-MM-ddTHH:mm:ss") });
        using var engine = new MeritEngine(t.Repo, "loli", startTimer: false);

        // The detail window catches up every chapter due before it builds its tabs.
        var unlocked = engine.TryUnlockStories("loli", false, true);

        // A single call unlocks the three due chapters in order, and the unlocked list read back
        // keeps that order.
        Assert.Equal(new[] { "雨夜相遇", "第一个拥抱", "第一次等待" }, unlocked.Select(s => s.Title));
        Assert.Equal(unlocked.Select(s => s.Title),
            t.Repo.Stories.GetUnlocked("loli").Select(s => s.Title));
        Assert.Equal(19, t.Repo.Stories.CountFor("loli"));
        Assert.Equal(15, t.Repo.Characters.Get("loli")!.AffinityPoints);
    }

    [Fact]
    public void Job20_statistics_read_merit_runtime_history_events_and_quotes()
    {
        using var t = new TestDb();
        // The engine is disposed before the stats are read, so all its activity has been written.
        using (var engine = new MeritEngine(t.Repo, "loli", startTimer: false))
        {
            for (int i = 0; i < 3; i++) engine.RecordKeyboard();
            engine.RecordFileOp();
            engine.RecordFileOp();
            engine.Flush();
        }
        // 150 seconds of runtime is 2 whole minutes under the integer division below.
        t.Repo.GlobalStats.AddRuntime(150);

        var g = t.Repo.GlobalStats.Get();
        var fox = t.Repo.Characters.Get("loli")!;
        var day = Assert.Single(t.Repo.Merit.GetHistory("loli", 7));
        // The totals are doubles, so they are compared to 6 decimal places.
        Assert.Equal(fox.TotalMerit, g.TotalMerit, 6);
        Assert.Equal(fox.TotalMerit, day.TotalMerit, 6);
        Assert.Equal(2, g.TotalRuntimeSeconds / 60);
        Assert.False(string.IsNullOrEmpty(g.InstallDate));
        Assert.Equal(3, day.KeyboardStrokes);
        Assert.Equal(2, day.FileOps);
        // Only loli recorded events, so the overall count equals loli's count.
        Assert.Equal(t.Repo.Merit.GetTotalEvents(), t.Repo.Merit.GetTotalEvents("loli"));
        Assert.True(t.Repo.Merit.GetTotalEvents("loli") > 0);
        // This little merit crosses no milestone, so no quote is unlocked.
        Assert.Equal(0, t.Repo.Quotes.Count());
    }
}
