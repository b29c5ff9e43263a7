/*
 * Classifies a set of cards into a combo described by type, main rank, chain length and card
 * count, compares two combos, and lists the candidate plays in a hand that beat a given combo.
 * Parse tallies cards per rank and tests shapes in a fixed order where the first match wins, so
 * rockets and bombs are found before airplanes, and airplanes before four-with-two. CanBeat ranks
 * the rocket over bombs over everything else; otherwise it needs the same type, length and count
 * with a higher main rank. GenerateBeats builds shaped candidates from the hand grouped by rank,
 * then adds every usable bomb and the rocket.
 */
namespace ObviZo.Core;

/// <summary>
/// 斗地主牌型识别与比较（出牌建议用）。
/// 支持：单牌 对子 三张 三带一 三带二 顺子(5+) 连对(6+) 飞机(3+) 飞机带单 飞机带对
/// 四张二单 四张二对 炸弹 王炸。
/// </summary>
public static class DoudizhuRules
{
    public static DoudizhuCombo Parse(IReadOnlyList<DoudizhuCard> cards)
    {
        if (cards.Count == 0)
        {
            return DoudizhuCombo.InvalidCombo;
        }

        var counts = new Dictionary<DoudizhuRank, int>();
        // The same physical card listed twice makes the whole play invalid rather than being
        // counted twice.
        var seenIds = new HashSet<int>();
        foreach (var card in cards)
        {
            if (!seenIds.Add(card.Id))
            {
                return DoudizhuCombo.InvalidCombo;
            }

            counts.TryGetValue(card.Rank, out var previous);
            counts[card.Rank] = previous + 1;
        }

        var count = cards.Count;

        // Only the two jokers together form a rocket, and its main rank is fixed at RedJoker.
        if (count == 2 && counts.ContainsKey(DoudizhuRank.BlackJoker) && counts.ContainsKey(DoudizhuRank.RedJoker))
        {
            return new DoudizhuCombo(DoudizhuComboType.Rocket, DoudizhuRank.RedJoker, 0, 2);
        }

        if (count == 4 && TryRankWithCount(counts, 4, out var bombRank))
        {
            return new DoudizhuCombo(DoudizhuComboType.Bomb, bombRank, 0, 4);
        }

        // Airplanes are tried before four-with-two, so 333 444 5 6 parses as an airplane with
        // singles, main rank Four.
        var airplane = TryParseAirplane(counts, count);
        if (airplane.IsValid)
        {
            return airplane;
        }

        // Six cards holding a four of a kind become four with two singles whatever the other two
        // are, even a pair.
        if (count == 6 && TryRankWithCount(counts, 4, out var fourRank))
        {
            return new DoudizhuCombo(DoudizhuComboType.FourTwoSingles, fourRank, 0, 6);
        }

        if (count == 8 && TryRankWithCount(counts, 4, out fourRank))
        {
            var pairCount = 0;
            var allPairs = true;

            // The four's rank is skipped; every other rank must be a non-joker pair, and exactly
            // two such ranks are needed.
            foreach (var (rank, value) in counts)
            {
                if (rank == fourRank)
                {
                    continue;
                }

                if (value != 2 || rank == DoudizhuRank.BlackJoker || rank == DoudizhuRank.RedJoker)
                {
                    allPairs = false;
                    break;
                }

                pairCount++;
            }

            if (allPairs && pairCount == 2)
            {
                return new DoudizhuCombo(DoudizhuComboType.FourTwoPairs, fourRank, 0, 8);
            }

            // Eight cards with a four that are not four with two pairs stop here, so two fours
            // such as 3333 4444 end up invalid.
            return DoudizhuCombo.InvalidCombo;
        }

        // A pair straight is three or more pairs of consecutive ranks within Three..Ace; 334455
        // gives main rank Five, chain length 3 and count 6.
        if (count >= 6 && count % 2 == 0 && AllCountsEqual(counts, 2) && IsChain(counts.Keys, count / 2))
        {
            return new DoudizhuCombo(DoudizhuComboType.PairStraight, MaxRank(counts), count / 2, count);
        }

        // A straight is five or more single cards of consecutive ranks within Three..Ace; 34567
        // gives main rank Seven and chain length 5.
        if (count >= 5 && AllCountsEqual(counts, 1) && IsChain(counts.Keys, count))
        {
            return new DoudizhuCombo(DoudizhuComboType.Straight, MaxRank(counts), count, count);
        }

        // TryRankWithCount needs exactly three, and a fourth card of that rank would already have
        // made a bomb, so the kicker is some other card.
        if (count == 4 && TryRankWithCount(counts, 3, out var tripleRank))
        {
            return new DoudizhuCombo(DoudizhuComboType.TripleSingle, tripleRank, 0, 4);
        }

        if (count == 5 && TryRankWithCount(counts, 3, out tripleRank))
        {
            foreach (var (rank, value) in counts)
            {
                // The two extra cards must be a pair of one rank below the jokers; otherwise five
                // cards with a triple are invalid.
                if (rank != tripleRank && value == 2 && rank != DoudizhuRank.BlackJoker && rank != DoudizhuRank.RedJoker)
                {
                    return new DoudizhuCombo(DoudizhuComboType.TriplePair, tripleRank, 0, 5);
                }
            }

            return DoudizhuCombo.InvalidCombo;
        }

        if (count == 3 && TryRankWithCount(counts, 3, out tripleRank))
        {
            return new DoudizhuCombo(DoudizhuComboType.Triple, tripleRank, 0, 3);
        }

        // Two unequal cards that are not the rocket reach this point and are invalid.
        if (count == 2)
        {
            foreach (var (rank, value) in counts)
            {
                if (value == 2)
                {
                    return new DoudizhuCombo(DoudizhuComboType.Pair, rank, 0, 2);
                }
            }

            return DoudizhuCombo.InvalidCombo;
        }

        if (count == 1)
        {
            // A single card gives exactly one key, so the loop returns on its first pass.
            foreach (var rank in counts.Keys)
            {
                return new DoudizhuCombo(DoudizhuComboType.Single, rank, 0, 1);
            }
        }

        return DoudizhuCombo.InvalidCombo;
    }

