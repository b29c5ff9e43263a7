/*
 * Decide is the pure rule: a new day resets the count and last time, then a reading is refused at
 * the daily cap, within 90 minutes of the last echo, or when the roll is not below 0.15. Otherwise
 * the count goes up by one and the time is stamped. TryConsume reads the three settings under Gate
 * and writes them back only when an echo is taken.
 */
using System;
using System.Threading;
using ObviZo.Database.Dao;

namespace ObviZo.Core;

/// <summary>
/// 记忆回响：每次以 15% 概率召出一段记忆。
/// 上限每日 3 次、相邻 ≥90 分钟、按天重置。计数三个键（memory_echo_date / _count / _last）
/// 住 settings 表。
/// </summary>
public static class MemoryEcho
{
    public static readonly TimeSpan Gap = TimeSpan.FromMinutes(90);
    public const int DailyCap = 3;
    public const double Chance = 0.15;
    public const string DateKey = "memory_echo_date";
    public const string CountKey = "memory_echo_count";
    public const string LastKey = "memory_echo_last";

    // 计数是读改写，并发调用须串行。
    public static readonly SemaphoreSlim Gate = new(1, 1);

    public readonly record struct Decision(bool Take, string Date, int Count, string Last);

    /// <summary>纯逻辑核，roll 由调用方投以便测试。</summary>
    public static Decision Decide(string? storedDate, int count, string? lastHm, DateTime now, double roll)
    {
        string today = now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
        // A stored date that is not today, including null, starts a fresh day.
        if (storedDate != today) { count = 0; lastHm = null; }
        if (count >= DailyCap) return new Decision(false, today, count, lastHm ?? "");
        // The stored HH:mm is placed on today's date. For example, last "10:30" and now 11:45
        // gives 75 minutes, so it is refused. At 12:00 the gap is exactly 90, which is not below
        // Gap, so it passes. An unparsable value is ignored.
        if (!string.IsNullOrEmpty(lastHm) && TimeSpan.TryParse(lastHm, out var l) && now - (now.Date + l) < Gap)
            return new Decision(false, today, count, lastHm);
        // Only a roll below 0.15 takes the echo.
        if (roll >= Chance) return new Decision(false, today, count, lastHm ?? "");
        return new Decision(true, today, count + 1, now.ToString("HH:mm"));
    }

    public static bool TryConsume(SettingsDao settings, DateTime now, double roll)
    {
        Gate.Wait();
        try
        {
            // A missing or non-numeric count is read as 0.
            int cnt = int.TryParse(settings.Get(CountKey), out var c) ? c : 0;
            var d = Decide(settings.Get(DateKey), cnt, settings.Get(LastKey), now, roll);
            // Refusals write nothing, so a day reset is only stored by the next echo that is
            // taken.
            if (!d.Take) return false;
            settings.Set(DateKey, d.Date);
            settings.Set(CountKey, d.Count.ToString());
            settings.Set(LastKey, d.Last);
            return true;
        }
        finally { Gate.Release(); }
    }
}
