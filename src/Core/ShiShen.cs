/*
 * Classifies another stem against the day master into one of ten ShiShenKind values, using the
 * step between stem pairs and whether the two stems share parity. Key then maps each kind to a
 * lowercase lookup string.
 */
namespace ObviZo.Core;

// 十神：以日主为我，决定其余天干辈分。生/克之外再看阴阳是否相同。

public static class ShiShen
{
    public static ShiShenKind Of(int dayMasterStem, int dayStem)
    {
        int dm = Ganzhi.Mod(dayMasterStem, 10), d = Ganzhi.Mod(dayStem, 10);
        // Stems group in pairs, so d/2 − dm/2 is the step between pairs, and for stems 0–9 the +5
        // keeps it non-negative before %5. Example: dm 0 and d 3 give rel 1 with differing parity,
        // so ShangGuan.
        int rel = (d / 2 - dm / 2 + 5) % 5;
        bool same = dm % 2 == d % 2;
        return rel switch
        {
            0 => same ? ShiShenKind.BiJian : ShiShenKind.JieCai,
            1 => same ? ShiShenKind.ShiShenGod : ShiShenKind.ShangGuan,
            2 => same ? ShiShenKind.PianCai : ShiShenKind.ZhengCai,
            3 => same ? ShiShenKind.QiSha : ShiShenKind.ZhengGuan,
            _ => same ? ShiShenKind.PianYin : ShiShenKind.ZhengYin,
        };
    }

    /// <summary>
    /// Any value not listed falls to "zhengyin", just like ZhengYin itself.
    /// </summary>
    public static string Key(ShiShenKind kind) => kind switch
    {
        ShiShenKind.BiJian => "bijian", ShiShenKind.JieCai => "jiecai",
        ShiShenKind.ShiShenGod => "shishen", ShiShenKind.ShangGuan => "shangguan",
        ShiShenKind.PianCai => "piancai", ShiShenKind.ZhengCai => "zhengcai",
        ShiShenKind.QiSha => "qisha", ShiShenKind.ZhengGuan => "zhengguan",
        ShiShenKind.PianYin => "pianyin", _ => "zhengyin",
    };
}
