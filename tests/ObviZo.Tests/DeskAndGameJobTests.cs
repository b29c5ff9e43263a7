using ObviZo.Core;
using ObviZo.Database;

namespace ObviZo.Tests;

/// <summary>Desk tools, the card and board games, hide-and-seek and the birth chart, driven as their windows drive them.</summary>
public class DeskAndGameJobTests
{
    // Job 30: StickyNoteWindow saves body and bounds, hides or deletes; DeskTools.RestoreVisibleNotes at the next start.
    [Fact]
    public void Job30_sticky_notes_add_edit_hide_delete_restore_at_start()
    {
        using var t = new TestDb();
        var kept = t.Repo.Notes.Create(1500, 72);
        var hidden = t.Repo.Notes.Create(1478, 94);
        var gone = t.Repo.Notes.Create(1456, 116);
        t.Repo.Notes.UpdateBody(kept.Id, "买牛奶");
        t.Repo.Notes.UpdateBounds(kept.Id, 300, 200, 260, 230);
        t.Repo.Notes.UpdateBody(hidden.Id, "周五交周报");
        t.Repo.Notes.SetVisible(hidden.Id, false);
        t.Repo.Notes.Delete(gone.Id);

        // The next start opens the same file afresh.
        using var again = new Database.Database(Path.Combine(t.Dir, "obvizo.db"));
        again.InitSchema();
        var notes = new Repo(again).Notes;
        var shown = Assert.Single(notes.ListVisible());
        Assert.Equal((kept.Id, "买牛奶", 300d, 200d, 260d, 230d),
            (shown.Id, shown.Body, shown.PosX, shown.PosY, shown.Width, shown.Height));
        var stored = notes.Get(hidden.Id)!;
        Assert.Equal("周五交周报", stored.Body);
        Assert.False(stored.IsVisible);
        Assert.Null(notes.Get(gone.Id));
        Assert.Equal(2, notes.Count());
    }

    // Job 31: TodayWindow adds, ticks and deletes; DeskTools.MaybeRemind reminds in the morning and nudges in the afternoon.
    [Fact]
    public void Job31_today_tasks_and_reminders()
    {
        using var t = new TestDb();
        var today = TimeUtils.Today();
        var yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
        var tomorrow = DateTime.Now.AddDays(1).ToString("yyyy-MM-dd");
        var report = t.Repo.Tasks.Add("交报告", yesterday);
        var shop = t.Repo.Tasks.Add("  买菜 ", today);
        t.Repo.Tasks.Add("小满 · 动笔", today);
        var later = t.Repo.Tasks.Add("明天的事", tomorrow);

        var tasks = t.Repo.Tasks.ListAll();
        Assert.Equal(new[] { "交报告", "买菜", "小满 · 动笔" }, TaskPlanner.VisibleForDay(tasks, today).Select(x => x.Title));
        Assert.True(TaskPlanner.IsOverdue(tasks.Single(x => x.Id == report.Id), today));
        Assert.False(TaskPlanner.ShouldRemind(tasks, today, null, 7));
        Assert.True(TaskPlanner.ShouldRemind(tasks, today, null, 9));
        Assert.Equal("「交报告」还在，另外还有 1 件。", TaskPlanner.RemindLine(tasks, today));
        t.Repo.Settings.Set("task_reminded_date", today);
        var reminded = t.Repo.Settings.Get("task_reminded_date");
        Assert.False(TaskPlanner.ShouldRemind(tasks, today, reminded, 10));
        Assert.False(TaskPlanner.ShouldAfternoonNudge(tasks, today, reminded, 9, null, 15, smartOn: false));
        Assert.True(TaskPlanner.ShouldAfternoonNudge(tasks, today, reminded, 9, null, 15, smartOn: true));

        t.Repo.Tasks.SetDone(report.Id, true);
        t.Repo.Tasks.SetDone(shop.Id, true);
        t.Repo.Tasks.Delete(later.Id);
        tasks = t.Repo.Tasks.ListAll();
        Assert.Equal(new[] { "小满 · 动笔", "交报告", "买菜" }, TaskPlanner.VisibleForDay(tasks, today).Select(x => x.Title));
        // Only the pet's own writing prompt is left open: that is not a task to remind of.
        Assert.False(TaskPlanner.ShouldRemind(tasks, today, null, 9));
        Assert.Equal("", TaskPlanner.RemindLine(tasks, today));
        Assert.Equal(3, tasks.Count);
    }

