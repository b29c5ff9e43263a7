/*
 * Maps festival names and calendar days to stable keys and back to display names. Festival quotes
 * are enabled only for simplified-Chinese or unset languages. GetTodayKey works from month and day
 * alone: fixed solar dates, ±1-day windows around solar terms, and broad date ranges that stand in
 * for lunar festivals. The first matching test wins, so their order decides overlaps.
 * MapSceneToKey reads scene names by substring, and DisplayName turns a key back into its Chinese
 * label.
 */
namespace ObviZo.Core;

public static class FestivalCalendar
{
    /// <summary>节日句仅在简体中文环境（或未设语言）启用。</summary>
    public static bool QuotesEnabled(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
            return true;
        // Underscores become hyphens so "zh_CN" matches. Comparison ignores case, and tags such as
        // zh-TW or zh-HK return false.
        var normalized = language.Trim().Replace('_', '-');
        if (normalized.Equals("zh", StringComparison.OrdinalIgnoreCase))
            return true;
        if (normalized.Equals("zh-CN", StringComparison.OrdinalIgnoreCase))
            return true;
        if (normalized.Equals("zh-Hans", StringComparison.OrdinalIgnoreCase))
            return true;
        if (normalized.Equals("zh-SG", StringComparison.OrdinalIgnoreCase))
            return true;
        return false;
    }

    public static string? MapSceneToKey(string? sceneName)
    {
        if (string.IsNullOrWhiteSpace(sceneName))
            return null;
        var s = sceneName.Trim();
        // Tested in order and the first hit wins. A name containing both 元宵 and 春节 maps to
        // lantern, because the spring-festival test comes last.
        if (s.Contains("世界微笑")) return "world_smile";
        if (s.Contains("世界读书")) return "world_book";
        if (s.Contains("世界问候")) return "world_hello";
        if (s.Contains("儿童")) return "children";
        if (s.Contains("元宵")) return "lantern";
        if (s.Contains("情人节")) return "valentine";
        if (s.Contains("感恩")) return "thanksgiving";
        if (s.Contains("圣诞")) return "christmas";
        if (s.Contains("国庆")) return "national_day";
        if (s.Contains("劳动")) return "labor";
        if (s.Contains("元旦")) return "new_year";
        if (s.Contains("清明")) return "qingming";
        if (s.Contains("端午")) return "duanwu";
        if (s.Contains("七夕")) return "qixi";
        if (s.Contains("中秋")) return "mid_autumn";
        if (s.Contains("中元")) return "ghost";
        if (s.Contains("重阳")) return "chongyang";
        if (s.Contains("冬至")) return "dongzhi";
        if (s.Contains("腊八")) return "laba";
        if (s.Contains("立春")) return "lichun";
        if (s.Contains("春分")) return "chunfen";
        if (s.Contains("立夏")) return "lixia";
        if (s.Contains("立秋")) return "liqiu";
        if (s.Contains("秋分")) return "qiufen";
        if (s.Contains("立冬")) return "lidong";
        if (s.Contains("春节") || s.Contains("除夕") || s.Contains("小年")) return "spring_festival";
        return null;
    }