    /// <summary>计算 <paramref name="play"/> 是否能要得起 <paramref name="target"/>。</summary>
    public static bool CanBeat(DoudizhuCombo play, DoudizhuCombo target)
    {
        if (!play.IsValid || !target.IsValid)
        {
            return false;
        }

        if (target.Type == DoudizhuComboType.Rocket)
        {
            return false;
        }

        if (play.Type == DoudizhuComboType.Rocket)
        {
            return true;
        }

        if (play.Type == DoudizhuComboType.Bomb)
        {
            // A bomb beats any combo that is neither a rocket nor a bomb, and any lower-ranked
            // bomb.
            return target.Type != DoudizhuComboType.Bomb || (byte)play.MainRank > (byte)target.MainRank;
        }

        if (target.Type == DoudizhuComboType.Bomb)
        {
            return false;
        }

        // Otherwise shapes must match exactly: 45678 beats 34567, but 456789 does not, since its
        // chain length and count are 6.
        return play.Type == target.Type
            && play.Count == target.Count
            && play.ChainLength == target.ChainLength
            && (byte)play.MainRank > (byte)target.MainRank;
    }

    /// <summary>生成手牌中所有能要得起目标牌的出牌组合（候选）。</summary>
    public static List<List<DoudizhuCard>> GenerateBeats(IReadOnlyList<DoudizhuCard> hand, DoudizhuCombo target)
    {
        var result = new List<List<DoudizhuCard>>();
        // An invalid target, such as the empty combo of a free lead, yields no candidates.
        if (!target.IsValid || target.Type == DoudizhuComboType.Rocket)
        {
            return result;
        }

        // Each rank's cards are ordered by Id, so every candidate takes the lowest-id cards of a
        // rank.
        var byRank = hand.GroupBy(c => c.Rank).ToDictionary(g => g.Key, g => g.OrderBy(c => c.Id).ToList());

        switch (target.Type)
        {
            case DoudizhuComboType.Single:
                // Each qualifying card is its own candidate, so two Kings give two single
                // candidates; OrderBy is stable, so equal ranks keep hand order.
                foreach (var card in hand.Where(c => (byte)c.Rank > (byte)target.MainRank).OrderBy(c => c.Rank))
                {
                    result.Add(new List<DoudizhuCard> { card });
                }

                break;

            case DoudizhuComboType.Pair:
                // A rank with three or four cards also yields a pair here, splitting that group.
                foreach (var rank in RanksWith(byRank, 2, target.MainRank))
                {
                    result.Add(byRank[rank].Take(2).ToList());
                }

                break;

            case DoudizhuComboType.Triple:
                foreach (var rank in RanksWith(byRank, 3, target.MainRank))
                {
                    result.Add(byRank[rank].Take(3).ToList());
                }

                break;

            case DoudizhuComboType.TripleSingle:
                foreach (var rank in RanksWith(byRank, 3, target.MainRank))
                {
                    // The kicker is the lowest card outside the triple's rank, which can be a
                    // joker when nothing lower remains.
                    var single = LowestCards(byRank, rank, 1);
                    if (single.Count == 1)
                    {
                        result.Add(byRank[rank].Take(3).Concat(single).ToList());
                    }
                }

                break;

            case DoudizhuComboType.TriplePair:
                foreach (var rank in RanksWith(byRank, 3, target.MainRank))
                {
                    // Only the lowest non-joker pair from another rank is offered; a triple with
                    // no such pair gives no candidate.
                    var pair = LowestPair(byRank, rank);
                    if (pair.Count == 2)
                    {
                        result.Add(byRank[rank].Take(3).Concat(pair).ToList());
                    }
                }

                break;

            case DoudizhuComboType.Straight:
            case DoudizhuComboType.PairStraight:
            case DoudizhuComboType.Airplane:
            case DoudizhuComboType.AirplaneSingles:
            case DoudizhuComboType.AirplanePairs:
                AddChainBeats(byRank, target, result);
                break;

            case DoudizhuComboType.FourTwoSingles:
                foreach (var rank in RanksWith(byRank, 4, target.MainRank))
                {
                    // The two lowest cards outside the four's rank may share a rank.
                    var kickers = LowestCards(byRank, rank, 2);
                    if (kickers.Count == 2)
                    {
                        result.Add(byRank[rank].Take(4).Concat(kickers).ToList());
                    }
                }

                break;

            case DoudizhuComboType.FourTwoPairs:
                foreach (var rank in RanksWith(byRank, 4, target.MainRank))
                {
                    var kickers = LowestTwoPairs(byRank, rank);
                    if (kickers.Count == 4)
                    {
                        result.Add(byRank[rank].Take(4).Concat(kickers).ToList());
                    }
                }

                break;
        }

        // After the shaped candidates come all four-of-a-kind groups in ascending rank; against a
        // bomb target only higher ranks are kept, and the switch adds nothing else for a Bomb
        // target.
        foreach (var (rank, cards) in byRank.OrderBy(kv => kv.Key))
        {
            if (cards.Count != 4)
            {
                continue;
            }

            if (target.Type == DoudizhuComboType.Bomb && (byte)rank <= (byte)target.MainRank)
            {
                continue;
            }

            result.Add(cards.Take(4).ToList());
        }

        // The rocket is added last whenever both jokers are in hand.
        if (byRank.ContainsKey(DoudizhuRank.BlackJoker) && byRank.ContainsKey(DoudizhuRank.RedJoker))
        {
            result.Add(new List<DoudizhuCard> { byRank[DoudizhuRank.BlackJoker][0], byRank[DoudizhuRank.RedJoker][0] });
        }

        return result;
    }

