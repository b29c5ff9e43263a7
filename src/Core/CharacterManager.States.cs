/*
 * Describes each animation state by whether it loops, which state follows when a one-shot ends,
 * and whether it may time out back to idle. It also maps each state to the name of its sprite
 * folder. States missing from either table fall back to a looping config with no follow-up and to
 * the "idle" folder.
 */
namespace ObviZo.Core;

/// <summary>Per-state loop behaviour and follow-up state.</summary>
public record AnimConfig(bool Loop, AnimState? NextState)
{
    /// <summary>
    /// One-shot states return to Idle, while DragStart and ThrowStart chain into their looping
    /// middle states. Only Active sets CanIdleTimeout, so it is the only state that the idle
    /// timeout ends.
    /// </summary>
    private static readonly Dictionary<AnimState, AnimConfig> _configs = new()
    {
        [AnimState.Idle]       = new AnimConfig(Loop: true,  NextState: null),
        [AnimState.Active]     = new AnimConfig(Loop: true,  NextState: null) { CanIdleTimeout = true },
        [AnimState.LevelUp]    = new AnimConfig(Loop: false, NextState: AnimState.Idle),
        [AnimState.Squish]     = new AnimConfig(Loop: false, NextState: AnimState.Idle),
        [AnimState.Hit]        = new AnimConfig(Loop: false, NextState: AnimState.Idle),
        [AnimState.Sleep]      = new AnimConfig(Loop: false, NextState: AnimState.Idle),
        [AnimState.Spin]       = new AnimConfig(Loop: true,  NextState: null),
        [AnimState.Tickle]     = new AnimConfig(Loop: false, NextState: AnimState.Idle),
        [AnimState.Pet]        = new AnimConfig(Loop: false, NextState: AnimState.Idle),
        [AnimState.Gomoku]     = new AnimConfig(Loop: true,  NextState: null),
        [AnimState.DragStart]  = new AnimConfig(Loop: false, NextState: AnimState.DragLoop),
        [AnimState.DragLoop]   = new AnimConfig(Loop: true,  NextState: null),
        [AnimState.DragEnd]    = new AnimConfig(Loop: false, NextState: AnimState.Idle),
        [AnimState.ThrowStart] = new AnimConfig(Loop: false, NextState: AnimState.ThrowLoop),
        [AnimState.ThrowLoop]  = new AnimConfig(Loop: true,  NextState: null),
        [AnimState.ThrowLand]  = new AnimConfig(Loop: false, NextState: AnimState.Idle),
        [AnimState.Happy]      = new AnimConfig(Loop: false, NextState: AnimState.Idle),
        [AnimState.Jump]       = new AnimConfig(Loop: false, NextState: AnimState.Idle),
        [AnimState.Motion]     = new AnimConfig(Loop: false, NextState: AnimState.Idle),
    };

    /// <summary>
    /// Defaults to false and is set only through the initializer in the table above.
    /// </summary>
    public bool CanIdleTimeout { get; init; }

    /// <summary>
    /// An unlisted state gets a new looping config with no next state and CanIdleTimeout false, so
    /// it never ends by itself.
    /// </summary>
    public static AnimConfig Get(AnimState state) =>
        _configs.TryGetValue(state, out var cfg) ? cfg : new AnimConfig(Loop: true, NextState: null);
}

public static class AnimStateInfo
{
    /// <summary>
    /// Folder names are lowercase with underscores, so DragStart becomes "drag_start". Any unlisted
    /// state maps to "idle" and so reads the idle sprite folder.
    /// </summary>
    public static string DirName(AnimState state) => state switch
    {
        AnimState.Idle => "idle",
        AnimState.Active => "active",
        AnimState.LevelUp => "levelup",
        AnimState.Squish => "squish",
        AnimState.Hit => "hit",
        AnimState.Sleep => "sleep",
        AnimState.Spin => "spin",
        AnimState.Tickle => "tickle",
        AnimState.Pet => "pet",
        AnimState.Gomoku => "gomoku",
        AnimState.DragStart => "drag_start",
        AnimState.DragLoop => "drag_loop",
        AnimState.DragEnd => "drag_end",
        AnimState.ThrowStart => "throw_start",
        AnimState.ThrowLoop => "throw_loop",
        AnimState.ThrowLand => "throw_land",
        AnimState.Happy => "happy",
        AnimState.Jump => "jump",
        AnimState.Motion => "motion",
        _ => "idle",
    };
}
