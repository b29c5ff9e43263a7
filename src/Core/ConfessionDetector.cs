namespace ObviZo.Core;

/// <summary>
/// Catches a confession in the user's message, skipping negated ones.
/// </summary>
public static class ConfessionDetector
{
    static readonly string[] Phrases =
    {
        "我爱你", "我喜欢你", "做我女朋友", "做我男朋友", "当我女朋友", "当我男朋友",
        "和你谈恋爱", "想和你恋爱", "向你表白", "和你表白", "想娶你", "想嫁你",
        "想和你在一起", "喜欢小满", "爱小满", "和小满在一起"
    };

    // A phrase right after a negation, as in 不喜欢小满, does not count.
    static readonly string[] Negations =
    {
        "才不是", "并不是", "并不", "不是", "没有", "不要", "才不", "不", "没", "别"
    };

    public static bool IsConfession(string? userMessage)
    {
        if (string.IsNullOrWhiteSpace(userMessage)) return false;
        var s = userMessage.Trim();

        foreach (var p in Phrases)
        {
            int from = 0;
            // This loop finds every occurrence, so one negated hit does not hide a later plain one
            // in the same message.
            while (from <= s.Length - p.Length)
            {
                int hit = s.IndexOf(p, from, StringComparison.Ordinal);
                if (hit < 0) break;
                // Any single non-negated occurrence of any phrase is enough.
                if (!IsNegated(s, hit)) return true;
                // The next search starts past the hit, so overlapping repeats of the same phrase
                // are not examined.
                from = hit + p.Length;
            }
        }

        return false;
    }

    static bool IsNegated(string text, int at)
    {
        foreach (var n in Negations)
            if (at >= n.Length && string.CompareOrdinal(text, at - n.Length, n, 0, n.Length) == 0) return true;
        return false;
    }
}

public static class Credits
{
    public static readonly (string RoleKey, string Name)[] Team =
    {
        ("settings.about_role_producer", "ralrevo"),
        ("settings.about_role_art", "melnobex"),
    };

    public static readonly string[] Stele =
    {
        "melnobex", "KelpQ", "MarcoLin", "Rowan", "ovtrex", "pelimora", "柚柚配橙橙", "松针暮雨", "海底小蜗", "ralrevo",
        "七原42", "远澄", "万籁有回", "初秋", "日常_过客", "「柏舟远、林小鹿、百岁和柚子」", "云帆与云岫", "沐禾",
        "郑一鸣", "何慕言", "那边有一盏青铜小油灯", "三八廿四", "北欧旅人芙蕾娅", "大漠驼铃守望者伊娜", "青霜骑士",
        "霜林郡主", "贝壳", "青梅", "《茶隐猫》", "万木山君", "柚子", "《三钱雀》", "如歌", "如画", "爱看云的小书生",
        "专注做饭的钱厨子", "qwtr禾禾禾", "ZX云端旅者", "Omega1147", "橘猫本是虎", "沐川mcq", "大竹篮", "GPU认你作知己",
        "汐语", "岚_⑦", "东郭吟风", "郑宁", "西岭苍雪", "飞鸿在野512", "淡墨闲章", "归去来兮", "赫尔墨", "晚安小狸",
        "程家宁", "短笛新竹", "Nanobay204", "欢喜云淡", "欧诺拉654", "枫叶澄川", "山的回声", "画舫茶", "仙慢慢",
        "李清远航", "琥珀丶白芷", "陶雨生", "pmrwtx", "千寂寥", "金色奇美拉", "有灯照归途", "欧文德斯", "杨晓雯",
        "岭山神", "霜归", "临晨", "老银", "后山有泉", "苏盈盈", "积木城的晚霞湾", "Vormex", "热衷于晒太阳的猫",
        "温若汐", "平安☆"
    };
}
