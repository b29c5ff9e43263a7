/*
 * Reduces any int to a 0–7 index and serves the name, element, glyph, line art and line bits from
 * parallel tables indexed by it. IndexOfLines inverts LineBitsOf, and the implicit int conversion
 * yields the index.
 */
namespace ObviZo.Core;

/// <summary>
/// 先天八卦卦象——编号、卦名、五行、字符、爻画、爻位比特。
/// 编号 0–7 按先天序，乾为 1，坤取模落在 0。
/// </summary>
public readonly struct Trigram
{
    public int Index { get; }

    public Trigram(int index)
    {
        // Keeping the low three bits wraps any value, so 9 becomes 1 (乾) and -1 becomes 7 (艮).
        int i = index & 7;
        if (i < 0) i += 8;
        Index = i;
    }

    /// <summary>卦名，先天序。</summary>
    private static readonly string[] _names = ["坤", "乾", "兑", "离", "震", "巽", "坎", "艮"];
    public string Name => _names[Index];

    public WuXing Element => _elements[Index];
    /// <summary>
    /// Same order as _names: 坤 and 艮 are Earth, 乾 and 兑 are Metal, 震 and 巽 are Wood.
    /// </summary>
    private static readonly WuXing[] _elements = [WuXing.Earth, WuXing.Metal, WuXing.Metal, WuXing.Fire, WuXing.Wood, WuXing.Wood, WuXing.Water, WuXing.Earth];

    public char Glyph => _glyphs[Index];

    /// <summary>☷☰☱☲☳☴☵☶ 卦符，先天序。</summary>
    private static readonly char[] _glyphs = ['☷', '☰', '☱', '☲', '☳', '☴', '☵', '☶'];

    public string Lines => _lineArt[Index];

    /// <summary>三爻图，上爻在前。</summary>
    private static readonly string[] _lineArt =
    [
        "━ ━\n━ ━\n━ ━",   // 坤 ☷
        "━━━\n━━━\n━━━",   // 乾 ☰
        "━ ━\n━━━\n━━━",   // 兑 ☱
        "━━━\n━ ━\n━━━",   // 离 ☲
        "━ ━\n━ ━\n━━━",   // 震 ☳
        "━━━\n━━━\n━ ━",   // 巽 ☴
        "━ ━\n━━━\n━ ━",   // 坎 ☵
        "━━━\n━ ━\n━ ━",   // 艮 ☶
    ];

    /// <summary>
    /// Example: 兑 at index 2 maps to 3, meaning the bottom and middle lines are yang and the top is
    /// yin. This matches its art, which is drawn top first.
    /// </summary>
    private static readonly int[] _lineBits = [0, 7, 3, 5, 1, 6, 2, 4];   // xianTianIndex → 爻位（bit0=下爻 bit1=中爻 bit2=上爻，1=阳）
    public int LineBits => LineBitsOf(Index);
    public static int LineBitsOf(int xianTianIndex) => _lineBits[xianTianIndex & 7];

    /// <summary>逆映射：爻位 → 先天序。</summary>
    private static readonly int[] _indexOfBits = [0, 4, 6, 2, 7, 3, 5, 1];

    /// <summary>
    /// Inverse of _lineBits: bits 3 gives index 2 (兑), and each of the eight entries round-trips.
    /// </summary>
    public static int IndexOfLines(int bits) => _indexOfBits[bits & 7];

    public override string ToString() => Name;
    public static implicit operator int(Trigram t) => t.Index;
}
