namespace ObviZo.Core;

/// <summary>面值 Rank 是全序：3 < ... < A < 2 < 小王 < 大王。</summary>
public enum DoudizhuRank : byte
{
    /// <summary>
    /// Values start at 3 so the numeric value of each rank equals its face value, and comparing
    /// enum values gives the rank order.
    /// </summary>
    Three = 3, Four, Five, Six, Seven, Eight, Nine, Ten,
    Jack, Queen, King, Ace, Two,
    BlackJoker, RedJoker,
}

/// <summary>
/// None is only used for the two jokers; the four real suits must stay 0..3 because deck ids are
/// built from them.
/// </summary>
public enum DoudizhuSuit : byte { Club, Diamond, Heart, Spade, None }

/// <summary>一张牌：id 0..51 四色普通牌 + 2 张王。</summary>
public readonly record struct DoudizhuCard(int Id, DoudizhuRank Rank, DoudizhuSuit Suit);

/// <summary>牌型。</summary>
public enum DoudizhuComboType : byte
{
    Invalid,
    Single,
    Pair,
    Trio,
    Bomb,
    Rocket,
    TrioWithSingle,
    TrioWithPair,
    Straight,
    ConsecutivePairs,
    ConsecutiveTriosPlain,
    ConsecutiveTriosSingle,
    ConsecutiveTriosPair,
    FourWithTwoSingles,
    FourWithTwoPairs,
}

/// <summary>
/// Result of parsing a set of cards: ChainLength and Count are filled in by the parser and read
/// when one combo is compared with another.
/// </summary>
public readonly struct DoudizhuCombo
{
    public DoudizhuComboType Type { get; }
    public DoudizhuRank MainRank { get; }
    public int ChainLength { get; }
    public int Count { get; }

    public DoudizhuCombo(DoudizhuComboType type, DoudizhuRank mainRank, int chainLength, int count)
    {
        Type = type;
        MainRank = mainRank;
        ChainLength = chainLength;
        Count = count;
    }

    public bool IsValid => Type != DoudizhuComboType.Invalid;

    /// <summary>
    /// MainRank is a placeholder here; callers check IsValid before reading any other field.
    /// </summary>
    public static DoudizhuCombo InvalidCombo => new(DoudizhuComboType.Invalid, DoudizhuRank.Three, 0, 0);
}
