using System.Globalization;
using Dapper;
using ObviZo.Core;
using ObviZo.Database;

namespace ObviZo.Tests;

/// <summary>The pet's everyday jobs through the Core calls MainWindow, App and the windows make.</summary>
[Collection("static")]
public class CompanionJobTests : IDisposable
{
    private readonly TestDb _t = new();
    private Repo Repo => _t.Repo;

    public CompanionJobTests() => I18n.ResetToHans();

    public void Dispose()
    {
        I18n.ResetToHans();
        _t.Dispose();
    }

    // Job 10: the idle tick's period line and memory echo (the task reminder is Job 31's).
    [Fact]
    public void Job10_ambient_chatter_period_line_and_memory_echo()
    {
        var fox = Repo.Characters.Get("loli")!;
        var morning = new DateTime(2025, 4, 10, 8, 0, 0);
        // GetDialogue("idle") asks for the lines of the current period.
        var line = Repo.Dialogues.GetRandom("loli", "idle", fox.CurrentRank, TimeUtils.GetTimePeriod(morning), fox.AffinityLevel);
        Assert.StartsWith("早", line);

        // The echo needs desk AI on and some memory, then MemoryEcho's roll and 90-minute gap.
        Repo.Settings.Set("ai_server_url", "http://localhost:1");
        Repo.Settings.Set("ai_desk_react", "true");
        Assert.True(DeskAiReact.WantAi(Repo.Settings.Get("ai_server_url"), Repo.Settings.GetBool("ai_desk_react"), false));
        Assert.NotEmpty(DeskAiReact.MemoryContext("喜欢爬山", null, 240, null));
        Assert.True(MemoryEcho.TryConsume(Repo.Settings, morning, 0.01));
        Assert.False(MemoryEcho.TryConsume(Repo.Settings, morning.AddMinutes(30), 0.01));
        Assert.True(MemoryEcho.TryConsume(Repo.Settings, morning.AddMinutes(91), 0.01));
    }

    // Job 11: a short absence gives no memory line, so the boot speaks an idle line; a streak line follows
    // (the streak itself is Job 9's).
    [Fact]
    public void Job11_boot_greeting_idle_line_after_a_short_absence_and_a_streak_line()
    {
        CsvDialogueImporter.ImportAll(Repo, TestDb.ShippedAssets(), I18n.Hans);
        var now = DateTime.Now;
        Repo.Db.Connection.Execute("UPDATE characters SET last_active = @A WHERE id = 'loli'",
            new { A = now.AddMinutes(-10).ToString("yyyy-MM-ddTHH:mm:ss") });

        var away = MemoryRuntime.AwaySince(Repo, now, "loli");

        Assert.Null(MemoryRuntime.SpeakBoot(Repo, away, now, foxHome: true, justMet: false));
        var fox = Repo.Characters.Get("loli")!;
        Assert.NotNull(Repo.Dialogues.GetRandom("loli", "idle", fox.CurrentRank, TimeUtils.GetTimePeriod(now), fox.AffinityLevel));
        Assert.NotNull(Repo.Dialogues.GetRandom("loli", "react_streak", fox.CurrentRank, null, fox.AffinityLevel));
    }

    // Job 12: a head click, a slow pet and a fast tickle; each pet adds 2 affinity points.
    [Fact]
    public void Job12_play_with_the_pet_click_zones_pet_and_tickle_and_affinity()
    {
        Assert.Equal(FoxClickPart.Head, FoxClickZone.Classify(50, 40, 100, 100));
        Assert.Equal(FoxClickPart.Tail, FoxClickZone.Classify(20, 80, 100, 100));
        Assert.Equal(FoxClickPart.Body, FoxClickZone.Classify(50, 90, 100, 100));
        Assert.Equal(HoverGestureKind.Pet, Sweep(0.1));
        Assert.Equal(HoverGestureKind.Tickle, Sweep(0.02));

        // CharacterManager.OnInteraction: +2 per pet, -1 per hit; 20 points reach level 2.
        Repo.Characters.AddAffinityPoints("loli", -1);
        for (int i = 0; i < 10; i++) Repo.Characters.AddAffinityPoints("loli", 2);
        var fox = Repo.Characters.Get("loli")!;
        Assert.Equal((20d, 2), (fox.AffinityPoints, fox.AffinityLevel));
    }

