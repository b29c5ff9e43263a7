using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ObviZo.Core;
using ObviZo.UI;

namespace ObviZo
{
    /// <summary>Fox interactions: press-drag-throw, hover gestures, click zones and wheel spin.</summary>
    public partial class MainWindow
    {
        // Cursor position straight from the OS, in WPF logical units. Reading
        // e.GetPosition during a slow captured drag (window chasing the
        // cursor) returned stale/cached coords and the window lagged.
        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(out POINT lpPoint);
        /// <summary>
        /// Matches the layout of the Win32 POINT struct: two 32-bit ints, X first, in physical
        /// pixels.
        /// </summary>
        private struct POINT { public int X; public int Y; }

        private Point GetCursorLogical()
        {
            GetCursorPos(out POINT p);
            var source = PresentationSource.FromVisual(this);
            // Converts physical pixels to device-independent units. For example, at 150% scaling
            // M11 is 1.5, so pixel 1500 becomes 1000. Before the window has a presentation source,
            // the scale defaults to 1.
            double dpiScale = source?.CompositionTarget?.TransformToDevice.M11 ?? 1.0;
            return new Point(p.X / dpiScale, p.Y / dpiScale);
        }

        /// <summary>Walk up from src — a press on a bang dot must not also
        /// start the fox's drag.</summary>
        private static bool IsUnder(DependencyObject? src, DependencyObject ancestor)
        {
            // Also catches clicks on the bang's inner ellipse and "!" text, since OriginalSource
            // is the innermost element hit.
            for (var d = src; d != null; d = VisualTreeHelper.GetParent(d))
                if (ReferenceEquals(d, ancestor)) return true;
            return false;
        }

        // ─── Custom-Drag + "Throw into the air" physics ───

        private Point _pressWindowPos;     // window position at left-button press
        private Point _pressMousePos;      // cursor (logical) at left-button press
        private bool _isDragging;          // press + move ≥ 5px promotes to custom drag
        private bool _hasMovedSignificantly; // how movement/click is decided on mouse up
        private const double DRAG_THRESHOLD = 5;

        // Throw physics: last few mouse samples for velocity estimation
        private double _throwVx;           // velocity px/sec
        private double _throwVy;
        private Point _lastMousePos;
        private DateTime _lastDragTime;

        private DispatcherTimer? _physicsTimer;   // shared physics tick (throw/snap)
        private EventHandler? _physicsTickHandler;

        // Click sequence counter: rapid chain of 4 triggers a special "hit" action
        private int _clickCount;
        private DateTime _lastClickTime;
        private const double MULTI_CLICK_WINDOW = 1.5; // seconds to reset counter

        // Long-press detection for sleep reaction
        private DispatcherTimer? _longPressTimer;
        private bool _longPressTriggered;

        private void OnMouseLeftDown(object? sender, MouseButtonEventArgs e)
        {
            // Travel state: no hit zones, no drag.
            if (_travelPhase == TravelPhase.Away) { e.Handled = true; return; }
            // Don't start the fox's custom drag when the click lands on a
            // bang dot — its own MouseDown owns the gesture.
            if (e.OriginalSource is DependencyObject src
                && (ReferenceEquals(src, TravelBang) || IsUnder(src, TravelBang)
                    || ReferenceEquals(src, FortuneBang) || IsUnder(src, FortuneBang)
                    || ReferenceEquals(src, NewsBang) || IsUnder(src, NewsBang)))
                return;

            // Both press points are taken from the OS cursor, the same source the move handler
            // uses, so the drag delta starts at exactly zero.
            _pressMousePos = GetCursorLogical();
            _pressWindowPos = new Point(Left, Top);
            _isDragging = false;
            _hasMovedSignificantly = false;
            _longPressTriggered = false;
            _throwVx = 0; _throwVy = 0;
            _lastMousePos = _pressMousePos;
            _lastDragTime = DateTime.Now;
            // A new press stops any throw or snap in progress, so the window can be caught
            // mid-flight.
            StopPhysicsTimer();

            // While a board game keeps the fox seated: capture for the drag,
            // but no long-press reaction.
            if (KeepGomokuSit())
            {
                // During the sit pose the press still captures the mouse for a plain drag, but it
                // skips the long-press timer; the release then just snaps the window back.
                Mouse.Capture(this);
                _hover.Reset();
                return;
            }

            // Start long-press timer (sleep after 1 second hold)
            if (_longPressTimer == null)
            {
                // One long-press timer is reused. Its tick only sleeps the fox if the button is
                // still down and the press never became a drag.
                _longPressTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _longPressTimer.Tick += (_, _) =>
                {
                    _longPressTimer!.Stop();
                    if (!_hasMovedSignificantly && Mouse.LeftButton == MouseButtonState.Pressed)
                    {
                        _longPressTriggered = true;
                        ReactSleep();
                    }
                };
            }
            else
            {
                // Restarting resets the one-second countdown for this press.
                _longPressTimer.Stop();
            }
            _longPressTimer.Start();

            Mouse.Capture(this);
            _hover.Reset();   // a press-drag is not a pet
        }

