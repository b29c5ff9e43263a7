/*
 * Holds, in process memory only, what game activity is currently in progress: a kind, a state
 * string, a numeric detail and the time it was last written.
 */
namespace ObviZo.Core;

/// <summary>
/// 小满正在做什么：游戏写到这里。
/// 纯内存，不进 settings。
/// </summary>
public static class PlayNow
{
    /// <summary>
    /// Every read and write takes this lock, so a snapshot never mixes fields from two different
    /// updates.
    /// </summary>
    private static readonly object Gate = new();

    private static string? _kind;
    private static string? _state;
    private static int _detail;
    private static DateTime _at;

    /// <summary>在进行中写 state 和 detail。</summary>
    public static void Update(string kind, string state, int detail)
    {
        lock (Gate)
        {
            _kind = kind;
            _state = state;
            _detail = detail;
            _at = DateTime.Now;
        }
    }

    /// <summary>结束或无游戏时清空。</summary>
    public static void Clear()
    {
        lock (Gate)
        {
            _kind = null;
            _state = null;
            _detail = 0;
            _at = default;
        }
    }

    public static (string Kind, string State, int Detail, DateTime At)? Snapshot()
    {
        lock (Gate)
        {
            // An empty kind or state, or no update time, counts as nothing in progress. This means
            // an Update with empty strings reads back as null.
            if (string.IsNullOrEmpty(_kind)
                || string.IsNullOrEmpty(_state)
                || _at == default)
                return null;
            return (_kind, _state, _detail, _at);
        }
    }
}
