/*
 * Holds process-wide static switches, a counter and two gates that other code can read. Nothing
 * here acts on them, and Reset puts every value back to its default.
 */
using System.Threading;

namespace ObviZo.Database.Dao;

/// <summary>
/// 测试钩子；默认值不改变任何生产路径的行为。
/// </summary>
public static class MeritFlushProbe
{
    public static bool FailBeforeCommit;
    public static bool HaltAfterEnqueue;
    public static bool ThrowAfterEnqueueCommit;
    public static bool PauseImport;
    public static bool FailEnqueue;
    public static int OutboxLookupWaits;
    public static bool FailNextIntakeRead;
    public static bool FailNextIntakeRewrite;

    /// <summary>
    /// Both gates start signaled, so a Wait on them returns at once until something resets them.
    /// Reset sets them again.
    /// </summary>
    public static readonly ManualResetEventSlim EnqueueGate = new(true);
    public static readonly ManualResetEventSlim OutboxLookupGate = new(true);

    public static void Reset()
    {
        FailBeforeCommit = false;
        HaltAfterEnqueue = false;
        ThrowAfterEnqueueCommit = false;
        PauseImport = false;
        FailEnqueue = false;
        FailNextIntakeRead = false;
        FailNextIntakeRewrite = false;
        OutboxLookupWaits = 0;
        EnqueueGate.Set();
        OutboxLookupGate.Set();
    }
}
