using ObviZo.Core;
using ObviZo.Database;
using Msg = ObviZo.Core.AiChatService.Msg;

namespace ObviZo.Tests;

/// <summary>The AI jobs through the program's own callers, against the stand-in server, key left empty.</summary>
[Collection("static")]
public class AiJobTests : IClassFixture<AiServerFixture>, IDisposable
{
    private readonly TestDb _t = new();

    public AiJobTests(AiServerFixture server)
    {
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
    public async Task Job22_chat_turn_is_stored_and_split_into_bubbles()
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
    public async Task Job23_nudge_is_stored_and_its_bubbles_returned()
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
    public async Task Job26_chat_summary_and_portrait_update_their_settings()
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
    public async Task Job29_journal_fold_leaves_a_care_line_for_later()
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
    public async Task Job33_travel_letter_comes_from_the_ai_path()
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
}
