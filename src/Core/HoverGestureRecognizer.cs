/*
 * Push takes x samples with timestamps. The first sample sets an anchor, and moves smaller than
 * the jitter threshold are ignored. The first real move opens a timing window. Each direction
 * reversal that ends a stroke of at least AmplitudePx counts as one swing. On the third swing
 * inside the window, the gesture is reported and classified by average travel speed, then a
 * cooldown starts and the next sample re-anchors. NoteAbsent marks that the pointer left, and the
 * next Push starts over.
 */
namespace ObviZo.Core;

/// <summary>
/// Detects a small back-and-forth hand movement over the pet without needing a click.
/// Slower gestures are pets; faster gestures are tickles.
/// All positions are screen x pixels and timestamps are seconds.
/// </summary>
public sealed class HoverGestureRecognizer
{
    public const double AmplitudePx = 10;
    public const double WindowSeconds = 3.2;
    public const int SwingsNeeded = 3;
    public const double TicklePxPerSecond = 220;
    public const double CooldownSeconds = 1.2;
    public const double JitterPx = 1;
    public const double AbsentGraceSeconds = 0.35;
    public const double StationaryBreakSeconds = 1.0;

    private double _lastX = double.NaN;
    private int _dir;
    private double _strokeStart;
    private int _swings;
    private double _windowStart;
    private double _travel;
    private double _lastMotionTime = double.NaN;
    /// <summary>
    /// Starts at negative infinity, so the first Push is never in cooldown.
    /// </summary>
    private double _cooldownUntil = double.NegativeInfinity;
    private bool _armReset;
    private bool _tracking;
    private double _absentSince = double.NaN;

    /// <summary>
    /// The cooldown is not cleared, so it still holds across the pointer leaving and coming back.
    /// </summary>
    public void Reset()
    {
        _lastX = double.NaN;
        _dir = 0;
        _swings = 0;
        _travel = 0;
        _armReset = false;
        _tracking = false;
        _lastMotionTime = double.NaN;
        _absentSince = double.NaN;
    }

    public void NoteAbsent(double timeSeconds)
    {
        if (double.IsNaN(_absentSince))
        {
            _absentSince = timeSeconds;
        }
    }

    public HoverGestureKind Push(double x, double timeSeconds)
    {
        // Any absence, however short, discards partial progress on the next sample.
        if (!double.IsNaN(_absentSince))
        {
            Reset();
            _absentSince = double.NaN;
        }
        // Position is still tracked during cooldown, but the first sample after it only
        // re-anchors.
        if (timeSeconds < _cooldownUntil)
        {
            _lastX = x;
            _armReset = true;
            _tracking = false;
            return HoverGestureKind.None;
        }

        if (_armReset || double.IsNaN(_lastX))
        {
            Anchor(x);
            return HoverGestureKind.None;
        }

        var dx = x - _lastX;
        if (Math.Abs(dx) < JitterPx)
        {
            // More than a second without motion drops a partial gesture but keeps the last
            // position.
            if (_tracking && timeSeconds - _lastMotionTime > StationaryBreakSeconds)
            {
                _tracking = false;
                _dir = 0;
                _swings = 0;
                _travel = 0;
            }
            return HoverGestureKind.None;
        }

        // Once the window has expired, counting restarts from this move, including its direction.
        if (!_tracking || timeSeconds - _windowStart > WindowSeconds)
        {
            Begin(x, timeSeconds, dx);
            return HoverGestureKind.None;
        }

        _lastX = x;
        _lastMotionTime = timeSeconds;
        _travel += Math.Abs(dx);
        var step = dx > 0 ? 1 : -1;
        if (_dir == 0)
        {
            _dir = step;
            _strokeStart = x;
            return HoverGestureKind.None;
        }
        if (step == _dir)
        {
            return HoverGestureKind.None;
        }
        // A reversal after a stroke shorter than 10 px changes direction without counting a swing.
        if (Math.Abs(x - _strokeStart) >= AmplitudePx)
        {
            _swings++;
        }
        _dir = step;
        _strokeStart = x;

        if (_swings < SwingsNeeded)
        {
            return HoverGestureKind.None;
        }

        // Travel includes the move that opened the window. For example, 90 px over 0.3 s is 300
        // px/s, which is a Tickle; the same 90 px over 1 s is 90 px/s, which is a Pet.
        var elapsed = Math.Max(1e-3, timeSeconds - _windowStart);
        var speed = _travel / elapsed;
        _cooldownUntil = timeSeconds + CooldownSeconds;
        _armReset = true;
        _tracking = false;
        return speed > TicklePxPerSecond ? HoverGestureKind.Tickle : HoverGestureKind.Pet;
    }

    private void Anchor(double x)
    {
        _lastX = x;
        _dir = 0;
        _strokeStart = x;
        _swings = 0;
        _travel = 0;
        _tracking = false;
        _armReset = false;
        _lastMotionTime = double.NaN;
    }

    private void Begin(double x, double timeSeconds, double dx)
    {
        _windowStart = timeSeconds;
        _lastMotionTime = timeSeconds;
        _tracking = true;
        _travel = Math.Abs(dx);
        _lastX = x;
        _dir = dx > 0 ? 1 : -1;
        _strokeStart = x;
        _swings = 0;
        _armReset = false;
    }
}