    private static void AddChainBeats(
        Dictionary<DoudizhuRank, List<DoudizhuCard>> byRank,
        DoudizhuCombo target,
        List<List<DoudizhuCard>> result)
    {
        // Cards needed per rank in the run: 1 for straights, 2 for pair straights, 3 for every
        // airplane type.
        var perGroup = target.Type switch
        {
            DoudizhuComboType.Straight => 1,
            DoudizhuComboType.PairStraight => 2,
            _ => 3,
        };

        var length = target.ChainLength;
        // The window slides up from Three so that its last rank can reach Ace, treating ranks as
        // consecutive byte values; a window of length 5 therefore starts no higher than Ten.
        for (var start = (byte)DoudizhuRank.Three; start <= (byte)DoudizhuRank.Ace - length + 1; start++)
        {
            var ranks = Enumerable.Range(start, length).Select(r => (DoudizhuRank)(byte)r).ToList();
            // A chain's main rank is its top rank, so windows that do not end above the target's
            // top cannot beat it; for a 334455 target the first usable window is Four..Six.
            if ((byte)ranks[^1] <= (byte)target.MainRank)
            {
                continue;
            }

            if (ranks.Any(r => !byRank.TryGetValue(r, out var list) || list.Count < perGroup))
            {
                continue;
            }

            var chain = ranks.SelectMany(r => byRank[r].Take(perGroup)).ToList();

            switch (target.Type)
            {
                case DoudizhuComboType.Straight:
                case DoudizhuComboType.PairStraight:
                case DoudizhuComboType.Airplane:
                    result.Add(chain);
                    break;

                case DoudizhuComboType.AirplaneSingles:
                {
                    // Kickers are the lowest cards outside the window, one per triple, and they
                    // may share a rank.
                    var kickers = LowestCardsExcept(byRank, ranks, length);
                    if (kickers.Count == length)
                    {
                        result.Add(chain.Concat(kickers).ToList());
                    }

                    break;
                }

                case DoudizhuComboType.AirplanePairs:
                {
                    // Pair kickers are the lowest non-joker pairs outside the window, one per
                    // triple; too few pairs drops the window.
                    var kickers = LowestPairsExcept(byRank, ranks, length);
                    if (kickers.Count == 2 * length)
                    {
                        result.Add(chain.Concat(kickers).ToList());
                    }

                    break;
                }
            }
        }
    }

