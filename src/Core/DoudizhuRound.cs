/*
 * Runs one three-seat round as a state machine that moves from Calling through Playing to
 * Finished. Deal or DealFixed splits a 54-card order into three sorted 17-card hands and a 3-card
 * bottom. CallLandlord, Play and Pass each check phase and turn first and return an error code
 * with nothing changed when they reject a move; otherwise they append a public event and move the
 * turn on. Play and Pass share the current combo and a pass counter, which together decide whether
 * the next seat must beat a combo or may lead freely.
 */
namespace ObviZo.Core;

/// <summary>
/// 斗地主牌局状态机。
///
/// 三家手牌与底牌是私有牌，只通过 HandOf(seat) / RemainingOf(seat) 读取；
/// PublicEvents 只记录公开信息。
///
/// seat 0 = player（玩家）。三家都不叫时本局作废（CallingCollapsed），不重发。
/// </summary>
public sealed class DoudizhuRound
{
    public DoudizhuPhase Phase { get; private set; } = DoudizhuPhase.Calling;
    public int CurrentSeat { get; private set; }
    /// <summary>
    /// Stays -1 until someone calls; RevealedBottomCards and RoleOf read it.
    /// </summary>
    public int LandlordSeat { get; private set; } = -1;
    /// <summary>
    /// Stays -1 after a collapsed calling phase, so IsWinner is then false for every seat.
    /// </summary>
    public int WinnerSeat { get; private set; } = -1;
    /// <summary>
    /// Set by each Play and not cleared when two passes reset the trick.
    /// </summary>
    public int LastPlaySeat { get; private set; } = -1;
    public bool CallingCollapsed { get; private set; }

    /// <summary>当前要压的组合；无效组合 = 自由出牌（首引或一轮两 pass 后）。</summary>
    public DoudizhuCombo LastCombo => _lastCombo;
    public bool FreeLead => !_lastCombo.IsValid;

    /// <summary>公共部分带完整历史：叫地主、翻底牌、出牌、过牌、胜利。</summary>
    public IReadOnlyList<DoudizhuEvent> PublicEvents => _events;

    public const int PlayerSeat = 0;

    public const int FoxSeat = 1;

    public const int PuppetSeat = 2;

    /// <summary>
    /// Indexed by seat 0..2; each list stays sorted by CompareCards and shrinks as cards are
    /// played.
    /// </summary>
    private readonly List<DoudizhuCard>[] _hands;
    private readonly List<DoudizhuEvent> _events = [];
    private readonly DoudizhuCard[] _bottom;
    private DoudizhuCombo _lastCombo = DoudizhuCombo.InvalidCombo;
    /// <summary>
    /// Consecutive passes since the last Play; Play resets it, and it also resets when it reaches
    /// two.
    /// </summary>
    private int _passCount;

    private DoudizhuRound(List<DoudizhuCard> dealt, int firstCaller)
    {
        // Seats take consecutive 17-card slices of the order: cards 0..16, 17..33 and 34..50.
        _hands =
        [
            Sorted(dealt.GetRange(0, DoudizhuDeck.HandSize)),
            Sorted(dealt.GetRange(DoudizhuDeck.HandSize, DoudizhuDeck.HandSize)),
            Sorted(dealt.GetRange(DoudizhuDeck.HandSize * 2, DoudizhuDeck.HandSize)),
        ];
        // The last three cards of the order form the bottom, kept unsorted in dealt order.
        _bottom = dealt.GetRange(DoudizhuDeck.HandSize * 3, DoudizhuDeck.BottomSize).ToArray();
        CurrentSeat = firstCaller;
    }

    /// <summary>按种子发牌，并随机决定首叫者。</summary>
    public static DoudizhuRound Deal(int seed)
    {
        // One Random feeds both the shuffle and the first-caller draw, so a seed fixes the whole
        // deal; reordering these calls changes the deal for every seed.
        var rng = new Random(seed);
        var deck = DoudizhuDeck.Shuffled(rng);
        var firstCaller = rng.Next(3);
        return new DoudizhuRound(deck, firstCaller);
    }

    /// <summary>发牌已固定的变体。</summary>
    public static DoudizhuRound DealFixed(IReadOnlyList<DoudizhuCard> deckOrder, int firstCaller)
    {
        if (deckOrder.Count != DoudizhuDeck.CardCount)
        {
            throw new ArgumentException($"deck must have exactly {DoudizhuDeck.CardCount} cards", nameof(deckOrder));
        }
        // Uniqueness is checked by Id only.
        if (deckOrder.Select(c => c.Id).Distinct().Count() != DoudizhuDeck.CardCount)
        {
            throw new ArgumentException("deck must contain each physical card exactly once", nameof(deckOrder));
        }
        if (firstCaller is < 0 or > 2)
        {
            throw new ArgumentOutOfRangeException(nameof(firstCaller));
        }
        return new DoudizhuRound(new List<DoudizhuCard>(deckOrder), firstCaller);
    }

    /// <summary>
    /// Returns the live list, so it reflects later calls and plays.
    /// </summary>
    public IReadOnlyList<DoudizhuCard> HandOf(int seat) => _hands[seat];

    public int RemainingOf(int seat) => _hands[seat].Count;

    /// <summary>已叫地主确认后才公开底牌。</summary>
    public IReadOnlyList<DoudizhuCard>? RevealedBottomCards => LandlordSeat >= 0 ? _bottom : null;

