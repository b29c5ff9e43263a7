/*
 * Builds the full 54-card deck in a fixed rank-then-suit order and shuffles it with a
 * caller-supplied Random, so the same Random state always yields the same card order.
 */
namespace ObviZo.Core;

public static class DoudizhuDeck
{
    public const int CardCount = 54;
    public const int HandSize = 17;
    public const int BottomSize = 3;

    /// <summary>一副新牌：3..2 每门 4 张 + 2 王。id 0..51 给普通牌。</summary>
    public static List<DoudizhuCard> NewDeck()
    {
        var deck = new List<DoudizhuCard>(CardCount);
        for (var rank = DoudizhuRank.Three; rank <= DoudizhuRank.Two; rank++)
        {
            for (var suit = DoudizhuSuit.Club; suit <= DoudizhuSuit.Spade; suit++)
            {
                var id = ((int)rank - (int)DoudizhuRank.Three) * 4 + (int)suit;
                deck.Add(new DoudizhuCard(id, rank, suit));
            }
        }
        // The two jokers come last, after every regular card, with ids 52 and 53.
        deck.Add(new DoudizhuCard(52, DoudizhuRank.BlackJoker, DoudizhuSuit.None));
        deck.Add(new DoudizhuCard(53, DoudizhuRank.RedJoker, DoudizhuSuit.None));
        return deck;
    }

    /// <summary>Fisher-Yates。用注入的 rng 以保证测试确定性。</summary>
    public static List<DoudizhuCard> Shuffled(Random rng)
    {
        var deck = NewDeck();
        for (var i = deck.Count - 1; i > 0; i--)
        {
            // j ranges over 0..i inclusive, so a card may swap with itself; stopping at i = 1
            // still reaches every position.
            var j = rng.Next(i + 1);
            (deck[i], deck[j]) = (deck[j], deck[i]);
        }
        return deck;
    }
}
