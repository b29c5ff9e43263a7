using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using ObviZo.Core;
using ObviZo.Database;
using ObviZo.UI;

namespace ObviZo
{
    /// <summary>Animation reactions and speech.</summary>
    public partial class MainWindow
    {
        /// <summary>Menu-driven action: play startState, then move on to endState after loopMs.</summary>
        private void PlayActionSequence(AnimState startState, AnimState endState, int loopMs, string reactKey)
        {
            if (KeepGomokuSit()) return;
            CancelPendingTransitions();
            if (!App.CharacterManager!.PlayReaction(startState))
                ClearTransformAnimations();
            SpeakReaction(reactKey);

            // After loopMs, switch to endState unless the state changed meanwhile.
            var loopState = AnimConfig.Get(startState).NextState;

            // One action timer at a time: a new action stops the previous timer before replacing
            // it.
            _actionSequenceTimer?.Stop();
            _actionSequenceTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(loopMs) };
            _actionSequenceTimer.Tick += (_, _) =>
            {
                _actionSequenceTimer!.Stop();
                var cur = App.CharacterManager.State;
                // endState is only forced if the fox is still in the action; a newer reaction or a
                // return to idle stays as it is.
                if (cur == startState || cur == loopState)
                    App.CharacterManager.SetState(endState);
                // Otherwise (state has changed midway) don't force back to endState.
            };
            _actionSequenceTimer.Start();
        }