    public DoudizhuRole RoleOf(int seat) => seat == LandlordSeat ? DoudizhuRole.Landlord : DoudizhuRole.Farmer;

    /// <summary>
    /// Farmers share a win: with the landlord at seat 1 and seat 2 going out, seats 0 and 2 both
    /// get true.
    /// </summary>
    public bool IsWinner(int seat) => Phase == DoudizhuPhase.Finished && WinnerSeat >= 0 && RoleOf(seat) == RoleOf(WinnerSeat);

    public DoudizhuError CallLandlord(int seat, bool call)
    {
        if (Phase != DoudizhuPhase.Calling) return DoudizhuError.WrongPhase;
        if (seat != CurrentSeat) return DoudizhuError.NotCurrentSeat;

        if (call)
        {
            LandlordSeat = seat;
            // The landlord's hand grows from 17 to 20 cards and is re-sorted to keep the
            // descending order.
            _hands[seat].AddRange(_bottom);
            _hands[seat].Sort(CompareCards);
            _events.Add(new DoudizhuEvent(DoudizhuEventType.CallLandlord, seat, DoudizhuCombo.InvalidCombo, null));
            _events.Add(new DoudizhuEvent(DoudizhuEventType.RevealBottom, seat, DoudizhuCombo.InvalidCombo, _bottom));
            Phase = DoudizhuPhase.Playing;
            CurrentSeat = seat;
        }
        else
        {
            _events.Add(new DoudizhuEvent(DoudizhuEventType.DeclineLandlord, seat, DoudizhuCombo.InvalidCombo, null));
            // A call ends calling at once, so three declines in the history mean every seat
            // declined in turn; the round then ends with no landlord and no winner.
            if (_events.Count(e => e.Type == DoudizhuEventType.DeclineLandlord) >= 3)
            {
                CallingCollapsed = true;
                Phase = DoudizhuPhase.Finished;
            }
            else CurrentSeat = (seat + 1) % 3;
        }
        return DoudizhuError.None;
    }

    public DoudizhuError Play(int seat, IReadOnlyList<DoudizhuCard> cards)
    {
        if (Phase != DoudizhuPhase.Playing) return DoudizhuError.WrongPhase;
        if (seat != CurrentSeat) return DoudizhuError.NotCurrentSeat;
        var combo = DoudizhuRules.Parse(cards);
        if (!combo.IsValid) return DoudizhuError.InvalidCombo;
        // Parse has already rejected repeated ids, so checking each id against the hand is enough.
        if (!AllInHand(seat, cards)) return DoudizhuError.CardsNotInHand;
        // On a free lead any valid combo is accepted.
        if (_lastCombo.IsValid && !DoudizhuRules.CanBeat(combo, _lastCombo)) return DoudizhuError.DoesNotBeat;

        foreach (var card in cards)
        {
            _hands[seat].Remove(card);
        }

        // ToArray copies the played cards into a new array, so later changes to the caller's list
        // do not reach the event.
        _events.Add(new DoudizhuEvent(DoudizhuEventType.Play, seat, combo, cards.ToArray()));
        _lastCombo = combo;
        LastPlaySeat = seat;
        _passCount = 0;

        // Going out ends the round immediately, and CurrentSeat stays on the winner.
        if (_hands[seat].Count == 0)
        {
            WinnerSeat = seat;
            Phase = DoudizhuPhase.Finished;
            _events.Add(new DoudizhuEvent(DoudizhuEventType.Finish, seat, DoudizhuCombo.InvalidCombo, null));
        }
        else
        {
            CurrentSeat = (seat + 1) % 3;
        }
        return DoudizhuError.None;
    }

    public DoudizhuError Pass(int seat)
    {
        if (Phase != DoudizhuPhase.Playing) return DoudizhuError.WrongPhase;
        if (seat != CurrentSeat) return DoudizhuError.NotCurrentSeat;
        if (!_lastCombo.IsValid) return DoudizhuError.LeadCannotPass;

        _events.Add(new DoudizhuEvent(DoudizhuEventType.Pass, seat, DoudizhuCombo.InvalidCombo, null));
        _passCount++;
        CurrentSeat = (seat + 1) % 3;
        // 两人连续 pass，说明牌已经传回最后出牌者，由其自由出牌。
        if (_passCount >= 2)
        {
            // Example: seat 0 plays, seats 1 and 2 pass, CurrentSeat wraps back to 0, and the
            // cleared combo lets seat 0 lead anything.
            _passCount = 0;
            _lastCombo = DoudizhuCombo.InvalidCombo;
        }
        return DoudizhuError.None;
    }

    private bool AllInHand(int seat, IReadOnlyList<DoudizhuCard> cards)
    {
        var ids = new HashSet<int>(_hands[seat].Select(c => c.Id));
        return cards.All(c => ids.Contains(c.Id));
    }

    private static List<DoudizhuCard> Sorted(List<DoudizhuCard> cards)
    {
        cards.Sort(CompareCards);
        return cards;
    }

    private static int CompareCards(DoudizhuCard a, DoudizhuCard b)
    {
        // Equal ranks fall back to ascending Id, giving one fixed order for any set of cards.
        var rankCmp = b.Rank.CompareTo(a.Rank); // 大牌在前
        return rankCmp != 0 ? rankCmp : a.Id.CompareTo(b.Id);
    }
}
