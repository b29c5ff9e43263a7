/*
 * Tests how logged interactions and the game in play show up in the chat system prompt and in the
 * recent-activity summary. Each test starts from a fresh database with Hans strings, an empty
 * PlayNow, and the user address set to 哥哥, which the expected texts quote back.
 */
using ObviZo.Core;

namespace ObviZo.Tests;

/// <summary>
/// Belongs to the static collection because I18n and PlayNow are process-wide, and the constructor
/// and Dispose reset them.
/// </summary>
[Collection("static")]
public class InteractionTests : IDisposable
{
    private readonly TestDb _t = new();

    public InteractionTests()
    {
        I18n.ResetToHans();
        PlayNow.Clear();
        _t.Repo.Settings.Set("ai_server_url", "http://localhost:1");
        _t.Repo.Settings.Set("user_address", "哥哥");
    }

    public void Dispose()
    {
        PlayNow.Clear();
        _t.Dispose();
    }

    /// <summary>
    /// The first request message is the system prompt, which is what these tests inspect.
    /// </summary>
    private string SystemPrompt() =>
        new ChatController(_t.Repo, "loli").BuildRequestMessages("zh-Hans")[0].Content;

    // Job 48: Chat knows the game just played.
    [Fact]
    public void Job48_chat_prompt_shows_the_game_in_play_then_the_finished_one()
    {
        PlayNow.Update("gomoku", "playing", 12);
        Assert.Contains("正在下五子棋，已经下了 12 手，还没分出胜负。", SystemPrompt());

        // The Gomoku window clears the game in play as it logs the finished one.
        PlayNow.Clear();
        InteractionLogger.Gomoku(_t.Repo, "user", 31);
        var prompt = SystemPrompt();
        Assert.DoesNotContain("正在下五子棋", prompt);
        Assert.Contains("【这一局】\n今天 ", prompt);
        Assert.Contains("下完一盘五子棋，哥哥赢了，一共 31 手。", prompt);
        Assert.Contains("下了 1 盘五子棋，哥哥赢了 1 盘", prompt);
    }

    [Fact]
    public void Touch_is_counted_once_per_day()
    {
        // Two touches on the same day log a single day, so the summary reads 1 天.
        InteractionLogger.Touch(_t.Repo);
        InteractionLogger.Touch(_t.Repo);
        Assert.Equal("【最近你们一起做过的事】\n摸头或拖拽了 1 天",
            InteractionLogger.GetRecentSummary(_t.Repo, "loli", 7, "zh-Hans"));
    }

    [Fact]
    public void Doudizhu_counts_wins_and_allies_from_the_outcome()
    {
        // Of these three outcomes, one starts with win and two end with ally, which gives 赢了 1 局
        // and 同队 2 局.
        InteractionLogger.Doudizhu(_t.Repo, "win:farmer:ally");
        InteractionLogger.Doudizhu(_t.Repo, "lose:landlord:opponent");
        InteractionLogger.Doudizhu(_t.Repo, "lose:farmer:ally");
        var sum = InteractionLogger.GetRecentSummary(_t.Repo, "loli", 7, "zh-Hans");
        Assert.Contains("打了 3 局斗地主，哥哥赢了 1 局，和小满同队 2 局", sum);
    }

    [Fact]
    public void Nothing_logged_gives_no_blocks()
    {
        Assert.Null(InteractionLogger.GetLatestGame(_t.Repo, "loli", "zh-Hans"));
        Assert.Null(InteractionLogger.GetRecentSummary(_t.Repo, "loli", 7, "zh-Hans"));
    }
}
