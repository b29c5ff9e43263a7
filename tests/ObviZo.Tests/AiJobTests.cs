using ObviZo.Core;
using ObviZo.Database;
using Msg = ObviZo.Core.AiChatService.Msg;

namespace ObviZo.Tests;

/// <summary>The AI jobs through the program's own callers, against the stand-in server, key left empty.</summary>
[Collection("static")]
public class AiJobTests : IClassFixture<AiServerFixture>, IDisposable
{
    private readonly AiServerFixture _server;
    private readonly TestDb _t = new();

    public AiJobTests(AiServerFixture server)
    {
        _server = server;
        I18n.ResetToHans();
        _t.Repo.Settings.Set("ai_server_url", server.Url);
        _t.Repo.Settings.Set("user_address", "哥哥");
    }

    public void Dispose()
    {
        I18n.ResetToHans();
        _t.Dispose();
    }

    private Repo Repo => _t.Repo;

    // Job 22: a chat turn is stored and split into bubbles.
    [Fact]
    public async Task Job22_ChatTurnIsStoredAndSplitIntoBubbles()
    {
        var chat = new ChatController(Repo, "loli");
        var reply = await chat.SendAsync("好！明天见");

        // The stand-in echoes the line back as one bubble; ChatBubble cuts it at the hard stop.
        Assert.Equal(["好！", "明天见？"], chat.LastBubbles.Take(2));
        Assert.StartsWith("这句5个字，小满都看完了", chat.LastBubbles[2]);
        var history = chat.GetHistory();
        Assert.Equal(["user", "assistant"], history.Select(m => m.Role));
        Assert.Equal("好！明天见", history[0].Content);
        Assert.Equal(string.Join("\n", chat.LastBubbles), history[1].Content);
        Assert.Equal(reply, history[1].Content);
    }

    // Job 23: a nudge is stored as an assistant turn and its bubbles come back to play.
    [Fact]
    public async Task Job23_NudgeIsStoredAndItsBubblesReturned()
    {
        var chat = new ChatController(Repo, "loli");
        var done = await chat.NudgeAsync(ChatNudge.Cue(ChatNudgeKind.Miss, "", null));

        Assert.NotNull(done);
        Assert.Equal("你离开很久才回来。", done.Value.Bubbles[0]);
        var row = Assert.Single(chat.GetHistory());
        Assert.Equal((done.Value.MessageId, "assistant"), (row.Id, row.Role));
        Assert.Equal(string.Join("\n", done.Value.Bubbles), row.Content);
        // With chat closed, ChatNudgeHost shows this hint over the pet instead.
        Assert.Equal("你离开很久才回来。", ChatNudge.Hint(done.Value.Bubbles, null));
    }

    // Job 26: the background summary and portrait, as SendAsync starts them after a reply.
    [Fact]
    public async Task Job26_ChatSummaryAndPortraitUpdateTheirSettings()
    {
        var ids = new List<long>();
        for (var i = 0; i < ChatController.KeepRecentCount + ChatController.SummarizeBatchSize; i++)
            ids.Add(Repo.Chat.Add(i % 2 == 0 ? "user" : "assistant", i % 2 == 0 ? $"第{i}句：周末想去爬山" : "好呀", "loli"));
        var chat = new ChatController(Repo, "loli");

        await chat.SummarizeIfNeededAsync();
        await chat.PortraitIfNeededAsync();

        Assert.StartsWith("小满看到了：第0句：周末想去爬山；第2句", chat.GetSummary());
        Assert.Equal(ids[ChatController.SummarizeBatchSize - 1].ToString(), Repo.Settings.Get("chat_summary_upto:loli"));
        Assert.StartsWith("【这个人是谁】\n材料里说过：第20句：周末想去爬山", chat.GetPortrait());
        Assert.Equal(ids[^1].ToString(), Repo.Settings.Get(UserPortrait.UptoKey));
    }

    // Job 29: a journal entry, folded as the journal window kicks it, comes back later as a caring line.
    [Fact]
    public async Task Job29_JournalFoldLeavesACareLineForLater()
    {
        var page = Repo.Journal.AddPage(TimeUtils.Today());
        if (Repo.Journal.SaveBody(page.Id, "今天和妈妈通了电话。工作上的事有点烦。").MarksFresh)
            JournalCareStore.MarkFresh(Repo.Settings);

        await PortraitFold.KickJournal(Repo, "loli");

        Assert.Contains("【最近在经历】\n- 今天和妈妈通了电话。\n- 工作上的事有点烦。", UserPortrait.Get(Repo.Settings));
        Assert.Null(Repo.Journal.OldestPending());
        Assert.Equal("小满想起今天和妈妈通了电话。",
            JournalCareRuntime.TryTake(Repo, CareSlot.Period, DateTime.Now, 0.99, firstPeriodOfDay: true));
    }