        private void OnMouseMove(object? sender, MouseEventArgs e)
        {
            if (Mouse.LeftButton != MouseButtonState.Pressed) return;
            // Only presses captured by OnMouseLeftDown move the window; presses that began on a
            // bang are ignored.
            if (!IsMouseCaptured) return;

            var mouse = GetCursorLogical();
            double dx = mouse.X - _pressMousePos.X;
            double dy = mouse.Y - _pressMousePos.Y;

            // Promote to custom drag once movement exceeds threshold
            if (!_hasMovedSignificantly && Math.Sqrt(dx * dx + dy * dy) > DRAG_THRESHOLD)
            {
                _hasMovedSignificantly = true;
                _isDragging = true;
                _longPressTimer?.Stop();
                if (!KeepGomokuSit())
                {
                    // Play drag_start; without such a clip, reset the transforms.
                    CancelPendingTransitions();
                    // PlayReaction returns false when the character has no such clip; in that case
                    // any tween left behind is cleared instead.
                    if (!App.CharacterManager!.PlayReaction(AnimState.DragStart))
                        ClearTransformAnimations();
                    SpeakReaction("drag");
                }
            }

            if (_isDragging)
            {
                // Window follows cursor with zero delta (1:1, no smoothing).
                // Per-frame vs start position — incremental accumulation would
                // compound frame-update jitter into a growing lag.
                Left = _pressWindowPos.X + dx;
                Top = _pressWindowPos.Y + dy;

                // Velocity estimation: difference between sampling points inside window (more stable)
                var now = DateTime.Now;
                double dt = (now - _lastDragTime).TotalSeconds;
                // Velocity is only resampled after more than 5 ms have passed, which avoids huge
                // values from near-zero time steps. Only the latest interval counts, so the
                // release speed reflects the final flick.
                if (dt > 0.005)
                {
                    _throwVx = (mouse.X - _lastMousePos.X) / dt;
                    _throwVy = (mouse.Y - _lastMousePos.Y) / dt;
                    _lastMousePos = mouse;
                    _lastDragTime = now;
                }
            }
        }

        private void OnMouseLeftUp(object? sender, MouseButtonEventArgs e)
        {
            // Capture is released before any reaction runs, so the next move event cannot be taken
            // as a drag.
            if (IsMouseCaptured) Mouse.Capture(null);
            _longPressTimer?.Stop();

            if (_isDragging)
            {
                // For example, a 20-unit flick over 10 ms gives 2000 units/s, above the 1500 throw
                // threshold. A release more than 0.1 s after the last sample, with the cursor held
                // still, is measured over that rest, so it does not throw at the earlier speed.
                var upMouse = GetCursorLogical();
                double upDt = (DateTime.Now - _lastDragTime).TotalSeconds;
                if (upDt > 0.1)
                {
                    _throwVx = (upMouse.X - _lastMousePos.X) / upDt;
                    _throwVy = (upMouse.Y - _lastMousePos.Y) / upDt;
                }
                double speed = Math.Sqrt(_throwVx * _throwVx + _throwVy * _throwVy);

                if (KeepGomokuSit())
                {
                    // no throw action: just settle at rest on screen, sit intact
                    SnapToWorkArea();
                }
                else if (speed > 1500) // fast release: throw
                {
                    StartThrowPhysics();
                }
                else
                {
                    // Not thrown: play drag_end and settle inside the work area.
                    CancelPendingTransitions();
                    App.CharacterManager!.PlayReaction(AnimState.DragEnd);
                    SnapToWorkArea();
                    try { InteractionLogger.Touch(App.Repo!); } catch { }
                }
            }
            else if (!_longPressTriggered && !KeepGomokuSit())
            {
                // Single-click counter (4 consecutive clicks trigger "hit" animation)
                var now = DateTime.Now;
                // Clicks less than 1.5 s apart chain. The fourth in a row becomes a hit and resets
                // the count, while the earlier ones squish.
                if ((now - _lastClickTime).TotalSeconds < MULTI_CLICK_WINDOW)
                    _clickCount++;
                else
                    _clickCount = 1;
                _lastClickTime = now;

                if (_clickCount >= 4)
                {
                    _clickCount = 0;
                    ReactHit();
                }
                else
                {
                    ReactSquish(ClickPart());
                }
            }

            // Both drag flags are cleared on every release, including after a sit-pose snap or a
            // long press.
            _isDragging = false;
            _hasMovedSignificantly = false;
        }