    private static DoudizhuCombo TryParseAirplane(Dictionary<DoudizhuRank, int> counts, int n)
    {
        // Longer runs are tried first, so 333 444 555 666 parses as a four-triple airplane rather
        // than three triples with singles.
        for (var tripleCount = n / 3; tripleCount >= 2; tripleCount--)
        {
            var remaining = n - 3 * tripleCount;
            // The leftover must be empty, one card per triple or two cards per triple; for 8 cards
            // only two triples with two leftover cards fit.
            if (remaining != 0 && remaining != tripleCount && remaining != 2 * tripleCount)
            {
                continue;
            }

            // Runs go from Three to Ace, which keeps Two and jokers out of the run.
            for (var start = (byte)DoudizhuRank.Three; start <= (byte)DoudizhuRank.Ace - tripleCount + 1; start++)
            {
                var ranks = Enumerable.Range(start, tripleCount).Select(r => (DoudizhuRank)(byte)r).ToList();
                if (ranks.Any(r => !counts.TryGetValue(r, out var value) || value < 3))
                {
                    continue;
                }

                var kickers = new Dictionary<DoudizhuRank, int>();
                foreach (var (rank, value) in counts)
                {
                    // Run ranks give up exactly three cards each; a fourth card of a run rank
                    // stays behind as a leftover.
                    var used = ranks.Contains(rank) ? 3 : 0;
                    var left = value - used;
                    if (left > 0)
                    {
                        kickers[rank] = left;
                    }
                }

                if (remaining == 0)
                {
                    if (kickers.Count == 0)
                    {
                        return new DoudizhuCombo(DoudizhuComboType.Airplane, ranks[^1], tripleCount, n);
                    }

                    continue;
                }

                // A leftover that shares a rank with the run is rejected, so 3333 444 5 is not an
                // airplane with singles.
                if (kickers.Keys.Any(ranks.Contains))
                {
                    continue;
                }

                if (remaining == tripleCount)
                {
                    // The card count already matches, so any leftovers outside the run qualify,
                    // including jokers or two cards of one rank.
                    return new DoudizhuCombo(DoudizhuComboType.AirplaneSingles, ranks[^1], tripleCount, n);
                }

                // Pairs need every leftover rank to hold exactly two cards below the jokers;
                // otherwise the next window is tried.
                if (kickers.Values.All(v => v == 2))
                {
                    if (kickers.Keys.All(r => (byte)r < (byte)DoudizhuRank.BlackJoker))
                    {
                        return new DoudizhuCombo(DoudizhuComboType.AirplanePairs, ranks[^1], tripleCount, n);
                    }
                }
            }
        }

        return DoudizhuCombo.InvalidCombo;
    }

