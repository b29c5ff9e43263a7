namespace ObviZo.Core;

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
