/*
 * Picks a dialogue line while avoiding recent repeats. ExcludeCountFor sizes the window per
 * dialogue type, WithoutRecent filters the candidates against it, WeightedPick draws from the
 * result, and Remember appends the spoken line to the caller's queue, trimmed to the window.
 */
namespace ObviZo.Core;

/// <summary>
/// 桌宠台词的"近来不重复"挑选规则。
///
/// 纯逻辑、无 UI 依赖：状态（即"已经说过什么"）和随机源都由调用方持有并作为参数传入，
/// 固定种子即可复现，也便于单测直接调用。
/// </summary>
public static class RecentLinePicker
{
    /// <summary>本次挑选要排除"最近说过的 N 条"：点按、抚摸、拖拽类反应记 10 条，其余记 5 条。</summary>
    public static int ExcludeCountFor(string dialogueType) =>
        dialogueType is "react_click" or "react_click_head" or "react_click_tail" or "react_pet" or "react_drag"
            ? 10
            : 5;

    /// <summary>从候选里剔除最近说过的；全部说过则回落到未筛选的候选池。</summary>
    public static List<(string Text, int Weight)> WithoutRecent(
        IReadOnlyList<(string Text, int Weight)> candidates,
        IReadOnlyCollection<string> recent)
    {
        if (candidates.Count == 0) return [];
        if (recent.Count == 0) return [.. candidates];
        var fresh = candidates.Where(c => !recent.Contains(c.Text)).ToList();
        // The result is always a new list, so callers may change it without touching candidates.
        return fresh.Count > 0 ? fresh : [.. candidates];
    }

    /// <summary>把刚说的这句记进最近窗口，超出档数的从队首丢掉。</summary>
    public static void Remember(Queue<string> history, string text, int keep)
    {
        if (string.IsNullOrEmpty(text) || keep <= 0) return;
        // Duplicates are enqueued as they are, and the oldest entries drop from the front until
        // Count equals keep.
        history.Enqueue(text);
        while (history.Count > keep) history.Dequeue();
    }

    /// <summary>按权重挑一行；池比随机数短一截时回落到最后一行。随机源由调用方注入（固定种子可复现）。</summary>
    public static string? WeightedPick(IReadOnlyList<(string Text, int Weight)> pool, Random rng)
    {
        if (pool.Count == 0) return null;
        // Weights below 1 count as 1, so zero-weight lines can still be drawn; with weights 2 and
        // 2, a roll of 0 or 1 picks the first.
        int total = pool.Sum(p => Math.Max(1, p.Weight));
        int roll = rng.Next(total);
        int acc = 0;
        foreach (var p in pool) { acc += Math.Max(1, p.Weight); if (roll < acc) return p.Text; }
        return pool[^1].Text;
    }
}