        private void ReactSquish(FoxClickPart part = FoxClickPart.Body)
        {
            if (KeepGomokuSit()) return;
            CancelPendingTransitions();
            // Sprite clip played: drop any tween; otherwise squash-and-stretch tween.
            if (App.CharacterManager!.PlayReaction(AnimState.Squish))
                ClearTransformAnimations();
            else
            {
                // Compression (0.7) → recovery overshoot (1.1) → settle 1.
                var squishAnim = new DoubleAnimationUsingKeyFrames();
                // ScaleY drops to 0.7 while ScaleX widens to 1.25 over the same 80 ms, then both
                // overshoot the other way before settling at 1 by 260 ms.
                squishAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                squishAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0.7, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
                squishAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));
                squishAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260))));

                var scaleXAnim = new DoubleAnimationUsingKeyFrames();
                scaleXAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                scaleXAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1.25, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(80))));
                scaleXAnim.KeyFrames.Add(new EasingDoubleKeyFrame(0.95, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180))));
                scaleXAnim.KeyFrames.Add(new EasingDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(260))));

                _charScale!.BeginAnimation(ScaleTransform.ScaleYProperty, squishAnim);
                _charScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnim);
            }

            App.Sound?.PlayMouseClick();
            SpeakReaction(part switch { FoxClickPart.Head => "head", FoxClickPart.Tail => "tail", _ => "squish" });
            // Clicks, tickles and pets each add 2 interaction points; a hit subtracts 1.
            App.CharacterManager!.OnInteraction(+2);
        }

        private void ReactHit()
        {
            if (KeepGomokuSit()) return;
            CancelPendingTransitions();
            // Sprite clip played: drop any tween; otherwise shake + tilt tween.
            if (App.CharacterManager!.PlayReaction(AnimState.Hit))
                ClearTransformAnimations();
            else
            {
                // Horizontal shake (angry feel) — 8 oscillations damped 10px→0
                var shakeAnim = new DoubleAnimationUsingKeyFrames();
                for (int i = 0; i < 8; i++)
                {
                    var ts = TimeSpan.FromMilliseconds(i * 50);
                    // Worked numbers: frame 0 is at −10, frame 1 at +8.75, and frame 7 at +1.25,
                    // alternating and shrinking linearly. The shake rests at 0 by 450 ms.
                    double flip = (i % 2 == 0 ? -10 : 10) * (1 - i / 8.0);
                    shakeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(flip, KeyTime.FromTimeSpan(ts)));
                }
                shakeAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(450))));
                _charTranslate!.BeginAnimation(TranslateTransform.XProperty, shakeAnim);

                // A touch of tilt
                var tiltAnim = new DoubleAnimationUsingKeyFrames();
                tiltAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                tiltAnim.KeyFrames.Add(new LinearDoubleKeyFrame(-15, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(100))));
                tiltAnim.KeyFrames.Add(new LinearDoubleKeyFrame(15, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
                tiltAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(450))));
                _charRotate!.BeginAnimation(RotateTransform.AngleProperty, tiltAnim);
            }
            SpeakReaction("hit");
            App.CharacterManager!.OnInteraction(-1);
        }

        private void ReactSleep()
        {
            if (KeepGomokuSit()) return;
            CancelPendingTransitions();
            // Sprite clip played: drop any tween; otherwise breathe scale + nod tween.
            if (App.CharacterManager!.PlayReaction(AnimState.Sleep))
                ClearTransformAnimations();
            else
            {
                // The breathe tween runs once, 400 ms down and 400 ms back, with no repeat.
                var breatheAnim = new DoubleAnimation(1, 0.92, TimeSpan.FromMilliseconds(400))
                { AutoReverse = true, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
                var nodAnim = new DoubleAnimation(0, -8, TimeSpan.FromMilliseconds(400));
                _charScale!.BeginAnimation(ScaleTransform.ScaleXProperty, breatheAnim);
                _charScale.BeginAnimation(ScaleTransform.ScaleYProperty, breatheAnim);
                _charRotate!.BeginAnimation(RotateTransform.AngleProperty, nodAnim);
            }
            SpeakReaction("sleep");
            App.Sound?.PlayMouseClick();
            // long-press drowsy pose gives no affinity.
        }

        private void ReactTickle()
        {
            if (KeepGomokuSit()) return;
            CancelPendingTransitions();
            // Sprite clip played: drop any tween; otherwise micro-wiggle tween.
            if (App.CharacterManager!.PlayReaction(AnimState.Tickle))
                ClearTransformAnimations();
            else
            {
                // Horizontal micro-wiggle approx 12 oscillations × peaks ±4px.
                var microAnim = new DoubleAnimationUsingKeyFrames();
                for (int i = 0; i < 12; i++)
                {
                    var ts = TimeSpan.FromMilliseconds(i * 40);
                    double flip = (i % 2 == 0 ? -4 : 4);
                    microAnim.KeyFrames.Add(new LinearDoubleKeyFrame(flip, KeyTime.FromTimeSpan(ts)));
                }
                // Twelve keyframes, 40 ms apart, alternate between −4 and +4; the wiggle settles
                // at 0 by 540 ms.
                microAnim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(540))));
                _charTranslate!.BeginAnimation(TranslateTransform.XProperty, microAnim);
            }
            SpeakReaction("tickle");
            App.CharacterManager!.OnInteraction(+2);
        }

        private void ReactPet()
        {
            if (KeepGomokuSit()) return;
            CancelPendingTransitions();
            // Sprite clip played: drop any tween; otherwise a single 8px bounce.
            if (App.CharacterManager!.PlayReaction(AnimState.Pet))
                ClearTransformAnimations();
            else
            {
                // Rises 8 units in 200 ms and comes back down in another 200 ms.
                var petAnim = new DoubleAnimation(0, -8, TimeSpan.FromMilliseconds(200))
                { AutoReverse = true, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
                _charTranslate!.BeginAnimation(TranslateTransform.YProperty, petAnim);
            }
            SpeakReaction("pet");
            App.CharacterManager!.OnInteraction(+2);
            try { InteractionLogger.Touch(App.Repo!); } catch { }   // last-contact clock
        }

        /// <summary>
        /// Small bounce effect on character window when level up.
        /// </summary>
        private void ReactBounce()
        {
            var animation = new DoubleAnimationUsingKeyFrames();

            // Bounce up 25px, then land with a bounce ease
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            // Rises 25 units in 180 ms, then drops back over the next 180 ms with two bounces.
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(-25, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(180)),
                new CubicEase { EasingMode = EasingMode.EaseOut }));
            animation.KeyFrames.Add(new EasingDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(360)),
                new BounceEase { EasingMode = EasingMode.EaseOut, Bounces = 2 }));

            _charTranslate!.BeginAnimation(TranslateTransform.YProperty, animation);
        }

        // ─── Floating text (quotes / ±功德) ───

        private const int MAX_FLOATING_TEXTS = 10;

        // Quotes go to the speech bubble; FloatingTextCanvas carries the
        // +功德 floaters.
        private UI.SpeechBubble? _speechBubble;

        /// <summary>
        /// Displays floating text because of merit gains or quote character.
        /// </summary>
        public void ShowFloatingText(string text, bool isQuote = false,
            int delayMs = 0, bool interrupt = false)
        {
            // Blank text is dropped before any setting read.
            if (string.IsNullOrWhiteSpace(text)) return;
            if (isQuote && _travelPhase == TravelPhase.Away) return; // gone
            // With floating text switched off, both quotes and merit gains are silent.
            if (!App.Repo!.Settings.GetBool("show_floating_text")) return; // off → silence

            // Apply the user's form of address before display.
            text = UserProfile.LockUserAddress(text);

            // Quote → speech bubble, shown for a length-scaled 5–10 s.
            if (isQuote)
            {
                // Each character adds 200 ms, within 5 to 10 s; for example, a 30-character line
                // shows for 6 s.
                int duration = Math.Clamp(text.Length * 200, 5000, 10000);
                // One speech bubble is created lazily and reused for every quote.
                _speechBubble ??= new SpeechBubble();
                _speechBubble.ShowQuote(this, text, duration, delayMs, interrupt);
                return;   // floating canvas stays the +功德 channel
            }

            // Cap concurrent floaters (oldest first) so an event storm
            // can't pile up.
            while (FloatingTextCanvas.Children.Count >= MAX_FLOATING_TEXTS)
                FloatingTextCanvas.Children.RemoveAt(0);

            var tb = new TextBlock
            {
                Text = text,
                FontFamily = UI.UiTheme.Current,
                FontSize = isQuote ? 11 : 16,
                FontWeight = FontWeights.Bold,
                Foreground = isQuote
                    ? new SolidColorBrush(Color.FromRgb(255, 255, 255))
                    : new SolidColorBrush(Color.FromRgb(255, 215, 0)),
                Effect = _floatingShadow,
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 260,
                Opacity = 0,
                Tag = isQuote ? "quote" : null,
            };

            // 功德 text stays near the character's left
            double startX = isQuote ? 5 : 48 + _rng.Next(-8, 9);
            double startY = isQuote ? 10 : 50 + _rng.Next(-10, 10);

            Canvas.SetLeft(tb, startX);
            Canvas.SetTop(tb, startY);
            FloatingTextCanvas.Children.Add(tb);

            // 功德 text holds ~1.5s
            int holdMs = isQuote ? Math.Clamp(text.Length * 200, 5000, 10000) : 1500;

            // Clickable with a hand cursor: a click clears the floater at once.
            tb.IsHitTestVisible = true;
            tb.Cursor = System.Windows.Input.Cursors.Hand;
            // The handler is attached to this floater only, so a click does not reach the window's
            // squish logic.
            tb.MouseLeftButtonDown += (_, e) =>
            {
                // Removing the animation before the element means its Completed handler no longer
                // matters; Remove on a missing child does nothing.
                tb.BeginAnimation(UIElement.OpacityProperty, null);
                FloatingTextCanvas.Children.Remove(tb);
                e.Handled = true;   // don't turn the click into a "squish"
            };

            // Animation: fade in → persist → fade out → remove
            var anim = new DoubleAnimationUsingKeyFrames { BeginTime = TimeSpan.FromMilliseconds(delayMs) };
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200 + holdMs))));
            anim.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(200 + holdMs + 600))));
            anim.Completed += (_, _) => FloatingTextCanvas.Children.Remove(tb);

            tb.BeginAnimation(UIElement.OpacityProperty, anim);
        }

        private void SpeakReaction(string reactType)
        {
            var charId = App.Engine!.ActiveCharacterId;
            // Prefer dialogue lines from the database; fall back to hardcoded.
            string? lineType = reactType switch
            {
                "squish" => "react_click",
                "head" => "react_click_head",
                "tail" => "react_click_tail",
                "throw" => "react_click",
                "hit" => "react_click",
                "tickle" => "react_click",
                "pet" => "react_pet",
                "sleep" => "react_click",
                "spin" => "react_click",
                "drag" => "react_drag",
                _ => null,
            };
            if (lineType != null)
            {
                // Quote data wins. The hardcoded pool is used only for keys with no mapped line
                // type or no line available.
                var mappedLine = App.CharacterManager!.GetDialogue(lineType);
                if (mappedLine != null) { ShowFloatingText(mappedLine, isQuote: true); return; }
            }
            // Hardcoded fallback per character
            if (!I18n.IsSimplified(I18n.Language)) return; // hardcoded per-character fallback lines are Simplified-only by design — English gets silence, never Chinese.
            // Characters without a hardcoded table and keys without entries stay silent.
            if (!_reactLines.TryGetValue(charId, out var charLines)) return;
            if (!charLines.TryGetValue(reactType, out var choices) || choices.Length == 0) return;
            var line = choices[_rng.Next(choices.Length)];
            ShowFloatingText(line, isQuote: true);
        }

        /// <summary>Window chrome text, localized once at startup; the HUD
        /// text is set by RefreshDisplay.</summary>
        private void ApplyLocalizedChrome()
        {
            Title = I18n.T("app.title");
            AwayHint.Text = I18n.T("away.hint");
            TravelBang.ToolTip = I18n.T("travel.bang_tip");
            FortuneBang.ToolTip = I18n.T("fortune.bang_tip");
        }
    }
}
