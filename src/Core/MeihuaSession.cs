/*
 * Runs a three-step click cycle: the first click only moves to asking, a click after a reading
 * clears it and asks again, and a click while asking casts and shows a reading. Resolve casts by
 * the two numbers when both are valid, otherwise by time and question. It keeps only the last
 * result and its key, so asking again in the same day and shichen with the same inputs returns the
 * same object.
 */
using System;
using System.Linq;

namespace ObviZo.Core;

/// <summary>
/// 梅花易的对话状态：先问事，再起卦，起过的卦按日期、时辰和输入缓存。
/// </summary>
public sealed class MeihuaSession
{
    private string _cacheKey = "";
    private MeihuaResult? _cache;

    /// <summary>0 空 ／ 1 待问 ／ 2 已卜。</summary>
    public int Stage { get; private set; }

    public MeihuaResult? Shown { get; private set; }

    /// <summary>占卜者自己想的事；空串是合法的。</summary>
    public string Question { get; set; } = "";

    /// <summary>手数，1–99；两个都有效时这一卦由数起。</summary>
    public int? Number1 { get; set; }
    public int? Number2 { get; set; }

    public void Click(DateTime now)
    {
        if (Stage == 0) { Stage = 1; return; }             // 第一次，先问事
        if (Stage == 2) { Stage = 1; Shown = null; return; }// 起新卦
        Shown = Resolve(now); Stage = 2;                    // 刚问完：起卦并显示
    }

    private MeihuaResult Resolve(DateTime now)
    {
        // A null number fails the pattern, so one missing number falls back to casting by time.
        bool byNumbers = Number1 is >= 1 and <= 99 && Number2 is >= 1 and <= 99;
        string q = (Question ?? "").Trim();
        // In number mode the question is left out of the key, so editing the question alone still
        // hits the cache.
        string key = string.Join('|', now.Date.ToString("yyyy-MM-dd"), MeihuaEngine.ShiChen0Based(now),
                                 byNumbers ? "numbers" : "time", byNumbers ? "" : q,
                                 byNumbers ? Number1.ToString() : "", byNumbers ? Number2.ToString() : "");
        // Only one entry is kept: any new key overwrites it.
        if (_cache != null && _cacheKey == key) return _cache;
        _cache = byNumbers ? MeihuaEngine.DivinateByNumbers(now, Number1!.Value, Number2!.Value)
                      : MeihuaEngine.Divinate(now, q.Length == 0 ? null : q);
        _cacheKey = key;
        return _cache;
    }
}