    // Job 32: QuickLinksWindow checks and saves three slots; the player menu lists them by label.
    [Fact]
    public void Job32_quick_links_edit_and_list()
    {
        using var t = new TestDb();
        var three = new[]
        {
            new QuickLinks.Slot(" 文档 ", "docs.example.com/a"),
            new QuickLinks.Slot("", ""),
            new QuickLinks.Slot("", "http://www.example.org"),
        };
        Assert.False(QuickLinks.TryNormalize("ftp://example.com", out _));
        t.Repo.Settings.Set(QuickLinks.SettingKey, QuickLinks.Save(three));

        var links = QuickLinks.Parse(t.Repo.Settings.Get("quick_links"));
        Assert.Equal(new[] { new QuickLinks.Slot("文档", "https://docs.example.com/a"), new QuickLinks.Slot("", "http://www.example.org/") }, links);
        Assert.Equal(new[] { "文档", "example.…" }, links.Select(s => QuickLinks.Label(s, 8)));
        var reopened = QuickLinks.LoadThree(t.Repo.Settings.Get("quick_links", null));
        Assert.Equal(new QuickLinks.Slot("", ""), reopened[2]);
    }

    // Job 37: DoudizhuWindow deals, then every seat's turn is taken by DoudizhuAi until someone runs out.
    [Fact]
    public void Job37_doudizhu_round_is_played_to_the_end()
    {
        var seed = 100;
        DoudizhuRound round;
        Random[] rngs;
        do
        {
            // The window's next seed after a deal nobody called.
            seed = seed * 31 + 17;
            round = DoudizhuRound.Deal(seed);
            rngs = [new(seed ^ 17), new(seed ^ 34), new(seed ^ 51)];
            while (round.Phase == DoudizhuPhase.Calling)
            {
                var s = round.CurrentSeat;
                Assert.Equal(DoudizhuError.None, round.CallLandlord(s, DoudizhuAi.DecideCall(View(round, s, rngs))));
            }
        } while (round.CallingCollapsed);
        Assert.Equal(20, round.RemainingOf(round.LandlordSeat));

        for (var moves = 0; round.Phase == DoudizhuPhase.Playing && moves < 300; moves++)
        {
            var s = round.CurrentSeat;
            var cards = DoudizhuAi.DecidePlay(View(round, s, rngs));
            Assert.Equal(DoudizhuError.None, cards.Count == 0 ? round.Pass(s) : round.Play(s, cards));
        }

        Assert.Equal(DoudizhuPhase.Finished, round.Phase);
        Assert.Equal(0, round.RemainingOf(round.WinnerSeat));
        var played = round.PublicEvents.Where(e => e.Type == DoudizhuEventType.Play).Sum(e => e.Cards.Count);
        Assert.Equal(DoudizhuDeck.CardCount, played + Enumerable.Range(0, 3).Sum(round.RemainingOf));
        // The landlord wins alone; the two farmers win together.
        Assert.Equal(round.RoleOf(round.WinnerSeat) == DoudizhuRole.Landlord ? 1 : 2, Enumerable.Range(0, 3).Count(round.IsWinner));
    }

    private static DoudizhuAiView View(DoudizhuRound round, int seat, Random[] rngs)
        => DoudizhuAiView.FromRound(round, seat, DoudizhuDifficulty.Normal, rngs[seat]);

    // Job 38: GomokuWindow places the player's stone, then GomokuAi.Pick for the fox.
    [Fact]
    public void Job38_gomoku_fox_blocks_a_four_takes_her_five_and_five_wins()
    {
        var rng = new Random(7);
        // The player's open four on row 7; the fox has three down column 0.
        var board = Played((3, 7), (0, 0), (4, 7), (0, 1), (5, 7), (0, 2), (6, 7));
        var block = GomokuAi.Pick(board, rng)!.Value;
        Assert.Contains(block, new[] { (2, 7), (7, 7) });
        Assert.True(board.TryPlace(block.x, block.y));
        Assert.True(board.TryPlace(block.x == 2 ? 7 : 2, 7));
        Assert.Equal(GomokuSide.Player, board.Winner);
        Assert.True(board.GameOver);
        Assert.Null(GomokuAi.Pick(board, rng));

        // With a four of her own, the fox wins rather than blocks.
        board = Played((3, 7), (0, 0), (4, 7), (0, 1), (5, 7), (0, 2), (9, 9), (0, 3), (6, 7));
        Assert.Equal((0, 4), GomokuAi.Pick(board, rng));
        Assert.True(board.TryPlace(0, 4));
        Assert.Equal(GomokuSide.Fox, board.Winner);
        Assert.False(board.TryPlace(7, 7));
    }

    private static GomokuBoard Played(params (int x, int y)[] moves)
    {
        var board = new GomokuBoard();
        foreach (var (x, y) in moves) Assert.True(board.TryPlace(x, y));
        return board;
    }
}
