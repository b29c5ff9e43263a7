/*
 * Pure decision logic for pet reactions. ReactionCooldown keeps separate mouse and keyboard
 * minimum gaps and turns an accumulated input count into a fire or no-fire answer.
 * ReactionMilestones picks a reaction line and forces each count milestone at most once per day
 * per reaction type. It carries state between calls: the current day string and, per reaction
 * type, the milestone counts already played that day.
 */
using System;

namespace ObviZo.Core;

/// <summary>
/// 互动反应冷却判定（纯逻辑）。
/// 鼠标反应 30s、键盘反应 45s 各自独立的冷却。
/// </summary>
public static class ReactionCooldown
{
    public static readonly TimeSpan Mouse = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan Keyboard = TimeSpan.FromSeconds(45);

    /// <summary>冷却是否结束：距上次触发至少 minGap。</summary>
    public static bool IsReady(DateTime lastFired, DateTime now, TimeSpan minGap)
        => now - lastFired >= minGap;

    /// <summary>
    /// 累积计数达阈值时的判定：先清零累积（无论是否进入冷却都要清），再看冷却；
    /// 返回 true 表示应当触发一次反应。
    /// </summary>
    public static bool ConsumeThreshold(ref int accum, int threshold, DateTime lastFired, DateTime now, TimeSpan minGap)
    {
        if (accum < threshold) return false;
        // The counter is cleared whenever the threshold is reached, even if the cooldown then
        // blocks. Example: threshold 5, accum 7, last fire 20s ago with the 30s Mouse gap gives
        // accum 0 and returns false.
        accum = 0;
        return IsReady(lastFired, now, minGap);
    }
}

/// <summary>
/// 桌宠互动反应的"计数型"文案里程碑。
/// 文案行开头若能解析出一个"次数"（"23下""一千次"），就按次数分档：
/// 今天的计数达到某档且该档今天还没播过时，取已达到的最高一档必出，档内按权重随机。
/// 没有到期的档时，从不带数字的文案里按权重随机；没有这类文案时从全部候选里挑。
/// 按天重置已播过的记录。
/// 纯逻辑，无 UI 依赖，可单测。
/// </summary>
public class ReactionMilestones
{
    private static readonly System.Collections.Generic.Dictionary<char, int> CnDigit = new()
    {
        ['一'] = 1, ['两'] = 2, ['二'] = 2, ['三'] = 3, ['四'] = 4,
        ['五'] = 5, ['六'] = 6, ['七'] = 7, ['八'] = 8, ['九'] = 9,
    };

    private readonly Random _rng = new();
    private readonly System.Collections.Generic.Dictionary<string, System.Collections.Generic.HashSet<int>>
        _announced = new();
    /// <summary>
    /// Day of the last Pick call; a different today value clears _announced for every reaction
    /// type.
    /// </summary>
    private string _day = "";

    /// <summary>从文案开头的阿拉伯数字或"X千"里取出可比较的次数；匹配不到返回 null。</summary>
    public static int? ParseCount(string text)
    {
        string t = text.TrimStart();
        var m = System.Text.RegularExpressions.Regex.Match(t, @"^(\d+)");
        // Digits that overflow int fail TryParse and fall through to the Chinese check, which
        // cannot match a digit, so the result is null.
        if (m.Success && int.TryParse(m.Groups[1].Value, out int n)) return n;
        // 无阿拉伯数字的档位文案（"一千次亲密""三千多下了"）：汉字起读
        var mc = System.Text.RegularExpressions.Regex.Match(t, "^([一二两三四五六七八九])千");
        // Only one listed character directly before 千 is read: "三千多下" gives 3000 and "两千" gives
        // 2000, while a line starting with 十 gives null.
        if (mc.Success) return CnDigit[mc.Groups[1].Value[0]] * 1000;
        return null;
    }

    /// <summary>
    /// 从候选文案里挑一行。reactType=反应类型（已播档位按它分开记录）；today=yyyy-MM-dd。
    /// 没有到期的次数档时按权重随机。返回被选中的文案，候选为空时返回 null。
    /// </summary>
    public string? Pick(string reactType, string today, System.Collections.Generic.List<(string text, int weight)> candidates, int todayCount)
    {
        if (candidates.Count == 0) return null;
        if (today != _day) { _day = today; _announced.Clear(); }
        // done is the same set object held in the dictionary, so adding to it below records the
        // band for this type.
        if (!_announced.TryGetValue(reactType, out var done)) _announced[reactType] = done = new();

        var numbered = new System.Collections.Generic.List<(string text, int weight, int count)>();
        var unnumbered = new System.Collections.Generic.List<(string text, int weight)>();
        foreach (var c in candidates)
        {
            int? n = ParseCount(c.text);
            if (n.HasValue) numbered.Add((c.text, c.weight, n.Value));
            else unnumbered.Add(c);
        }

        // This takes the highest unplayed milestone not above todayCount, or -1 if there is none.
        // Example: counts 10, 50 and 100 with todayCount 60 and nothing played give 50. The
        // passed-over 10 stays unplayed and comes due on a later call.
        int due = numbered.Where(c => c.count <= todayCount && !done.Contains(c.count))
                          .Select(c => c.count).DefaultIfEmpty(-1).Max();
        if (due >= 0)
        {
            done.Add(due);
            // All lines with the same count form one band and compete by weight.
            var band = numbered.Where(c => c.count == due).Select(c => (c.text, c.weight)).ToList();
            return WeightedPick(band);
        }
        // With no unnumbered lines, the pool falls back to every candidate, including numbered
        // ones already played.
        return WeightedPick(unnumbered.Count > 0 ? unnumbered : candidates);
    }

    private string? WeightedPick(System.Collections.Generic.List<(string text, int weight)> pool)
    {
        if (pool.Count == 0) return null;
        // Weights below 1 count as 1. Example: weights 3 and 1 give a total of 4, so rnd 0 to 2
        // picks the first and 3 picks the second.
        int total = pool.Sum(p => Math.Max(1, p.weight));
        int rnd = _rng.Next(total);
        int acc = 0;
        foreach (var p in pool) { acc += Math.Max(1, p.weight); if (rnd < acc) return p.text; }
        return pool[^1].text;
    }
}