    // Back-and-forth over the pet, 10 px a sample, as PollHoverGesture pushes it.
    private static HoverGestureKind Sweep(double secondsPerSample)
    {
        var hover = new HoverGestureRecognizer();
        for (int i = 0; i < 30; i++)
        {
            var kind = hover.Push(40 - Math.Abs(i * 10 % 80 - 40), 100 + i * secondsPerSample);
            if (kind != HoverGestureKind.None) return kind;
        }
        return HoverGestureKind.None;
    }

    // Job 13: the Help popup lists every gesture with its shipped label and text.
    [Fact]
    public void Job13_help_lists_every_gesture_with_its_text()
    {
        I18n.Load(TestDb.ShippedAssets(), "zh-CN");
        Assert.All(InteractionHints.Items, i => Assert.DoesNotContain("hint.", i.label + i.desc));
    }

    // Job 14: merit typed before a switch stays with the old character; the choice is kept for the next start.
    [Fact]
    public void Job14_pick_another_character_keeps_merit_apart_and_a_locked_one_stays_locked()
    {
        Repo.Characters.Upsert(new Character { Id = "cat", Name = "小猫", Type = "cat", IsUnlocked = true, CreatedAt = TimeUtils.NowIso() });
        Repo.Characters.Upsert(new Character { Id = "wolf", Name = "小狼", Type = "wolf", IsUnlocked = false, CreatedAt = TimeUtils.NowIso() });
        using (var engine = new MeritEngine(Repo, Repo.Settings.Get("active_character"), startTimer: false))
        {
            for (int i = 0; i < 5; i++) engine.RecordKeyboard();
            engine.SwitchCharacter("cat");
            Repo.Settings.Set("active_character", "cat");
            var loliMerit = Repo.Characters.Get("loli")!.TotalMerit;
            Assert.True(loliMerit > 0);
            for (int i = 0; i < 5; i++) engine.RecordKeyboard();
            engine.Flush();
            Assert.Equal(loliMerit, Repo.Characters.Get("loli")!.TotalMerit);
        }
        Assert.True(Repo.Characters.Get("cat")!.TotalMerit > 0);
        Assert.Equal("cat", Repo.Settings.Get("active_character"));
        Assert.DoesNotContain(Repo.Characters.GetUnlocked(), c => c.Id == "wolf");
    }

    // Job 15: defaults, then values saved as the settings window writes them, read back at the next start.
    [Fact]
    public void Job15_settings_are_saved_and_read_back_at_the_next_start()
    {
        var s = Repo.Settings;
        Assert.False(s.GetBool("doudizhu_enabled"));
        Assert.False(s.GetBool("sound_enabled"));
        Assert.Equal(0.95, s.GetFloat("opacity"));
        s.Set("doudizhu_enabled", true.ToString().ToLower());
        s.Set("sound_enabled", true.ToString().ToLower());
        s.Set("opacity", 0.5.ToString("F2", CultureInfo.InvariantCulture));

        // The next start opens the same file, runs the schema and the seed (its one-time sound reset) again.
        using var db = new Database.Database(_t.Db.DbPath);
        db.InitSchema();
        var repo = new Repo(db);
        Seed.SeedAll(repo, force: false);
        Assert.True(repo.Settings.GetBool("doudizhu_enabled"));
        Assert.True(repo.Settings.GetBool("sound_enabled"));
        Assert.Equal(0.5, repo.Settings.GetFloat("opacity"));
    }