    /// <summary>离线公历近似：农历节日按大致日期段估算。</summary>
    public static string? GetTodayKey(DateTime today)
    {
        // Earlier tests shadow later ones. Feb 3–5 give lichun rather than spring_festival, and
        // Aug 6–8 give liqiu rather than qixi. Oct 1–7 give national_day, and chongyang's window
        // starts after that.
        var md = (today.Month, today.Day);
        if (md is (1, 1)) return "new_year";
        if (md is (2, 14)) return "valentine";
        if (Around(md, 4, 5, 1)) return "qingming";
        if (md is (5, 1)) return "labor";
        if (md is (5, 8)) return "world_smile";
        if (md is (4, 23)) return "world_book";
        if (md is (6, 1)) return "children";
        if (Around(md, 8, 7, 1)) return "liqiu";
        if (Around(md, 9, 22, 1)) return "qiufen";
        if (md is (10, 1) || (today.Month == 10 && today.Day <= 7)) return "national_day";
        if (md is (11, 21)) return "world_hello";
        if (Around(md, 11, 7, 1)) return "lidong";
        if (md is (12, 25)) return "christmas";
        if (Around(md, 12, 22, 1)) return "dongzhi";
        if (Around(md, 2, 4, 1)) return "lichun";
        if (Around(md, 3, 20, 1)) return "chunfen";
        if (Around(md, 5, 5, 1)) return "lixia";
        // The fourth Thursday always falls between the 22nd and 28th, past every earlier November
        // test, so nothing shadows it.
        if (IsUsThanksgiving(today)) return "thanksgiving";
        // These ranges approximate lunar dates. Feb 14 belongs to neither range and is caught by
        // valentine above.
        if ((today.Month == 1 && today.Day >= 21) || (today.Month == 2 && today.Day <= 13))
            return "spring_festival";
        if ((today.Month == 2 && today.Day >= 15) || (today.Month == 3 && today.Day <= 5))
            return "lantern";
        if (today.Month == 6 && today.Day is >= 2 and <= 20) return "duanwu";
        if (today.Month == 8 && today.Day is >= 1 and <= 20) return "qixi";
        if (today.Month == 8 && today.Day is >= 21 and <= 31) return "ghost";
        // Covers the 10th to the month's end, except the 21st–23rd, which the earlier qiufen
        // window claims.
        if (today.Month == 9 && today.Day >= 10) return "mid_autumn";
        if (today.Month == 10 && today.Day is >= 10 and <= 25) return "chongyang";
        if (today.Month == 1 && today.Day is >= 7 and <= 20) return "laba";
        return null;
    }

    /// <summary>
    /// Unknown keys come back unchanged, and null becomes an empty string.
    /// </summary>
    public static string DisplayName(string key) => key switch
    {
        "new_year" => "元旦",
        "valentine" => "情人节",
        "qingming" => "清明",
        "labor" => "劳动节",
        "world_smile" => "世界微笑日",
        "world_book" => "世界读书日",
        "world_hello" => "世界问候日",
        "children" => "儿童节",
        "national_day" => "国庆",
        "christmas" => "圣诞",
        "dongzhi" => "冬至",
        "lichun" => "立春",
        "chunfen" => "春分",
        "lixia" => "立夏",
        "liqiu" => "立秋",
        "qiufen" => "秋分",
        "lidong" => "立冬",
        "thanksgiving" => "感恩节",
        "spring_festival" => "春节",
        "lantern" => "元宵",
        "duanwu" => "端午",
        "qixi" => "七夕",
        "ghost" => "中元",
        "mid_autumn" => "中秋",
        "chongyang" => "重阳",
        "laba" => "腊八",
        _ => key ?? "",
    };

    /// <summary>
    /// Both days are placed in leap year 2000, so Feb 29 is valid and gaps are whole days. With
    /// anchor Apr 5 and slop 1, Apr 4–6 are accepted. The comparison stays within one year, so Dec
    /// 31 and Jan 1 count as 365 days apart.
    /// </summary>
    private static bool Around((int, int) md, int month, int day, int slop)
    {
        try
        {
            var anchor = new DateTime(2000, month, day);
            var cand = new DateTime(2000, md.Item1, md.Item2);
            var diff = (cand - anchor).TotalDays;
            return Math.Abs(diff) <= slop;
        }
        catch
        {
            // If either day can't be built, only an exact month-and-day match counts.
            return md.Item1 == month && md.Item2 == day;
        }
    }

    /// <summary>
    /// Counts Thursdays from the 1st through today. If the 1st is a Thursday, the fourth is the
    /// 22nd, and only that day returns true.
    /// </summary>
    private static bool IsUsThanksgiving(DateTime today)
    {
        if (today.Month != 11)
            return false;
        var thursdays = 0;
        for (var d = 1; d <= today.Day; d++)
        {
            if (new DateTime(today.Year, 11, d).DayOfWeek == DayOfWeek.Thursday)
                thursdays++;
        }

        return today.DayOfWeek == DayOfWeek.Thursday && thursdays == 4;
    }
}