    private static bool IsChain(IEnumerable<DoudizhuRank> ranks, int expectedLength)
    {
        // Ranks are sorted; the count check requires exactly expectedLength distinct ranks, and
        // the loop requires each step to be +1.
        var list = ranks.OrderBy(r => r).ToList();
        if (list.Count != expectedLength)
        {
            return false;
        }

        if ((byte)list[0] < (byte)DoudizhuRank.Three || (byte)list[^1] > (byte)DoudizhuRank.Ace)
        {
            return false;
        }

        for (var i = 1; i < list.Count; i++)
        {
            if ((byte)list[i] != (byte)list[i - 1] + 1)
            {
                return false;
            }
        }

        return true;
    }

    private static bool AllCountsEqual(Dictionary<DoudizhuRank, int> counts, int expected) => counts.Values.All(v => v == expected);

    /// <summary>
    /// The highest rank present, used as the top of a chain.
    /// </summary>
    private static DoudizhuRank MaxRank(Dictionary<DoudizhuRank, int> counts) => counts.Keys.Max();

    /// <summary>
    /// Returns the first rank found with exactly wanted cards, in dictionary enumeration order;
    /// because the match must be exact, 3333 4 has no triple and parses invalid.
    /// </summary>
    private static bool TryRankWithCount(Dictionary<DoudizhuRank, int> counts, int wanted, out DoudizhuRank rank)
    {
        foreach (var (r, c) in counts)
        {
            if (c == wanted)
            {
                rank = r;
                return true;
            }
        }

        rank = default;
        return false;
    }

    /// <summary>
    /// Ranks strictly above the given one that hold at least minCount cards, in ascending order.
    /// </summary>
    private static IEnumerable<DoudizhuRank> RanksWith(
        Dictionary<DoudizhuRank, List<DoudizhuCard>> byRank,
        int minCount,
        DoudizhuRank above) =>
        byRank.Where(kv => kv.Value.Count >= minCount && (byte)kv.Key > (byte)above)
            .OrderBy(kv => kv.Key)
            .Select(kv => kv.Key);

    private static List<DoudizhuCard> LowestCards(Dictionary<DoudizhuRank, List<DoudizhuCard>> byRank, DoudizhuRank exclude, int count) =>
        LowestCardsExcept(byRank, new[] { exclude }, count);

    /// <summary>
    /// Walks ranks upward outside the excluded set and takes the first count cards, so kickers can
    /// come from one rank; fewer are returned when the hand runs short.
    /// </summary>
    private static List<DoudizhuCard> LowestCardsExcept(
        Dictionary<DoudizhuRank, List<DoudizhuCard>> byRank,
        IReadOnlyCollection<DoudizhuRank> exclude,
        int count) =>
        byRank.Where(kv => !exclude.Contains(kv.Key))
            .OrderBy(kv => kv.Key)
            .SelectMany(kv => kv.Value)
            .Take(count)
            .ToList();

    private static List<DoudizhuCard> LowestPair(Dictionary<DoudizhuRank, List<DoudizhuCard>> byRank, DoudizhuRank exclude)
    {
        // Returns an empty list when no other non-joker rank holds two cards.
        return byRank.Where(kv => kv.Key != exclude && kv.Value.Count >= 2 && (byte)kv.Key < (byte)DoudizhuRank.BlackJoker)
            .OrderBy(kv => kv.Key)
            .Select(kv => kv.Value.Take(2).ToList())
            .FirstOrDefault()
            ?? new List<DoudizhuCard>();
    }

    private static List<DoudizhuCard> LowestTwoPairs(Dictionary<DoudizhuRank, List<DoudizhuCard>> byRank, DoudizhuRank exclude) =>
        LowestPairsExcept(byRank, new[] { exclude }, 2);

    /// <summary>
    /// Takes the lowest qualifying ranks, two cards each, up to the requested number of pairs;
    /// callers check the length to see whether enough were found.
    /// </summary>
    private static List<DoudizhuCard> LowestPairsExcept(
        Dictionary<DoudizhuRank, List<DoudizhuCard>> byRank,
        IReadOnlyCollection<DoudizhuRank> exclude,
        int pairs) =>
        byRank.Where(kv => !exclude.Contains(kv.Key) && kv.Value.Count >= 2 && (byte)kv.Key < (byte)DoudizhuRank.BlackJoker)
            .OrderBy(kv => kv.Key)
            .Take(pairs)
            .SelectMany(kv => kv.Value.Take(2))
            .ToList();
}