    // Job 24: a confession is turned down and counted once a day, then accepted when the stage allows.
    [Fact]
    public void Job24_confession_is_counted_once_a_day_and_accepted_at_the_last_stage()
    {
        Repo.Settings.Set("ai_server_url", "http://localhost:1");
        Repo.Settings.Set("user_address", "阿青");
        var chat = new ChatController(Repo, "loli");
        ConfessionDecision Say(string text)
        {
            var d = RelationshipState.Decide(Repo, chat, text, null);
            RelationshipState.Commit(Repo, "loli", d);
            return d;
        }

        Assert.Equal(ConfessionKind.None, Say("我才不喜欢小满").Kind);
        Assert.Equal(ConfessionKind.Reject, Say("我喜欢你").Kind);
        Assert.Equal(ConfessionKind.SameDay, Say("我爱你").Kind);
        Assert.Equal((0, 1), (Repo.Relationships.Get("loli").Stage, Repo.Relationships.Get("loli").RejectCount));

        // Four refusals on earlier days and affinity level 5: today's confession goes through.
        Repo.Relationships.Reject("loli", 4, 2, "2000-01-01");
        Repo.Characters.AddAffinityPoints("loli", 200);
        var yes = Say("做我女朋友");
        Assert.Equal(ConfessionKind.FirstAccept, yes.Kind);
        Assert.Contains("这是第 5 次", yes.Block);
        Assert.Equal(3, RelationshipState.GetStage(Repo, "loli"));
        Assert.Equal(ConfessionKind.AlreadyAccepted, Say("我爱你").Kind);
    }

    // Job 25: clearing chat keeps the portrait; forgetting wipes what the pet knows but not the journal.
    [Fact]
    public void Job25_clear_chat_history_then_forget_me()
    {
        Repo.Chat.Add("user", "你好", "loli");
        Repo.Chat.Add("user", "喵", "cat");
        Repo.Settings.Set("chat_summary:loli", "聊过爬山");
        Repo.Settings.Set("user_portrait", "【这个人是谁】喜欢爬山");
        Repo.Settings.Set("user_avatar", "user-avatar.png");
        MemoryRuntime.NoteChat(Repo, "明天要面试");
        Repo.Relationships.Reject("loli", 1, 0, "2000-01-01");
        var page = Repo.Journal.AddPage(TimeUtils.Today());
        Repo.Journal.SaveBody(page.Id, "今天去爬山。");

        var chat = new ChatController(Repo, "loli");
        chat.ClearHistory(true);
        Assert.Empty(chat.GetHistory());
        Assert.Null(chat.GetSummary());
        Assert.Equal(1, Repo.Chat.Count("cat"));
        Assert.NotNull(chat.GetPortrait());

        UnderstandingForget.Apply(Repo);
        Assert.Null(chat.GetPortrait());
        Assert.Empty(MemoryRuntime.Load(Repo).Points);
        Assert.Equal(0, Repo.Relationships.Get("loli").RejectCount);
        Assert.Equal("今天去爬山。", Repo.Journal.Get(page.Id).Body);
        Assert.Equal("user-avatar.png", Repo.Settings.Get("user_avatar"));
    }

    // Job 27: the diary line on boot after a night away, then the chat memory on a long break, once a day.
    [Fact]
    public void Job27_memory_greeting_on_boot_and_on_return()
    {
        MemoryRuntime.NoteChat(Repo, "明天要去面试了");
        var now = DateTime.Today.AddHours(20);

        var boot = MemoryRuntime.SpeakBoot(Repo, TimeSpan.FromHours(10), now, foxHome: true, justMet: false);
        Assert.Contains(boot, Enumerable.Range(0, 5).Select(i => I18n.T($"diary.{i}")));
        Assert.Equal((MemorySpeakKind.Recall, "你说过「面试」，后来怎么样了？"),
            MemoryRuntime.SpeakResume(Repo, TimeSpan.FromHours(5), now, foxHome: true));
        Assert.Equal(MemorySpeakKind.MissLong, MemoryRuntime.SpeakResume(Repo, TimeSpan.FromHours(5), now, true).Kind);
        Assert.Equal(MemorySpeakKind.MissMid, MemoryRuntime.SpeakResume(Repo, TimeSpan.FromHours(1), now, true).Kind);
        Assert.Equal((MemorySpeakKind.DefaultWake, (string?)null), MemoryRuntime.SpeakResume(Repo, TimeSpan.FromMinutes(10), now, true));
        // Away on a trip, or first met: no memory line.
        Assert.Equal(MemorySpeakKind.None, MemoryRuntime.SpeakResume(Repo, TimeSpan.FromHours(5), now, false).Kind);
        Assert.Null(MemoryRuntime.SpeakBoot(Repo, TimeSpan.FromHours(10), now, true, justMet: true));
    }
}
