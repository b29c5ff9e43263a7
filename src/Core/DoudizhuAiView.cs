/*
 * Holds everything one seat's single-player Doudizhu AI may see: its own hand, the revealed bottom
 * cards, the last combo, the seat counts and the public event log, along with a difficulty and a
 * random source. FromRound reads these from a live round; ToList gives the hand, bottom cards and
 * events new lists, so later changes to the round's collections do not show through this view.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObviZo.Core;

/// <summary>斗地主单机 AI 视角：只含本座可见信息（自己手牌 + 公开日志）。</summary>
public sealed class DoudizhuAiView
{
    public DoudizhuAiView(
        int seat,
        DoudizhuRole role,
        int landlordSeat,
        int currentSeat,
        IReadOnlyList<DoudizhuCard> hand,
        IReadOnlyList<DoudizhuCard> bottomCards,
        DoudizhuCombo lastCombo,
        int lastPlaySeat,
        bool freeLead,
        IReadOnlyList<int> remainingCounts,
        IReadOnlyList<DoudizhuEvent> publicEvents,
        DoudizhuDifficulty difficulty,
        Random rng)
    {
        Seat = seat;
        Role = role;
        LandlordSeat = landlordSeat;
        CurrentSeat = currentSeat;
        Hand = hand;
        BottomCards = bottomCards;
        LastCombo = lastCombo;
        LastPlaySeat = lastPlaySeat;
        FreeLead = freeLead;
        RemainingCounts = remainingCounts;
        PublicEvents = publicEvents;
        Difficulty = difficulty;
        Rng = rng;
    }

    public int Seat { get; }
    public DoudizhuRole Role { get; }
    public int LandlordSeat { get; }
    public int CurrentSeat { get; }
    public IReadOnlyList<DoudizhuCard> Hand { get; }
    public IReadOnlyList<DoudizhuCard> BottomCards { get; }
    public DoudizhuCombo LastCombo { get; }
    public int LastPlaySeat { get; }
    public bool FreeLead { get; }
    public IReadOnlyList<int> RemainingCounts { get; }
    public IReadOnlyList<DoudizhuEvent> PublicEvents { get; }
    public DoudizhuDifficulty Difficulty { get; }
    public Random Rng { get; }

    /// <summary>队友座位；地主无此概念（返回 -1）。</summary>
    public int TeammateSeat
    {
        get
        {
            // The landlord has no teammate. For a farmer, the teammate is the one seat out of 0 to
            // 2 that is neither itself nor the landlord; for example, seat 1 with the landlord at
            // seat 2 gives seat 0.
            if (Role == DoudizhuRole.Landlord) { return -1; }
            for (var s = 0; s < 3; s++)
            {
                if (s != Seat && s != LandlordSeat) { return s; }
            }

            // Reached only if Seat and LandlordSeat leave no other seat in 0 to 2.
            return -1;
        }
    }

    /// <summary>
    /// Null revealed bottom cards become an empty array, so BottomCards is never null.
    /// RemainingCounts is indexed by seat, 0 to 2.
    /// </summary>
    public static DoudizhuAiView FromRound(DoudizhuRound round, int seat, DoudizhuDifficulty difficulty, Random rng)
        => new(
            seat,
            round.RoleOf(seat),
            round.LandlordSeat,
            round.CurrentSeat,
            round.HandOf(seat).ToList(),
            (IReadOnlyList<DoudizhuCard>?)round.RevealedBottomCards?.ToList() ?? Array.Empty<DoudizhuCard>(),
            round.LastCombo,
            round.LastPlaySeat,
            round.FreeLead,
            new[] { round.RemainingOf(0), round.RemainingOf(1), round.RemainingOf(2) },
            round.PublicEvents.ToList(),
            difficulty,
            rng);
}
