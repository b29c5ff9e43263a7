/*
 * Pure state machine for the fox's daily trip, cycling Idle, Offered, Away, Letter, then Idle
 * again, with TravelSnapshot persisted as JSON. Tick resets stale offers on a new day and turns an
 * overdue trip into a waiting letter. OfferIfDue calls Tick, then offers the lowest unused merit
 * threshold reached. SkipOffer and Depart set that threshold's bit in UsedMask. SkipOffer and
 * DismissLetter record QuietMerit, the merit a new offer must exceed.
 */
namespace ObviZo.Core;

public sealed record TravelSnapshot(
    TravelPhase Phase,
    int OfferIndex,
    string Dest,
    string? ReturnAt,
    string Letter,
    string UsedDate,
    int UsedMask,
    string LastId,
    double? QuietMerit);

/// <summary>Pure rules. No database, no network.</summary>
public static class TravelPlanner
{
    public const string DestQingqiu = "qingqiu";
    public const string DestReddust = "reddust";
    public const string DestHeaven = "heaven";

    /// <summary>
    /// Ascending thresholds. Index i maps to bit 1 &lt;&lt; i in UsedMask.
    /// </summary>
    public static readonly double[] Thresholds = { 40, 80, 120 };

    public static string DialogueType(string dest) => dest switch
    {
        DestQingqiu => "travel_qingqiu",
        DestReddust => "travel_reddust",
        DestHeaven => "travel_heaven",
        _ => "travel_qingqiu",
    };

    public static string DestName(string dest) => dest switch
    {
        DestQingqiu => I18n.T("travel.qingqiu"),
        DestReddust => I18n.T("travel.reddust"),
        DestHeaven => I18n.T("travel.heaven"),
        _ => dest,
    };

    /// <summary>
    /// OfferIndex -1 means no pending offer.
    /// </summary>
    public static TravelSnapshot Empty(string today)
        => new(TravelPhase.Idle, -1, "", null, "", today, 0, "", null);

    /// <summary>Tucked inside the door: there is no fox to see.</summary>
    public static bool FoxVisible(TravelSnapshot s) => s.Phase is not TravelPhase.Away;

    public static bool BangVisible(TravelSnapshot s)
        => s.Phase is TravelPhase.Offered or TravelPhase.Letter;

    /// <summary>New day: old offers and letters are gone. Away past return time: letter waits.</summary>
    public static TravelSnapshot Tick(TravelSnapshot s, string today, DateTime now)
    {
        // Only Idle and Offered states reset on a new day. An Away or Letter state survives the
        // date change, and LastId carries over.
        if (s.UsedDate != today && s.Phase is TravelPhase.Idle or TravelPhase.Offered)
            s = Empty(today) with { LastId = s.LastId };
        // An unparseable ReturnAt leaves the fox Away. Example: ReturnAt 10:05 and now 10:06 gives
        // Letter.
        if (s.Phase == TravelPhase.Away
            && s.ReturnAt is { } ret
            && DateTime.TryParse(ret, out var when)
            && now >= when)
            return s with { Phase = TravelPhase.Letter, ReturnAt = null };
        return s;
    }

    /// <summary>
    /// After a pull earlier today, don't offer again until merit rises past that pull.
    /// </summary>
    public static TravelSnapshot OfferIfDue(TravelSnapshot s, double todayMerit, string today, DateTime now)
    {
        s = Tick(s, today, now);
        // With pulls used but no baseline, any pending offer is withdrawn and current merit
        // becomes the baseline.
        if (s.QuietMerit is null && s.UsedMask != 0)
        {
            if (s.Phase == TravelPhase.Offered)
                return s with { Phase = TravelPhase.Idle, OfferIndex = -1, QuietMerit = todayMerit };
            s = s with { QuietMerit = todayMerit };
        }
        if (s.Phase != TravelPhase.Idle) return s;
        for (var i = 0; i < Thresholds.Length; i++)
        {
            if ((s.UsedMask & (1 << i)) != 0) continue;
            // Thresholds ascend, so the first one not reached ends the search. The 1e-9 absorbs
            // floating error.
            if (todayMerit + 1e-9 < Thresholds[i]) break;
            // Example: mask 1, QuietMerit 50, merit 85 skips index 0 and offers index 1. With
            // QuietMerit 85, index 1 is skipped and 120 breaks, so no offer.
            if (s.QuietMerit is { } quiet && todayMerit <= quiet + 1e-9) continue;
            return s with { Phase = TravelPhase.Offered, OfferIndex = i };
        }
        return s;
    }

    public static TravelSnapshot SkipOffer(TravelSnapshot s, double todayMerit)
    {
        if (s.Phase != TravelPhase.Offered) return s;
        var mask = s.UsedMask;
        if (s.OfferIndex >= 0) mask |= 1 << s.OfferIndex;
        // Skipping consumes that threshold for the day and sets the merit baseline.
        return s with { Phase = TravelPhase.Idle, OfferIndex = -1, UsedMask = mask, QuietMerit = todayMerit };
    }

    /// <summary>
    /// Only an Offered state can depart. The return time is stored as a round-trip "o" string,
    /// which Tick parses.
    /// </summary>
    public static TravelSnapshot Depart(TravelSnapshot s, string dest, string letter, string letterId,
        DateTime now, TimeSpan away)
    {
        if (s.Phase != TravelPhase.Offered) return s;
        var mask = s.UsedMask;
        if (s.OfferIndex >= 0) mask |= 1 << s.OfferIndex;
        return s with
        {
            Phase = TravelPhase.Away,
            Dest = dest,
            Letter = letter,
            LastId = letterId,
            ReturnAt = (now + away).ToString("o"),
            UsedMask = mask,
            OfferIndex = -1,
        };
    }

    public static TravelSnapshot DismissLetter(TravelSnapshot s, double todayMerit)
    {
        if (s.Phase != TravelPhase.Letter) return s;
        // Clears the trip and sets the baseline, so the next offer needs merit to rise.
        return s with { Phase = TravelPhase.Idle, Letter = "", Dest = "", ReturnAt = null, QuietMerit = todayMerit };
    }

    /// <summary>
    /// rng.Next(0, 271) yields 0 to 270, giving 30 to 300 seconds away.
    /// </summary>
    public static TimeSpan RandomAway(Random rng) => TimeSpan.FromSeconds(30 + rng.Next(0, 271));

    public static string ToJson(TravelSnapshot s) => System.Text.Json.JsonSerializer.Serialize(s);

    public static TravelSnapshot FromJson(string? json, string today)
    {
        // Blank JSON, null results and malformed JSON all yield an empty state for today.
        if (string.IsNullOrWhiteSpace(json)) return Empty(today);
        try { return System.Text.Json.JsonSerializer.Deserialize<TravelSnapshot>(json) ?? Empty(today); }
        catch { return Empty(today); }
    }
}
