namespace ObviZo.Core;

/// <summary>Branch harmony/clash between period 地支 (day or year).</summary>
public static class BranchTies
{
    /// <summary>
    /// Clash (6冲): branch-index distance is 6. Combine (6合): 子丑 寅亥 卯戌 辰酉 巳申 午未 — not distance 1/11.
    /// </summary>
    public static BranchTie Of(int dayBranch, int yearBranch)
    {
        // Normalising first lets callers pass negative or out-of-range indices; Mod is expected to
        // return 0..11, so -1 becomes 11.
        var d = Ganzhi.Mod(dayBranch, 12);
        var y = Ganzhi.Mod(yearBranch, 12);
        // Clash is symmetric because Mod(d - y) is 6 exactly when Mod(y - d) is 6, e.g. 0 and 6,
        // or 3 and 9.
        if (Ganzhi.Mod(d - y, 12) == 6)
            return BranchTie.Clash;
        if (IsCombine(d, y))
            return BranchTie.Combine;
        return BranchTie.None;
    }

    public static bool IsCombine(int a, int b)
    {
        // Ordering the pair makes the check symmetric, so (1, 0) matches the (0, 1) pattern.
        var lo = Math.Min(a, b);
        var hi = Math.Max(a, b);
        return (lo, hi) is (0, 1) or (2, 11) or (3, 10) or (4, 9) or (5, 8) or (6, 7);
    }
}