        /// <summary>Poll-based, not Enter/Leave-based, on purpose: the window
        /// is always-on-top, so Enter/Leave can't track a hover over the fox.
        /// Runs on the 32ms hover timer; gesture state resets whenever the
        /// cursor leaves the window bounds.</summary>
        private void PollHoverGesture()
        {
            if (KeepGomokuSit()) return;
            // A held button resets the gesture, so a drag never reads as a pet or tickle.
            if (!IsVisible || Mouse.LeftButton == MouseButtonState.Pressed)
            {
                _hover.Reset();
                return;
            }
            // Timestamps in seconds since the Unix epoch feed the recognizer's timing.
            double now = DateTime.UtcNow.Subtract(DateTime.UnixEpoch).TotalSeconds;
            if (!TryWindowLocalX(out double x))
            {
                // Leaving the window is reported with its time, which ends any gesture in
                // progress.
                _hover.NoteAbsent(now);
                return;
            }
            switch (_hover.Push(x, now))
            {
                case HoverGestureKind.Tickle: ReactTickle(); break;
                case HoverGestureKind.Pet: ReactPet(); break;
            }
        }

        /// <summary>Cursor x relative to the pet window (bounds from the
        /// window's actual size); false when off the window.</summary>
        private bool TryWindowLocalX(out double x)
        {
            x = 0;
            var screen = GetCursorLogical();
            // Before layout, ActualWidth and ActualHeight are 0, so the declared size is used
            // instead.
            double w = ActualWidth > 0 ? ActualWidth : Width;
            double h = ActualHeight > 0 ? ActualHeight : Height;
            if (w <= 0 || h <= 0) return false;
            // The right and bottom edges are exclusive, so x ranges from 0 up to, but not
            // including, the width.
            if (screen.X < Left || screen.Y < Top || screen.X >= Left + w || screen.Y >= Top + h)
                return false;
            x = screen.X - Left;
            return true;
        }

        /// <summary>Which part of the fox a still click landed on —
        /// classified on the art bounds.</summary>
        private FoxClickPart ClickPart()
        {
            try
            {
                // The click position is relative to the image, so the zones follow the scaled and
                // shifted art rather than the window.
                var p = Mouse.GetPosition(CharacterImage);
                return FoxClickZone.Classify(p.X, p.Y, CharacterImage.ActualWidth, CharacterImage.ActualHeight);
            }
            catch { return FoxClickPart.Body; }
        }

        // --- Mouse wheel: spin, slow down naturally ---

        private void OnMouseWheel(object? sender, MouseWheelEventArgs e)
        {
            if (KeepGomokuSit()) { e.Handled = true; return; }
            // Each wheel notch is worth 120 delta. Any positive delta spins forward and anything
            // else spins backward.
            int dir = e.Delta > 0 ? 1 : -1;
            // A reversal mid-spin sheds most of the speed (the loop then plays
            // backwards); each notch adds speed, capped at 40 fps.
            if (_spinActive && dir != _spinDirection)
                _spinSpeed = Math.Max(_spinSpeed * 0.3, 0);
            _spinDirection = dir;
            // Worked example: one notch from rest adds 4 fps. At 20 fps, one notch adds 4 + 6 =
            // 10, giving 30 fps. The total is capped at 40, which is a 25 ms frame.
            double added = Math.Abs(e.Delta) / 120.0 * (4 + _spinSpeed * 0.3);
            _spinSpeed = Math.Min(_spinSpeed + added, 40.0);
            if (!_spinActive) BeginSpin();
            // At 1 fps or slower, the interval keeps its current value.
            if (_spinSpeed > 1)
                _spriteTimer!.Interval = TimeSpan.FromMilliseconds(1000.0 / _spinSpeed);
            EnsureSpinDecay();
            // Restarting the decay timer here resets its phase, so each notch gets a full 50 ms
            // before the first slowdown.
            _spinDecay!.Stop(); _spinDecay.Start();
            e.Handled = true;
        }

