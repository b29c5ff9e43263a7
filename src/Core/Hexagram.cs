namespace ObviZo.Core;

/// <summary>
/// 六爻卦：下卦、上卦各一个先天八卦。卦名、卦辞、爻辞按文王序号从 divination.hex.NN 取。
/// </summary>
public readonly struct Hexagram
{
    public Trigram Lower { get; }
    public Trigram Upper { get; }

    public Hexagram(int lowerXianTian, int upperXianTian)
    {
        Lower = new Trigram(lowerXianTian);
        Upper = new Trigram(upperXianTian);
    }

    /// <summary>文王序 1–64；行是上卦、列是下卦，都按先天序（坤 乾 兑 离 震 巽 坎 艮）。</summary>
    private static readonly int[] _kingWen =
    [
         2, 11, 19, 36, 24, 46,  7, 15,   // 上坤
        12,  1, 10, 13, 25, 44,  6, 33,   // 上乾
        45, 43, 58, 49, 17, 28, 47, 31,   // 上兑
        35, 14, 38, 30, 21, 50, 64, 56,   // 上离
        16, 34, 54, 55, 51, 32, 40, 62,   // 上震
        20,  9, 61, 37, 42, 57, 59, 53,   // 上巽
         8,  5, 60, 63,  3, 48, 29, 39,   // 上坎
        23, 26, 41, 22, 27, 18,  4, 52,   // 上艮
    ];

    public int KingWenOrder => _kingWen[Upper.Index * 8 + Lower.Index];

    /// <summary>六爻，0 阴 1 阳，[0] 是初爻（最下）。</summary>
    public int[] SixLines()
    {
        int bits = Lower.LineBits | Upper.LineBits << 3;
        var lines = new int[6];
        for (int i = 0; i < 6; i++) lines[i] = bits >> i & 1;
        return lines;
    }

    /// <summary>第 line 爻（1–6，自下而上）阴阳互换后的卦。</summary>
    public Hexagram FlipLine(int line)
    {
        int bits = (Lower.LineBits | Upper.LineBits << 3) ^ 1 << (line - 1);
        return new Hexagram(Trigram.IndexOfLines(bits), Trigram.IndexOfLines(bits >> 3));
    }

    /// <summary>全名，如「乾为天」「水雷屯」。</summary>
    public string NameFull => Text("title");

    /// <summary>
    /// 短名：「X为Y」取 X，其余去掉前两个字的卦象，如「水雷屯」→「屯」、「风天小畜」→「小畜」。
    /// </summary>
    public string Name
    {
        get
        {
            string full = NameFull;
            if (full.Length == 3 && full[1] is '为' or '為') return full[..1];
            return full.Length > 2 ? full[2..] : full;
        }
    }

    /// <summary>卦辞。</summary>
    public string Tuan => Text("tuan");

    /// <summary>第 n 爻的爻辞。</summary>
    public string Yao(int n) => Text($"yao{n}");

    private string Text(string part) => I18n.T($"divination.hex.{KingWenOrder:00}.{part}");
}
