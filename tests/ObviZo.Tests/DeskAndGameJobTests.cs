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
        Assert.Equal(("周五交周报", false), (notes.Get(hidden.Id)!.Body, notes.Get(hidden.Id)!.IsVisible));
        Assert.Null(notes.Get(gone.Id));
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

    // Job 40: HideSeekGame plans from the scanned folders, plants its props with a manifest, a launch from a prop
    // tells found from decoy, and win, lose and give-up all end in the same manifest clean-up.
    [Fact]
    public void Job40_hide_and_seek_round_plant_clue_found_decoy_and_clean_up()
    {
        var dir = TempDir();
        var root = Path.Combine(dir, "Desktop");
        var spot = Path.Combine(root, "旅行", "照片");
        var deeper = Path.Combine(root, "工作", "2024", "报告");
        Directory.CreateDirectory(spot);
        Directory.CreateDirectory(deeper);
        for (var i = 0; i < 6; i++) File.WriteAllText(Path.Combine(spot, $"IMG_{i}.jpg"), "");
        File.WriteAllText(Path.Combine(root, "mine.txt"), "mine");

        // ScanSpots offers the pooled deep folders, each named after its first folder under the root.
        var spots = new[]
        {
            HideSeekPlanner.Sketch(spot, HideSeekPlace.Nested, "照片", Directory.GetFiles(spot).Select(Path.GetFileName)!, 2, root, "旅行"),
            HideSeekPlanner.Sketch(deeper, HideSeekPlace.Nested, "报告", [], 3, root, "工作"),
        };
        var plan = HideSeekPlanner.Pick(spots, new Random(3), HideSeekDifficulty.Easy);
        Assert.Equal((spot, root, HideSeekClueKind.Images, HideSeekDisguise.Images, "旅行"),
            (plan.Directory, plan.RootPath, plan.Clue, plan.Disguise, plan.PlaceName));

        // Plant: the found shortcut, two decoys, a footprint in each folder on the way; plain files stand in for .lnk.
        var exe = Path.Combine(dir, "ObviZo.exe");
        var entries = new List<HideSeekPlantedFile>
        {
            new() { Path = Path.Combine(spot, "海边.lnk"), Kind = "shortcut", Target = exe, Args = HideSeekWake.FoundArg },
            new() { Path = Path.Combine(spot, "日落.lnk"), Kind = "shortcut", Target = exe, Args = HideSeekWake.DecoyArg },
            new() { Path = Path.Combine(spot, "合照.lnk"), Kind = "shortcut", Target = exe, Args = HideSeekWake.DecoyArg },
        };
        Assert.Equal(new[] { Path.Combine(root, "旅行"), root }, HideSeekPlanner.FootprintAncestors(plan.Directory, plan.RootPath));
        foreach (var ancestor in HideSeekPlanner.FootprintAncestors(plan.Directory, plan.RootPath))
            entries.Add(new() { Path = Path.Combine(ancestor, "脚印.txt"), Kind = "footprint", Body = "狐狸来过" });
        foreach (var e in entries) File.WriteAllText(e.Path, e.Body ?? "");
        var manifest = Path.Combine(dir, "state", "hide-seek-planted.json");
        HideSeekManifest.Save(entries, manifest);

        Assert.Equal(new[] { HideSeekWakeKind.Found, HideSeekWakeKind.Decoy, HideSeekWakeKind.Decoy },
            entries.Take(3).Select(e => HideSeekWake.Parse(e.Args)));

        HideSeekRecovery.CleanManifest(manifest, OwnsAsWritten(entries), File.Delete);
        Assert.All(entries, e => Assert.False(File.Exists(e.Path)));
        Assert.Equal(6, Directory.GetFiles(spot).Length);
        Assert.True(File.Exists(Path.Combine(root, "mine.txt")));
        Assert.False(File.Exists(manifest));
        Directory.Delete(dir, true);
    }

    // Job 42: HideSeekGame.RecoverAbandoned at start and exit: the manifest's leftovers, then the known residue folder.
    [Fact]
    public void Job42_leftover_props_are_removed_only_when_still_ours()
    {
        var dir = TempDir();
        var manifest = Path.Combine(dir, "state", "hide-seek-planted.json");
        var ours = new HideSeekPlantedFile { Path = Path.Combine(dir, "脚印.txt"), Kind = "footprint", Body = "狐狸来过" };
        var edited = new HideSeekPlantedFile { Path = Path.Combine(dir, "脚印 (2).txt"), Kind = "footprint", Body = "狐狸来过" };
        var missing = new HideSeekPlantedFile { Path = Path.Combine(dir, "脚印 (3).txt"), Kind = "footprint", Body = "狐狸来过" };
        File.WriteAllText(ours.Path, "狐狸来过");
        File.WriteAllText(edited.Path, "我的笔记");
        HideSeekManifest.Save([ours, edited, missing], manifest);

        var residue = Path.Combine(dir, "Backup");
        Directory.CreateDirectory(residue);
        var day = HideSeekRecovery.KnownResidueDay;
        var exe = Path.Combine(dir, "ObviZo.exe");
        var shortcuts = new Dictionary<string, (string?, string?)>
        {
            [Path.Combine(residue, "found.lnk")] = (exe, "--seek found"),
            [Path.Combine(residue, "other.lnk")] = (Path.Combine(dir, "Other.exe"), "--seek found"),
            [Path.Combine(residue, "old.lnk")] = (exe, "--seek decoy"),
        };
        foreach (var p in shortcuts.Keys) { File.WriteAllText(p, ""); File.SetLastWriteTime(p, day.AddHours(10)); }
        File.SetLastWriteTime(Path.Combine(residue, "old.lnk"), day.AddDays(-1));

        var report = HideSeekRecovery.BuildRecoveryReport(manifest, residue, day,
            e => HideSeekOwnership.Owns(e, null!, null!, File.ReadAllText(e.Path)), p => shortcuts[p], File.Delete);

        Assert.False(File.Exists(ours.Path));
        Assert.Equal("我的笔记", File.ReadAllText(edited.Path));
        Assert.Equal(edited.Path, Assert.Single(HideSeekManifest.LoadRejections(manifest)).Path);
        Assert.False(File.Exists(manifest));
        Assert.Equal(new[] { "old.lnk", "other.lnk" }, Directory.GetFiles(residue).Select(Path.GetFileName).Order());
        Assert.Contains("已删除历史残留 " + Path.Combine(residue, "found.lnk"), report);
        Directory.Delete(dir, true);
    }

    /// <summary>HideSeekGame.OwnsEntry, with the stand-in shortcuts read back as they were written.</summary>
    private static Func<HideSeekPlantedFile, bool> OwnsAsWritten(List<HideSeekPlantedFile> written) => e =>
    {
        if (e.Kind != "shortcut") return HideSeekOwnership.Owns(e, null!, null!, File.ReadAllText(e.Path));
        var lnk = written.Single(w => w.Path == e.Path);
        return HideSeekOwnership.Owns(e, lnk.Target!, lnk.Args!, null!);
    };

    private static string TempDir()
    {
        var dir = Path.Combine(Path.GetTempPath(), "obvizo-seek-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    // Job 43: FortuneBirthWindow stores the profile text; FortuneRuntime.Chart parses it and builds the chart.
    [Fact]
    public void Job43_birth_data_gives_the_bazi_chart()
    {
        var stored = new FortuneProfile(new DateTime(2000, 1, 1, 12, 0, 0), true).Serialize();
        var chart = FortuneProfile.Parse(stored)!.Value.BuildChart();
        Assert.Equal(new[] { "己卯", "丙子", "戊午", "戊午" }, chart.Pillars.Select(p => p.Name));
        Assert.Equal(WuXing.Earth, chart.DayMaster);
        // "Hour unknown" stores noon without the hour flag: no hour pillar.
        var unknown = FortuneProfile.Parse(new FortuneProfile(new DateTime(2000, 1, 1, 12, 0, 0), false).Serialize())!.Value.BuildChart();
        Assert.Equal(new[] { "己卯", "丙子", "戊午" }, unknown.Pillars.Select(p => p.Name));
    }
}