        /// <summary>Menu-started spin (forward direction).</summary>
        private void StartSpin(double initialSpeed)
        {
            if (KeepGomokuSit()) return;
            _spinDirection = 1;
            if (!_spinActive) BeginSpin();
            // A menu start replaces the current speed instead of adding to it; for example, 14
            // gives about a 71 ms frame.
            _spinSpeed = Math.Min(initialSpeed, 40.0);
            if (_spinSpeed > 1)
                _spriteTimer!.Interval = TimeSpan.FromMilliseconds(1000.0 / _spinSpeed);
            EnsureSpinDecay();
            _spinDecay!.Stop(); _spinDecay.Start();
        }

        private void BeginSpin()
        {
            if (KeepGomokuSit()) return;
            // Clears pending hand-offs, but unlike CancelPendingTransitions does not call
            // CancelSpin, which would reset the flag that is set just below.
            _holdTimer?.Stop();
            _transitionScheduled = false;
            _actionSequenceTimer?.Stop();
            StopPhysicsTimer();
            _spinActive = true;
            // The spin is a sprite clip. If it played, leftover tweens are cleared; if not, the
            // spin only changes the sprite rate.
            if (App.CharacterManager!.PlayReaction(AnimState.Spin))
                ClearTransformAnimations();
            SpeakReaction("spin");
        }

        /// <summary>Spin slows by 8% every 50 ms; below 2 fps it stops and
        /// the fox returns to idle.</summary>
        private void EnsureSpinDecay()
        {
            if (_spinDecay != null) return;
            _spinDecay = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
            _spinDecay.Tick += (_, _) =>
            {
                // 8% off every 50 ms: speed falls from 40 to 2 fps in about 36 ticks, roughly 1.8
                // s.
                _spinSpeed *= 0.92;
                if (_spinSpeed < 2)
                {
                    // The fox is only forced back to idle if it is still in the spin clip; any
                    // other reaction that replaced the spin is left alone.
                    bool wasSpinning = App.CharacterManager!.State == AnimState.Spin;
                    CancelSpin();
                    if (wasSpinning) App.CharacterManager.SetState(AnimState.Idle);
                }
                else if (_spinActive && App.CharacterManager!.State == AnimState.Spin)
                {
                    _spriteTimer!.Interval = TimeSpan.FromMilliseconds(1000.0 / _spinSpeed);
                }
            };
        }

        private void CancelSpin()
        {
            _spinDecay?.Stop();
            _spinActive = false;
            _spinSpeed = 0;
            _spinDirection = 1;
            // Resets any horizontal scale a spin may have left behind.
            _charScale.ScaleX = 1;
            // The sprite rate goes back to the state's own default: 3 fps for the sit pose, 6 fps
            // otherwise.
            _spriteTimer!.Interval = App.CharacterManager!.State == AnimState.Gomoku
                ? TimeSpan.FromSeconds(1.0 / 3.0)
                : SpriteFrameInterval;
        }

        /// <summary>A board game is open and the fox sits at it: input leaves the pose alone.</summary>
        private bool KeepGomokuSit()
        {
            // Both an open board-game window and the current sit state are required. The sit pose
            // alone, with no game open, still reacts to input.
            return (GomokuGame.IsOpen || DoudizhuGame.IsOpen)
                && App.CharacterManager!.State == AnimState.Gomoku;
        }

        // --- Shared physics timer (throw/snap) ---
        // One shared timer: each call swaps in the new tick handler instead
        // of allocating a fresh DispatcherTimer, so handlers can't stack up
        // after successive calls.
        private void StartPhysicsTimer(EventHandler handler)
        {
            if (_physicsTimer == null)
            {
                // A tick of 16 ms is about 60 Hz. The throw and snap steps assume this fixed time
                // step rather than measuring it.
                _physicsTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
            }
            else
            {
                _physicsTimer.Stop();
                if (_physicsTickHandler != null)
                    _physicsTimer.Tick -= _physicsTickHandler;
            }
            _physicsTickHandler = handler;
            _physicsTimer.Tick += _physicsTickHandler;
            _physicsTimer.Start();
        }

