/*
 * Small checks across unrelated features: an AI preset URL gaining its chat path, a festival scene
 * name, a letter's traditional closing, Feihua line cutting, a Doudizhu bomb decision and a
 * repeated daily login. Each test calls one public entry point and pins one result.
 */
using ObviZo.Core;
using ObviZo.Database;
using ObviZo.Database.Dao;

namespace ObviZo.Tests;

public class SlipTests
{
    [Fact]
    public void Job21_preset_without_v1_reaches_its_chat_endpoint()
    {
        var preset = AiProviderPresets.All.Single(p => p.Name == "智谱 GLM");
        // The expected endpoint ends in v4/chat/completions, with no /v1 inserted.
        Assert.Equal("https://open.bigmodel.cn/api/paas/v4/chat/completions", AiChatService.BuildEndpoint(preset.Url));
    }

    [Fact]
    public void Labor_day_scene_maps_to_the_key_May_first_gives()
    {
        Assert.Equal(FestivalCalendar.GetTodayKey(new DateTime(2024, 5, 1)), FestivalCalendar.MapSceneToKey("劳动节"));
    }

    [Fact]
    public void Traditional_closing_is_taken_as_the_closing()
    {
        var parts = LetterTypesetter.Parse("{称呼}！\n\n第一段。\n\n第二段。\n\n小滿想說，要記得吃飯。");
        Assert.Equal("小滿想說，要記得吃飯。", parts.Closing);
    }

    [Fact]
    public void Fifteen_characters_cut_seven_seven_one()
    {
        // Fifteen characters split into groups of 7, 7 and 1: a comma follows each of the first
        // two groups and a full stop ends the line.
        Assert.Equal("一二三四五六七，八九十一二三四，五。", FeihuaRules.Typeset("一二三四五六七八九十一二三四五", false));
    }
}

public class DoudizhuForcedBombTests
{
    /// <summary>
    /// The four Fives form a bomb, and the lone Three cannot beat an Ace, so the only answer to the
    /// lead is all four Fives.
    /// </summary>
    static readonly DoudizhuCard[] Hand =
    {
        new(1, DoudizhuRank.Five, DoudizhuSuit.Club), new(2, DoudizhuRank.Five, DoudizhuSuit.Diamond),
        new(3, DoudizhuRank.Five, DoudizhuSuit.Heart), new(4, DoudizhuRank.Five, DoudizhuSuit.Spade),
        new(5, DoudizhuRank.Three, DoudizhuSuit.Club),
    };

    // Seat 0 plays a single Ace that only the bomb of Fives beats.
    static IReadOnlyList<DoudizhuCard> Play(int seat, DoudizhuRole role, int landlordSeat, int[] remaining)
    {
        var last = DoudizhuRules.Parse(new[] { new DoudizhuCard(9, DoudizhuRank.Ace, DoudizhuSuit.Club) });
        var view = new DoudizhuAiView(seat, role, landlordSeat, seat, Hand, Array.Empty<DoudizhuCard>(),
            last, 0, false, remaining, Array.Empty<DoudizhuEvent>(), DoudizhuDifficulty.Normal, new Random(1));
        return DoudizhuAi.DecidePlay(view);
    }

    [Fact]
    public void Landlord_bombs_when_a_farmer_is_close_to_going_out()
    {
        // remaining gives the card count for each seat; seat 0, a farmer, holds 2, so the Landlord
        // plays the four-card bomb.
        Assert.Equal(4, Play(seat: 1, DoudizhuRole.Landlord, landlordSeat: 1, remaining: new[] { 2, 5, 10 }).Count);
    }

    [Fact]
    public void Farmer_does_not_bomb_for_a_teammate_close_to_going_out()
    {
        // Seat 2, the teammate, holds 2 cards; the Landlord at seat 0 holds 10.
        Assert.Empty(Play(seat: 1, DoudizhuRole.Farmer, landlordSeat: 0, remaining: new[] { 10, 5, 2 }));
    }
}

[Collection("static")]
public class MeritSlipTests
{
    [Fact]
    public void Second_daily_login_the_same_day_leaves_affinity()
    {
        using var t = new TestDb();
        using var engine = new MeritEngine(t.Repo, "loli", startTimer: false);
        engine.ProcessDailyLogin();
        var after = t.Repo.Characters.Get("loli")!.AffinityPoints;
        // The second call on the same day must leave AffinityPoints where the first call left
        // them.
        engine.ProcessDailyLogin();
        Assert.Equal(after, t.Repo.Characters.Get("loli")!.AffinityPoints);
    }
}
