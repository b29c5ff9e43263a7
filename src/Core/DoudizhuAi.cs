/*
 * Decides for a computer player whether to call the Landlord and which cards to play, at Easy or
 * Hard difficulty, working only from the DoudizhuAiView it is given. DecidePlay first tries the
 * whole hand as one combo. Otherwise it goes to Lead on a free lead, or to Follow when the last
 * combo must be beaten. The Hard paths rely on PlanHand, which greedily splits a hand into groups.
 * The number of groups serves as EstimateTurns, which both scores a call and ranks candidate beats
 * by what they leave behind. DoudizhuRules supplies Parse, CanBeat and GenerateBeats.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace ObviZo.Core
{
    /// <summary>
    /// AI decides the call and the play.
    /// </summary>
    public static class DoudizhuAi
    {
        /// <summary>Decide whether to call the Landlord.</summary>
        public static bool DecideCall(DoudizhuAiView view)
        {
            // Ranks not in the hand read as 0 through GetValueOrDefault, so a hand without jokers
            // gives jokers = 0.
            IReadOnlyDictionary<DoudizhuRank, int> counts = RankCounts(view.Hand);
            int jokers = counts.GetValueOrDefault(DoudizhuRank.BlackJoker)
                       + counts.GetValueOrDefault(DoudizhuRank.RedJoker);
            int twos    = counts.GetValueOrDefault(DoudizhuRank.Two);
            // Any rank held four times counts as a bomb, so two four-of-a-kinds give bombs = 2.
            int bombs   = counts.Values.Count(v => v == 4);
            bool hasRocket = jokers == 2;
            if (view.Difficulty == DoudizhuDifficulty.Easy)
            {
                // Example: one joker and one Two give 2 + 1 = 3, which is enough to call; a lone
                // bomb also scores 3.
                int easyScore = jokers * 2 + twos + bombs * 3;
                return easyScore >= 3;
            }
            // Hard: weighted score plus a bonus for having the Rocket.
            int hardScore = jokers * 2 + twos + bombs * 3 + (hasRocket ? 4 : 0);
            int estimate = EstimateTurns(view.Hand);
            // Fewer planned turns raise the score, and plans of 12 or more groups add nothing.
            // Example: two Twos and one bomb score 5, a 9-group plan adds 3, and 8 >= 6 calls.
            return hardScore + Math.Max(0, 12 - estimate) >= 6;
        }

        /// <summary>Choose cards to play.</summary>
        public static IReadOnlyList<DoudizhuCard> DecidePlay(DoudizhuAiView view)
        {
            IReadOnlyList<DoudizhuCard> hand = view.Hand;
            DoudizhuCombo wholeHand = DoudizhuRules.Parse(hand);
            // A hand that parses as one valid combo is played whole: always on a free lead,
            // otherwise only when it beats the last combo.
            if (wholeHand.IsValid && (view.FreeLead || DoudizhuRules.CanBeat(wholeHand, view.LastCombo)))
            {
                return hand.ToList();
            }
            return view.FreeLead ? Lead(view, hand) : Follow(view, hand);
        }

        /// <summary>Free lead.</summary>
        static IReadOnlyList<DoudizhuCard> Lead(DoudizhuAiView view, IReadOnlyList<DoudizhuCard> hand)
        {
            Dictionary<DoudizhuRank, int> counts = RankCounts(hand);
            if (view.Difficulty == DoudizhuDifficulty.Easy)
            {
                // Simple AI: the lowest single, then the first pair, triple, bomb,
                // otherwise the lowest card.
                foreach (DoudizhuRank rank in counts.Keys.OrderBy(r => r))
                {
                    // Ranks are visited in ascending enum order, so the first rank held once is
                    // the lowest single; ranks held twice wait for the pair pass below.
                    if (counts[rank] == 1) return Take(hand, rank, 1);
                }
                foreach (DoudizhuRank rank in counts.Keys.OrderBy(r => r))
                {
                    if (counts[rank] == 2) return Take(hand, rank, 2);
                }
                foreach (DoudizhuRank rank in counts.Keys.OrderBy(r => r))
                {
                    if (counts[rank] == 3) return Take(hand, rank, 3);
                }
                foreach (DoudizhuRank rank in counts.Keys.OrderBy(r => r))
                {
                    if (counts[rank] == 4) return Take(hand, rank, 4);
                }
                // Fallback to the lowest card by rank; First throws if the hand is empty.
                return new List<DoudizhuCard> { hand.OrderBy(c => c.Rank).First() };
            }

            // Hard AI: try to help the teammate when the teammate is about to go out.
            int teammateSeat = view.TeammateSeat;
            // A negative TeammateSeat means the player has no teammate, and the helping step is
            // skipped.
            if (teammateSeat >= 0)
            {
                // RemainingCounts is indexed by seat number.
                int teammateCards = view.RemainingCounts[teammateSeat];
                if (teammateCards == 1)
                {
                    List<DoudizhuCard> single = LowestSingle(hand);
                    // LowestSingle gives an empty list when no rank is held exactly once, and play
                    // then falls through to the plan below.
                    if (single.Count == 1) return single;   // hand over to the teammate
                }
                else if (teammateCards == 2)
                {
                    // play the lowest pair below the jokers
                    DoudizhuRank pairRank = counts.Keys
                        .Where(r => counts[r] == 2 && r < DoudizhuRank.BlackJoker)
                        .OrderBy(r => r)
                        .FirstOrDefault();
                    // When no pair qualifies, FirstOrDefault yields the default rank and a single
                    // is tried instead.
                    if (pairRank != default) return Take(hand, pairRank, 2);
                    List<DoudizhuCard> single = LowestSingle(hand);
                    if (single.Count == 1) return single;
                }
            }

            // Plan the hand and lead the group with the most cards, breaking ties
            // by the smallest main rank.
            var plans = PlanHand(hand);
            // Bombs and the Rocket are held back from leading; they are led only when every
            // planned group is one of them.
            var effective = plans.Where(c => { var t = DoudizhuRules.Parse(c).Type; return t != DoudizhuComboType.Bomb && t != DoudizhuComboType.Rocket; }).ToList();
            // Example: if the plan holds a five-card straight and a pair, the straight is led;
            // between two pairs, the lower rank goes first.
            return (effective.Count > 0 ? effective : plans).OrderByDescending(c => c.Count).ThenBy(c => DoudizhuRules.Parse(c).MainRank).First();
        }

        /// <summary>Beat the last play.</summary>
        static IReadOnlyList<DoudizhuCard> Follow(DoudizhuAiView view, IReadOnlyList<DoudizhuCard> hand)
        {
            DoudizhuCombo last = view.LastCombo;
            // Each candidate is a card list that beats the last combo; an empty list leaves
            // nothing to play.
            List<List<DoudizhuCard>> beats = DoudizhuRules.GenerateBeats(hand, last);
            if (beats.Count == 0) return Array.Empty<DoudizhuCard>();   // pass

            // Go out with the whole hand when it beats the last play.
            foreach (List<DoudizhuCard> beat in beats)
            {
                // A beat using as many cards as the hand holds empties it, so it is played before
                // the teammate check below can pass.
                if (beat.Count == hand.Count) return beat;
            }

            // The partner is leading — pass and let them run.
            if (view.TeammateSeat >= 0 && view.LastPlaySeat == view.TeammateSeat)
            {
                return Array.Empty<DoudizhuCard>();
            }

            // keep holds the beats that are neither a bomb nor the Rocket.
            List<List<DoudizhuCard>> keep = beats.Where(c => !IsBomb(c)).ToList();
            if (view.Difficulty == DoudizhuDifficulty.Easy)
            {
                // Easy never bombs: it plays the non-bomb beat with the lowest main rank, or
                // passes.
                return keep.Count > 0 ? keep.OrderBy(c => DoudizhuRules.Parse(c).MainRank).First() : Array.Empty<DoudizhuCard>();
            }

            // Hard AI: bombs are used only when no other beat exists and an
            // opponent is close to going out; candidates are scored by the turns
            // the remaining hand needs, and ties are broken at random.
            bool forced = (view.Role == DoudizhuRole.Landlord
                ? Enumerable.Range(0, 3).Where(s => s != view.Seat).Any(s => view.RemainingCounts[s] <= 2)
                : view.RemainingCounts[view.LandlordSeat] <= 2);

            // Bombs join the pool only when no non-bomb beat exists and an opponent holds 2 or
            // fewer cards. A Landlord checks both farmers; a farmer checks only the Landlord.
            List<List<DoudizhuCard>> pool = keep.Count > 0 ? keep : (forced ? beats : keep);
            // An empty pool means no non-bomb beat exists and no opponent is close enough to force
            // a bomb.
            if (pool.Count == 0) return Array.Empty<DoudizhuCard>();
            // Turns left dominate the cost; then a lower main rank and more cards win. Example: a
            // pair with main rank value 5 leaving 3 turns costs 300 + 5 - 2 = 303, as does a
            // single with rank value 4 leaving 3 turns (300 + 4 - 1), so both stay tied.
            var scored = pool.Select(c => new { Cards = c, Cost = EstimateTurns(Remainder(hand, c)) * 100 + (int)DoudizhuRules.Parse(c).MainRank - c.Count }).GroupBy(x => x.Cost).OrderBy(g => g.Key).First().ToList();
            // Rng picks uniformly among the equally cheapest candidates.
            return scored[view.Rng.Next(scored.Count)].Cards;
        }

        // -----------------------------------------------------------------
        //  Hand planning
        // -----------------------------------------------------------------

        internal static Dictionary<DoudizhuRank, int> RankCounts(IReadOnlyList<DoudizhuCard> hand)
        {
            var counts = new Dictionary<DoudizhuRank, int>();
            foreach (DoudizhuCard card in hand)
            {
                // TryGetValue leaves n at 0 for an unseen rank, so the first card of a rank stores
                // 1.
                counts.TryGetValue(card.Rank, out int n);
                counts[card.Rank] = n + 1;
            }
            return counts;
        }

        /// <summary>
        /// Takes the first cards of that rank in hand order, and fewer than count if the hand holds
        /// fewer.
        /// </summary>
        static List<DoudizhuCard> Take(IReadOnlyList<DoudizhuCard> hand, DoudizhuRank rank, int count) =>
            hand.Where(c => c.Rank == rank).Take(count).ToList();

        static List<DoudizhuCard> LowestSingle(IReadOnlyList<DoudizhuCard> hand)
        {
            Dictionary<DoudizhuRank, int> counts = RankCounts(hand);
            // Only ranks held exactly once qualify, so a card from a pair or triple is never
            // offered as a single.
            DoudizhuRank rank = counts.Keys.Where(r => counts[r] == 1).OrderBy(r => r).FirstOrDefault();
            return rank == default ? new List<DoudizhuCard>() : Take(hand, rank, 1);
        }

        static List<DoudizhuCard> Remainder(IReadOnlyList<DoudizhuCard> hand, List<DoudizhuCard> played)
        {
            // Matching by Id removes exactly the played cards, even when other cards share their
            // rank.
            HashSet<int> ids = played.Select(c => c.Id).ToHashSet();
            return hand.Where(c => !ids.Contains(c.Id)).ToList();
        }

        /// <summary>Estimated turns to empty the hand: the number of groups in its plan.</summary>
        internal static int EstimateTurns(IReadOnlyList<DoudizhuCard> hand)
        {
            // An empty hand needs 0 turns and is not planned.
            return hand.Count == 0 ? 0 : PlanHand(hand).Count;
        }

        internal static List<List<DoudizhuCard>> PlanHand(IReadOnlyList<DoudizhuCard> hand)
        {
            // Plan with straights before pair chains, then the other way round;
            // keep the shorter plan.
            List<List<DoudizhuCard>> straightsFirstPlan = Plan(hand, straightsFirst: true);
            List<List<DoudizhuCard>> pairChainsFirstPlan = Plan(hand, straightsFirst: false);
            // Ties keep the straights-first plan. Example: 33 44 55 6 7 straights-first gives
            // straight 3–7 plus singles 3, 4, 5 (4 groups); pair-chains-first gives chain 33 44 55
            // plus singles 6, 7 (3 groups), so the pair-chain plan wins.
            return straightsFirstPlan.Count <= pairChainsFirstPlan.Count ? straightsFirstPlan : pairChainsFirstPlan;
        }

        static List<List<DoudizhuCard>> Plan(IReadOnlyList<DoudizhuCard> hand, bool straightsFirst)
        {
            // Each rank's cards queue in Id order, so dequeuing is deterministic and no card can
            // land in two groups.
            Dictionary<DoudizhuRank, Queue<DoudizhuCard>> byRank = hand
                .GroupBy(c => c.Rank)
                .ToDictionary(g => g.Key, g => new Queue<DoudizhuCard>(g.OrderBy(c => c.Id)));
            var plan = new List<List<DoudizhuCard>>();

            // This local Take dequeues, unlike the class-level Take, so every card it returns is
            // gone from later steps.
            List<DoudizhuCard> Take(DoudizhuRank rank, int count)
            {
                var list = new List<DoudizhuCard>();
                while (list.Count < count && byRank[rank].Count > 0)
                    list.Add(byRank[rank].Dequeue());
                return list;
            }
            // A rank missing from the hand counts as 0.
            int Count(DoudizhuRank rank) =>
                byRank.TryGetValue(rank, out Queue<DoudizhuCard> q) ? q.Count : 0;

            // Rocket and bombs.
            if (Count(DoudizhuRank.BlackJoker) > 0 && Count(DoudizhuRank.RedJoker) > 0)
                plan.Add(Take(DoudizhuRank.BlackJoker, 1).Concat(Take(DoudizhuRank.RedJoker, 1)).ToList());
            // Four-of-a-kinds of Three through Ace and Two are removed before any chain, so a bomb
            // is never broken into a straight.
            foreach (DoudizhuRank rank in ChainRanks().Append(DoudizhuRank.Two).ToList())
            {
                if (Count(rank) == 4) plan.Add(Take(rank, 4));
            }
            // Airplanes: runs of at least two triples.
            foreach (List<DoudizhuRank> run in Runs(r => Count(r) >= 3, 2))
                plan.Add(run.SelectMany(r => Take(r, 3)).ToList());
            // Straights and pair chains — order depends on straightsFirst.
            void Straights()
            {
                // Runs builds its full list before any card is taken, so each maximal run is taken
                // whole; eight consecutive ranks give one eight-card straight.
                foreach (List<DoudizhuRank> run in Runs(r => Count(r) >= 1 && r <= DoudizhuRank.Ace, 5))
                    plan.Add(run.SelectMany(r => Take(r, 1)).ToList());
            }
            void PairChains()
            {
                // Pair chains need at least three consecutive ranks from Three to Ace with two or
                // more cards each.
                foreach (List<DoudizhuRank> run in Runs(r => Count(r) >= 2 && r <= DoudizhuRank.Ace, 3))
                    plan.Add(run.SelectMany(r => Take(r, 2)).ToList());
            }
            // Whichever kind goes first uses up cards the other kind might need; PlanHand compares
            // both orders.
            if (straightsFirst) { Straights(); PairChains(); } else { PairChains(); Straights(); }
            // Only ranks left with exactly three cards become triples here.
            foreach (DoudizhuRank rank in ChainRanks().Append(DoudizhuRank.Two).ToList())
            {
                if (Count(rank) == 3) plan.Add(Take(rank, 3));
            }
            foreach (DoudizhuRank rank in ChainRanks().Append(DoudizhuRank.Two).ToList())
            {
                // Ranks left with exactly two cards become pairs.
                if (Count(rank) == 2) plan.Add(Take(rank, 2));
            }
            // Every remaining card, jokers included, becomes its own single, so the plan covers
            // the whole hand.
            foreach (DoudizhuRank rank in byRank.Keys.OrderBy(r => r))
            {
                while (Count(rank) > 0) plan.Add(Take(rank, 1));
            }

            // Wings are attached last, once the leftover singles are known.
            AttachWings(plan);
            return plan;
        }

        /// <summary>Attach single wings to triples / airplane chains.</summary>
        static void AttachWings(List<List<DoudizhuCard>> plan)
        {
            // Sorted ascending so the lowest singles are used as wings first.
            List<List<DoudizhuCard>> singles = plan.Where(c => c.Count == 1).OrderBy(c => c[0].Rank).ToList();
            // Iterates over a copy because plan is modified inside the loop.
            foreach (List<DoudizhuCard> unit in plan.ToList())
            {
                DoudizhuCombo combo = DoudizhuRules.Parse(unit);
                if (combo.Type != DoudizhuComboType.Triple && combo.Type != DoudizhuComboType.Airplane) continue;

                // A triple takes one wing; an airplane takes as many as its ChainLength.
                int needed = combo.Type == DoudizhuComboType.Triple ? 1 : combo.ChainLength;
                var used = new List<List<DoudizhuCard>>();
                foreach (List<DoudizhuCard> single in singles.ToList())
                {
                    if (used.Count == needed) break;
                    // A single whose rank already appears in the unit is skipped.
                    if (unit.Any(c => c.Rank == single[0].Rank)) continue;
                    used.Add(single);
                    singles.Remove(single);
                }
                // Without enough wings the unit stays unchanged.
                if (used.Count != needed) continue;

                List<DoudizhuCard> merged = unit.Concat(used.SelectMany(c => c)).ToList();
                // The merge is kept only if Parse reads it as a triple with a single or an
                // airplane with singles.
                DoudizhuCombo mergedCombo = DoudizhuRules.Parse(merged);
                if (mergedCombo.Type != DoudizhuComboType.TripleSingle
                    && mergedCombo.Type != DoudizhuComboType.AirplaneSingles) continue;

                plan.Remove(unit);
                // Each used single's own group is removed by card Id before the merged group is
                // appended; for example, triple 999 and single 4 become one four-card group.
                foreach (List<DoudizhuCard> single in used) plan.Remove(plan.First(c => c.Count == 1 && c[0].Id == single[0].Id));
                plan.Add(merged);
            }
        }

        static IEnumerable<DoudizhuRank> ChainRanks()
        {
            // Stepping the enum assumes Three through Ace are consecutive values.
            for (DoudizhuRank r = DoudizhuRank.Three; r <= DoudizhuRank.Ace; r++)
                yield return r;
        }

        /// <summary>Maximal runs of consecutive chain ranks satisfying <paramref name="ok"/>.</summary>
        static List<List<DoudizhuRank>> Runs(Func<DoudizhuRank, bool> ok, int minLength)
        {
            var result = new List<List<DoudizhuRank>>();
            var current = new List<DoudizhuRank>();
            // Example with minLength 5: if 3–7 pass and 8 fails, [3..7] is recorded; if 9–J then
            // pass and Q fails, that run is too short and is dropped.
            for (DoudizhuRank rank = DoudizhuRank.Three; rank <= DoudizhuRank.Ace; rank++)
            {
                if (ok(rank))
                {
                    current.Add(rank);
                }
                else
                {
                    // A failing rank closes the current run, which is kept only if it is long
                    // enough.
                    if (current.Count >= minLength) result.Add(current);
                    current = new List<DoudizhuRank>();
                }
            }
            // Closes a run that reaches Ace, since no failing rank follows it.
            if (current.Count >= minLength) result.Add(current);
            return result;
        }

        internal static bool IsBomb(List<DoudizhuCard> c)
        {
            var t = DoudizhuRules.Parse(c).Type;
            // The Rocket counts as a bomb too, so both are kept out of keep in Follow.
            return t == DoudizhuComboType.Bomb || t == DoudizhuComboType.Rocket;
        }
    }
}