        private void StopPhysicsTimer()
        {
            _physicsTimer?.Stop();
        }

        // ─── Shared physics helpers for throw & snap ───

        /// <summary>
        /// Clamps window position to let it rest on work area, with ease-out animation.
        /// </summary>
        private void SnapToWorkArea()
        {
            var workArea = SystemParameters.WorkArea;
            // The window is clamped fully inside the work area. For example, a window hanging 50
            // units past the right edge targets Right − Width.
            double targetLeft = Math.Max(workArea.Left, Math.Min(Left, workArea.Right - Width));
            double targetTop = Math.Max(workArea.Top, Math.Min(Top, workArea.Bottom - Height));
            // Already within a unit of the target on both axes means nothing to animate.
            if (Math.Abs(targetLeft - Left) < 1 && Math.Abs(targetTop - Top) < 1) return;

            double startLeft = Left, startTop = Top;
            double elapsed = 0;
            StartPhysicsTimer((_, _) =>
            {
                // Time advances by a fixed 16 ms per tick; a late tick does not speed up the
                // animation.
                elapsed += 0.016;
                double t = Math.Min(elapsed / 0.3, 1.0);
                // A cubic ease-out over 0.3 s, about 19 ticks: the move covers most of the
                // distance early and slows toward the target.
                double ease = 1 - Math.Pow(1 - t, 3);
                Left = startLeft + (targetLeft - startLeft) * ease;
                Top = startTop + (targetTop - startTop) * ease;
                if (t >= 1.0) StopPhysicsTimer();
            });
        }

        /// <summary>
        /// Throw physics: the window coasts at the release velocity, slowed by
        /// friction, bouncing off the work-area edges.
        /// </summary>
        private void StartThrowPhysics()
        {
            if (KeepGomokuSit()) return;
            // Preempts in-flight transitions and plays throw_start; without
            // such a clip the throw is pure window movement.
            CancelPendingTransitions();
            SpeakReaction("throw");
            App.Sound?.Play("levelup");   // launch sound
            if (!App.CharacterManager!.PlayReaction(AnimState.ThrowStart))
                ClearTransformAnimations();

            var workArea = SystemParameters.WorkArea;
            // Ensure inside work area before throwing (avoid leaving off-screen).
            Left = Math.Max(workArea.Left, Math.Min(Left, workArea.Right - Width));
            Top = Math.Max(workArea.Top, Math.Min(Top, workArea.Bottom - Height));

            StartPhysicsTimer((_, _) =>
            {
                double dt = 0.016;
                double nextLeft = Left + _throwVx * dt;
                double nextTop = Top + _throwVy * dt;

                // Each wall bounce reverses that axis and keeps 60% of its speed.
                if (nextLeft < workArea.Left) { nextLeft = workArea.Left; _throwVx = -_throwVx * 0.6; }
                if (nextLeft + Width > workArea.Right) { nextLeft = workArea.Right - Width; _throwVx = -_throwVx * 0.6; }
                if (nextTop < workArea.Top) { nextTop = workArea.Top; _throwVy = -_throwVy * 0.6; }
                if (nextTop + Height > workArea.Bottom) { nextTop = workArea.Bottom - Height; _throwVy = -_throwVy * 0.6; }

                Left = nextLeft;
                Top = nextTop;

                // Friction decay (4% per tick)
                _throwVx *= 0.96;
                _throwVy *= 0.96;

                // Velocity approaches zero → stop physics (land)
                if (Math.Abs(_throwVx) < 5 && Math.Abs(_throwVy) < 5)
                {
                    StopPhysicsTimer();
                    // Land with throw_land if still in the throw clip.
                    var state = App.CharacterManager.State;
                    // throw_land only plays if nothing else has taken over during the flight.
                    if (state == AnimState.ThrowStart || state == AnimState.ThrowLoop)
                        App.CharacterManager.PlayReaction(AnimState.ThrowLand);
                }
            });
        }
    }
}
