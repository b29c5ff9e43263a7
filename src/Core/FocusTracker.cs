/*
 * Tracks user input to report idle spells, completed hours of focus and a short-term activity
 * ratio. OnInput records each input in a five-minute UTC queue and ends any idle spell. A
 * one-minute timer Tick either declares idleness after five minutes without input or adds one
 * active minute, raising OnFocusHour at every sixty. Shared state sits under one lock, and events
 * are raised outside it with subscriber exceptions swallowed.
 */
namespace ObviZo.Core;

/// <summary>用户活动追踪。一小时按累积 60 个活跃分钟计，而非固定 3600 秒。</summary>
public class FocusTracker : IDisposable
{
    private readonly object _lock = new();
    private readonly Queue<DateTime> _recentInputs = new(); // OnInput 写 / RecentActivityLevel 读，都在 _lock 下
    /// <summary>
    /// Local-clock time of the last input. Tick reads it to detect idleness, and OnInput reads it
    /// to measure the idle spell.
    /// </summary>
    private DateTime _lastInputTime = DateTime.Now;
    private readonly System.Threading.Timer _timer;
    private double _accumulatedMinutes;
    private int _consecutiveFocusHours;
    private bool _idleNotified;
    private const double IdleTimeoutMinutes = 5.0;

    public double LastIdleMinutes { get; private set; }

    public event Action<int>? OnFocusHour;
    public event Action? OnIdleAway;
    public event Action? OnIdleResume;

    public DateTime LastInputUtc { get; private set; } = DateTime.UtcNow;

    public FocusTracker()
    {
        // The first tick comes one minute after construction, then every minute on a thread-pool
        // thread.
        _timer = new System.Threading.Timer(_ => Tick(), null,
            TimeSpan.FromMinutes(1), TimeSpan.FromMinutes(1));
    }

    public void OnInput()
    {
        var wasIdle = false;
        lock (_lock)
        {
            var utcNow = DateTime.UtcNow;
            LastInputUtc = utcNow;
            _recentInputs.Enqueue(utcNow);
            var trimBefore = utcNow - TimeSpan.FromMinutes(5); // 环缓冲只留 5min，RecentActivityLevel 从不读更早
            while (_recentInputs.Count > 0 && _recentInputs.Peek() < trimBefore)
                _recentInputs.Dequeue();

            if (_idleNotified)
            {
                // Measured from the last input before the spell, so it includes the five minutes
                // before idleness was declared.
                LastIdleMinutes = (DateTime.Now - _lastInputTime).TotalMinutes;
                _idleNotified = false;
                wasIdle = true;
            }
            _lastInputTime = DateTime.Now;
        }

        if (wasIdle)
        {
            try { OnIdleResume?.Invoke(); } catch { } // 订阅方异常在此吞掉，不靠调用方 try/catch
        }
    }

    private void Tick()
    {
        var idleJustConfirmed = false;
        var focusCompleteHours = 0;
        lock (_lock)
        {
            // A tick counts as active if any input came in the last five minutes. Idleness is
            // therefore noticed on the first tick at least five minutes after the last input.
            var idleMinutes = (DateTime.Now - _lastInputTime).TotalMinutes;
            if (idleMinutes >= IdleTimeoutMinutes)
            {
                // Going idle resets both the partial hour and the run of consecutive hours.
                _accumulatedMinutes = 0;
                _consecutiveFocusHours = 0;
                if (!_idleNotified)
                {
                    _idleNotified = true;
                    idleJustConfirmed = true;
                }
            }
            else
            {
                _accumulatedMinutes += 1.0;
                if (_accumulatedMinutes >= 60.0)
                {
                    // 超额累积结转，系统时间再跳也不会让一小时变成两小时
                    _accumulatedMinutes -= 60.0;
                    _consecutiveFocusHours += 1;
                    // The count is captured inside the lock, so the event gets this tick's value.
                    focusCompleteHours = _consecutiveFocusHours;
                }
            }
        }

        if (idleJustConfirmed)
        {
            try { OnIdleAway?.Invoke(); } catch { } // 单次信号：订阅方需自行确认当前状态
        }

        if (focusCompleteHours > 0)
        {
            try { OnFocusHour?.Invoke(focusCompleteHours); } catch { }
        }
    }

    /// <summary>窗口内有操作的 10 秒桶占比 [0,1]。只保留最近 5 分钟的输入。</summary>
    public double RecentActivityLevel(TimeSpan window)
    {
        // Windows longer than five minutes still see only the last five minutes of input, because
        // OnInput trims older entries. Their extra buckets still count in the denominator.
        lock (_lock) { return ActivityLevel(_recentInputs, DateTime.UtcNow, window); }
    }

    /// <summary>纯计算：时间戳序列 → 活动占比（测试用）。</summary>
    public static double ActivityLevel(IEnumerable<DateTime> inputs, DateTime now, TimeSpan window)
    {
        if (window <= TimeSpan.Zero) return 0;
        var from = now - window;
        // A 60 s window gives 6 buckets. An input 25 s after the window start lands in bucket 2,
        // and one hit gives 1/6. A 15 s window rounds up to 2 buckets.
        var buckets = Math.Max(1, (int)Math.Ceiling(window.TotalSeconds / 10));
        var hit = new bool[buckets];
        foreach (var t in inputs)
        {
            if (t < from || t > now) continue;
            var idx = (int)((t - from).TotalSeconds / 10);
            // An input exactly at now would index one past the end, so it goes in the last bucket.
            if (idx >= buckets) idx = buckets - 1;
            if (idx >= 0) hit[idx] = true;
        }

        var count = 0;
        foreach (var h in hit) if (h) count++;
        return (double)count / buckets;
    }

    public void Dispose() => _timer.Dispose();
}