    // Job 33: the letter from the road comes from the AI path, as MainWindow starts it after departure.
    [Fact]
    public async Task Job33_TravelLetterComesFromTheAiPath()
    {
        var now = DateTime.Now;
        var offered = TravelPlanner.OfferIfDue(TravelRuntime.Load(Repo), 50, TimeUtils.Today(), now);
        var curated = TravelRuntime.PickLetter(Repo, TravelPlanner.DestQingqiu, offered.LastId);
        TravelRuntime.Save(Repo, TravelPlanner.Depart(offered, TravelPlanner.DestQingqiu, curated, curated, now, TimeSpan.FromMinutes(3)));

        await TravelLetterAi.ComposeAsync(Repo, "loli", TravelPlanner.DestQingqiu, now, null, null);

        var snap = TravelRuntime.Load(Repo);
        Assert.StartsWith("ai:", snap.LastId);
        Assert.Contains($"今天是{now:yyyy-MM-dd}，小满已经到了青丘。这封信是写给哥哥的", snap.Letter);
    }

    // Job 34: the news fetch asks a search-capable server to search (enable_search).
    [Fact]
    public async Task Job34_NewsFetchSendsEnableSearch()
    {
        // A Qwen (DashScope) server is told by its address; the stand-in answers on any path.
        Repo.Settings.Set("ai_server_url", _server.Root + "/dashscope/compatible-mode/v1");
        var s = Repo.Settings;
        var url = s.Get("ai_server_url") ?? "";
        Assert.True(AiChatService.SupportsServerSearch(url));

        // As NewsShareWindow sends it (its share rules left out of the system text).
        var persona = new ChatController(Repo, "loli").BuildPersonaPrompt() ?? "你是狐小满。";
        var text = await AiChatService.SendAsync(url, s.GetProtected("ai_api_key"), s.Get("ai_model") ?? "",
            [
                new Msg("system", persona + "\n" + ChatLanguage.LockRule(I18n.Language)),
                new Msg("user", $"今天{DateTime.Now:yyyy-MM-dd}。请查今天的热点新闻、有意思的事，挑一件讲给用户。"),
            ], webSearch: true);

        Assert.EndsWith("\n联网搜过了，什么也没搜到。", text);
    }

    // Job 45: the fox explains the fortune card, asked as FortuneSpeak.ExplainTodayAsync asks.
    [Fact]
    public async Task Job45_FortuneCardIsExplained()
    {
        I18n.Load(Path.Combine(_server.RepoRoot, "src", "Assets"), I18n.Hans);
        var chart = new FortuneProfile(new DateTime(1992, 3, 14, 9, 0, 0), true).BuildChart();
        var day = FortuneDay.For(chart, DateTime.Now);
        var master = FortuneText.Element(chart.DayMaster);
        var d = FortuneText.Element(day.DayElement);
        var relation = day.DayElement == chart.DayMaster ? "same"
            : Ganzhi.Generates(day.DayElement) == chart.DayMaster ? "sheng"
            : Ganzhi.Generates(chart.DayMaster) == day.DayElement ? "xie"
            : Ganzhi.Controls(day.DayElement) == chart.DayMaster ? "ke" : "hold";
        var cue = string.Join("\n",
            I18n.T("fortune.ai.cue_date", ("date", day.Date), ("pillar", FortuneText.Pillar(day.DayPillar))),
            I18n.T("fortune.ai.cue_level", ("level", day.LevelLabel)),
            I18n.T("fortune.ai.cue_master", ("master", master), ("strength", I18n.T(chart.DayMasterStrong ? "fortune.strong" : "fortune.weak"))),
            I18n.T("fortune.ai.cue_day_wx", ("element", d), ("pillar", FortuneText.Pillar(day.DayPillar))),
            I18n.T("fortune.ai.cue_favor", ("favor", FortuneText.Elements(chart.Favorable))),
            I18n.T("fortune.ai.cue_relation", ("day", d), ("master", master), ("relation", I18n.T("fortune.ai.rel." + relation))),
            I18n.T("fortune.ai.cue_instruction"));
        var persona = new ChatController(Repo, "loli").BuildPersonaPrompt() ?? "";
        var system = persona + "\n\n" + "\n\n" + I18n.T("fortune.ai.system_extra") + "\n\n" + ChatLanguage.LockRule(I18n.Language);

        var reply = await AiChatService.SendAsync(Repo.Settings.Get("ai_server_url") ?? "", Repo.Settings.GetProtected("ai_api_key"),
            Repo.Settings.Get("ai_model") ?? "", [new Msg("system", system), new Msg("user", cue)], webSearch: false, default, thinking: false);
        reply = UserProfile.LockUserAddress(reply.Trim(), Repo.Settings.Get("user_address"));

        Assert.StartsWith("小满看到了：" + I18n.T("fortune.ai.cue_instruction")[..6], reply);
    }
}
