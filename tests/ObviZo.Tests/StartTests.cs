/*
 * Checks that merit from input events flows through MeritEngine into the character, today's tally
 * and the global stats, and that a hard hide-and-seek win unlocks the matching Steam achievements.
 */
using ObviZo.Core;
using ObviZo.Database;
using ObviZo.Steam;
using Steamworks.Data;

namespace ObviZo.Tests;

[Collection("static")]
public class StartTests
{
    [Fact]
    public void Job03_merit_recorded_through_the_engine_lands_in_characters_daily_and_global_stats()
    {
        using var t = new TestDb();
        using (var engine = new MeritEngine(t.Repo, "loli", startTimer: false))
        {
            for (int i = 0; i < 5; i++) engine.RecordKeyboard();
            engine.RecordMouseClick();
            // Flush writes the pending merit, and the using block then disposes the engine before
            // the asserts read the repository.
            engine.Flush();
        }

        Assert.True(t.Repo.Characters.Get("loli")!.TotalMerit > 0);
        Assert.True(t.Repo.Merit.GetTodayTotal("loli") > 0);
        Assert.True(t.Repo.GlobalStats.Get().TotalMerit > 0);
    }

    [Fact]
    public void Job19_hide_and_seek_hard_wins_unlock_the_steam_achievements()
    {
        using var steam = new SteamIntegration(480);
        steam.Initialize();

        // This hard win unlocks Found, Hard, Hard10 and Fast20, while Decoy stays locked.
        HideSeekSteam.OnWin(steam, HideSeekDifficulty.Hard, new HideSeekHardResult(18, 1, 10, null, true));

        Assert.True(new Achievement(HideSeekSteam.Found).State);
        Assert.True(new Achievement(HideSeekSteam.Hard).State);
        Assert.True(new Achievement(HideSeekSteam.Hard10).State);
        Assert.True(new Achievement(HideSeekSteam.Fast20).State);
        Assert.False(new Achievement(HideSeekSteam.Decoy).State);
    }
}
