/*
 * Builds the transparent pet window and runs its sprite playback, engine events and HUD. The
 * constructor applies settings, places the window near the work area's bottom-right, subscribes to
 * engine events and starts timers: a 1 s HUD refresh, a 1 s tick for character, travel, fortune,
 * news and timed lines, a 32 ms hover poll, and the sprite timer. AdvanceFrame loops a clip or
 * holds its last frame and hands off to the next state through ScheduleTransition;
 * CancelPendingTransitions stops every pending hand-off. Engine handlers marshal their work
 * through Dispatcher.BeginInvoke.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Windows.Shapes;
using System.Windows.Media.Effects;
using ObviZo.Core;
using ObviZo.Database;
using ObviZo.UI;

namespace ObviZo
{
    /// <summary>
    /// Main desktop pet window — transparent, always-on-top.
    /// Split across partial-class files:
    ///   MainWindow.xaml.cs        — construction, frames, engine events, HUD
    ///   MainWindow.Fields.cs      — shared state
    ///   MainWindow.Interaction.cs — drag, throw, hover, click, wheel spin
    ///   MainWindow.Reactions.cs   — animation reactions, speech
    ///   MainWindow.Travel.cs      — travel, fortune and news bangs
    ///   MainWindow.Menus.cs       — context menus, debug commands
    /// </summary>
    public partial class MainWindow : Window
    {
        // ── Layout (code-synthesized character overlay position/scale) ──
        // Sit pose (ai_gomoku): 62% of the standard character box, so the
        // desk's background/grid/status text stay visible alongside the fox.
        // All companion poses anchored via one shared rule: feet at the bottom
        // of its source canvas (y=165) and horizontally centered there, same
        // as idle.
        private const double GomokuSitScale = 0.62;
        /// <summary>
        /// Side of the square the fox image fills at full scale, placed at CharacterBoxLeft and
        /// CharacterBoxTop in the canvas.
        /// </summary>
        private const double CharacterBox = 160;
        private const double CharacterBoxLeft = 5;
        private const double CharacterBoxTop = 5;
        /// <summary>
        /// 1000/6 ms, about 6 frames per second; restored when a spin ends or a clip other than the
        /// sit pose loads.
        /// </summary>
        private static readonly TimeSpan SpriteFrameInterval = TimeSpan.FromMilliseconds(166.66666666666666);

        // ── Fields ──
        private readonly DispatcherTimer _uiTimer;                  // 1 second UI refresh
        private readonly DispatcherTimer _idleTickTimer;            // 1s character.Tick() + travel/fortune/news + idle chatter
        private readonly DispatcherTimer _spriteTimer;              // ~6fps sprite frame advance
        private readonly Random _rng;
        private static readonly System.Windows.Media.Effects.DropShadowEffect _floatingShadow = CreateFloatingShadow();

        // Sprite frames of the current animation state.
        private List<BitmapImage> _activeFrames;
        private int _currentFrame;
        /// <summary>
        /// Reused across hand-offs; a state change or cancel stops it so a stale hold can't fire.
        /// </summary>
        private DispatcherTimer? _holdTimer; // hold on the last frame before returning to idle
        private bool _exitRequested;
        /// <summary>
        /// Next time a timed idle line is due.
        /// </summary>
        private DateTime _nextIdleChatter; // randomize quote cadence (15–45 min)
        private string _lastIdlePeriod;    // time-of-day period at the last tick
        private string _careFirstPeriodDay; // day of the first period change (journal care)
        private int _lastClockHour;
        private DateTime _lastTaskRemindCheck;
        private TravelPhase _travelPhase;   // set by ApplyTravel
        private string _fortuneAnnouncedDate;

        // Transform Groups for animations
        private TransformGroup _charTransform;
        private ScaleTransform _charScale;
        private RotateTransform _charRotate;
        private TranslateTransform _charTranslate;

        // ── The XAML file defines x:Name fields (generated as partial
        //    class in MainWindow.g.cs from the XAML). ──

        public MainWindow()
        {
            _rng = new Random();
            _activeFrames = new();
            // The first idle line comes two minutes after launch; later ones come 15 to 45 minutes
            // apart.
            _nextIdleChatter = DateTime.Now.AddMinutes(2);
            // Seeding the period and the hour now means the first tick doesn't count as a change.
            _lastIdlePeriod = TimeUtils.GetTimePeriod();
            _careFirstPeriodDay = "";
            _lastClockHour = DateTime.Now.Hour;
            // MinValue makes the first tick check task reminders at once.
            _lastTaskRemindCheck = DateTime.MinValue;
            // Empty means the first fortune bang after launch announces.
            _fortuneAnnouncedDate = "";
            // InitializeComponent must run before ApplyLocalizedChrome, which writes to XAML-named
            // elements.
            InitializeComponent();
            ApplyLocalizedChrome();

            // Apply opacity from settings
            try
            {
                // Opacity comes from settings; 0.95 is used if reading it throws.
                Opacity = App.Repo!.Settings.GetFloat("opacity");
            }
            catch { Opacity = 0.95; }
            Topmost = App.Repo!.Settings.GetBool("always_on_top");

            // Position: bottom-right of the work area
            var workArea = SystemParameters.WorkArea;
            // Places the window 30 units in from the work area's right and bottom edges, using the
            // XAML Width and Height.
            Left = workArea.Right - Width - 30;
            Top = workArea.Bottom - Height - 30;

            // Subscribe to engine events
            App.Engine!.OnMeritUpdated += OnMeritUpdated;
            App.Engine.OnLevelUp += OnLevelUp;
            App.Engine.OnMilestonesReached += OnMilestonesReached;
            App.Engine.OnWorkReaction += OnWorkReaction;
            App.Engine.OnStoryUnlocked += OnStoryUnlocked;
            App.Engine.OnDailyCapReached += OnDailyCapReached;
            App.CharacterManager!.OnFramesChanged += OnCharacterFramesChanged;

            // UI refresh timer (1 s) — display only.
            _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _uiTimer.Tick += (_, _) => RefreshDisplay();
            _uiTimer.Start();

            // Character.Tick() timer (1 s) — plus travel/fortune/news state,
            // idle chatter and task reminders.
            _idleTickTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _idleTickTimer.Tick += (_, _) =>
            {
                App.CharacterManager!.Tick();
                // Travel ticks before fortune so TickFortune sees the updated _travelPhase and
                // hides its bang while the fox is away.
                var phase = TickTravel();
                TickFortune();
                TickNews();
                // The fortune and news bangs are already updated; while away, all lines and task
                // reminders are skipped.
                if (phase == TravelPhase.Away) return;   // gone: no idle lines
                // Time-period change: greeting nudge, then a journal-care line or an idle line
                var nowPeriod = TimeUtils.GetTimePeriod();
                if (nowPeriod != _lastIdlePeriod)
                {
                    _lastIdlePeriod = nowPeriod;
                    TryChatGreet(nowPeriod);
                    _lastClockHour = DateTime.Now.Hour;
                    _nextIdleChatter = DateTime.Now.AddMinutes(15 + _rng.Next(0, 31));
                    var today = DateTime.Now.ToString("yyyy-MM-dd");
                    // firstToday is true only on the first period change of each calendar day in
                    // this run.
                    bool firstToday = _careFirstPeriodDay != today;
                    if (firstToday) _careFirstPeriodDay = today;
                    var care = JournalCareRuntime.TryTake(App.Repo!, CareSlot.Period, DateTime.Now, _rng.NextDouble(), firstToday);
                    if (!string.IsNullOrWhiteSpace(care))
                    {
                        ShowFloatingText(care, isQuote: true);
                        return;
                    }
                    // Without a care line, an idle line is shown if the character has one.
                    var idleLine = App.CharacterManager.GetDialogue("idle");
                    if (idleLine != null) ShowFloatingText(idleLine, isQuote: true);
                    return;
                }
                // Hour change: occasional clock line
                var hour = DateTime.Now.Hour;
                if (hour != _lastClockHour)
                {
                    _lastClockHour = hour;
                    // 35% chance of a clock line on each hour change.
                    if (_rng.NextDouble() < 0.35)
                    {
                        var clockLine = App.CharacterManager.GetDialogue("react_element_clock");
                        if (clockLine != null) ShowFloatingText(clockLine, isQuote: true);
                    }
                }
                // Lines come only while the fox is idle. The due time moves 15 to 45 minutes ahead
                // even when no line ends up shown.
                if (App.CharacterManager.State == AnimState.Idle && DateTime.Now >= _nextIdleChatter)
                {
                    _nextIdleChatter = DateTime.Now.AddMinutes(15 + _rng.Next(0, 31));
                    var portrait = UserPortrait.Get(App.Repo!.Settings);
                    var summary = App.Repo.Settings.Get("chat_summary:" + App.Engine!.ActiveCharacterId);
                    // An echo needs AI desk reactions turned on, a non-empty memory context from
                    // the portrait and chat summary, and MemoryEcho allowing one now.
                    bool echo = DeskAiReact.WantAi(App.Repo.Settings.Get("ai_server_url"), App.Repo.Settings.GetBool("ai_desk_react"), false)
                        && DeskAiReact.MemoryContext(portrait, summary, DeskAiReact.MemoryClip, null).Length > 0
                        && MemoryEcho.TryConsume(App.Repo.Settings, DateTime.Now, _rng.NextDouble());
                    if (echo)
                    {
                        DeskSpeak.Echo();
                    }
                    else
                    {
                        var care = JournalCareRuntime.TryTake(App.Repo, CareSlot.Idle, DateTime.Now, _rng.NextDouble(), false);
                        if (!string.IsNullOrWhiteSpace(care))
                        {
                            ShowFloatingText(care, isQuote: true);
                        }
                        else
                        {
                            // Otherwise there is a 10% chance of an element line, which falls back
                            // to an idle line when the character has none.
                            var lineType = _rng.NextDouble() < 0.1 ? "react_element" : "idle";
                            var line = App.CharacterManager.GetDialogue(lineType);
                            if (line == null && lineType != "idle")
                                line = App.CharacterManager.GetDialogue("idle");
                            if (line != null) ShowFloatingText(line, isQuote: true);
                        }
                    }
                }
                // Task reminders, checked once a minute
                if (DateTime.Now - _lastTaskRemindCheck >= TimeSpan.FromMinutes(1))
                {
                    // Reminders are checked at most once a minute and shown as quotes.
                    _lastTaskRemindCheck = DateTime.Now;
                    DeskTools.MaybeRemind(text => ShowFloatingText(text, isQuote: true), 2800);
                }
            };
            _idleTickTimer.Start();

            // Hover gesture recognizer polls the cursor (off the physics
            // timers on purpose); the window is always-on-top, so Enter/Leave
            // and MouseMove can't see the pet — test its bounds each tick.
            _hoverPoll = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(32) };
            // The hover poll runs on its own timer, separate from the physics and sprite timers.
            _hoverPoll.Tick += (_, _) => PollHoverGesture();
            _hoverPoll.Start();
            // Stopped on close so the poll no longer reads the cursor for a closed window.
            Closed += (_, _) => _hoverPoll?.Stop();

            // Initial greeting
            TryChatGreet(TimeUtils.GetTimePeriod());

            // ~6 fps sprite cycle.
            _spriteTimer = new DispatcherTimer { Interval = SpriteFrameInterval };
            // Created before LoadCurrentFrames, which sets its interval and starts it only when
            // frames exist.
            _spriteTimer.Tick += (_, _) => AdvanceFrame();

            // Initialize transform groups for animations
            InitTransforms();

            // Load the current animation's frames and apply refresh.
            LoadCurrentFrames();
            // An initial refresh and tick so the HUD and bangs are right before the first timer
            // tick.
            RefreshDisplay();
            TickTravel();
            TickFortune();
        }


        /// <summary>
        /// Initialize transform groups for smooth animations.
        /// </summary>
        private void InitTransforms()
        {
            // Create transform group
            _charScale = new ScaleTransform(1, 1);
            _charRotate = new RotateTransform(0);
            _charTranslate = new TranslateTransform(0, 0);

            // Order is scale, rotate, then translate. Reaction tweens animate each part
            // separately, and ClearTransformAnimations resets all three.
            _charTransform = new TransformGroup();
            _charTransform.Children.Add(_charScale);
            _charTransform.Children.Add(_charRotate);
            _charTransform.Children.Add(_charTranslate);

            CharacterImage.RenderTransform = _charTransform;
        }


        /// <summary>
        /// Loads the frames for the current animation state.
        /// </summary>
        private void LoadCurrentFrames()
        {
            var desired = App.CharacterManager!.State;
            // Only a real state change cancels the hold and clears the schedule flag; reloading
            // the same state leaves a pending hold running.
            if (desired != _lastLoadedState)
            {
                // An explicit state change supersedes a pending hold timer —
                // cancel it so it can't reassert the previous clip's next state.
                _holdTimer?.Stop();
                _transitionScheduled = false;
                _lastLoadedState = desired;
            }
            var frames = App.CharacterManager.CurrentFrames;
            // The frames are copied into a list, and playback restarts at frame 0 on every reload.
            _activeFrames = frames.ToList();
            _currentFrame = 0;

            // Gomoku sit plays slower
            if (desired == AnimState.Gomoku)
            {
                // The sit pose plays at 3 frames per second.
                _spriteTimer!.Interval = TimeSpan.FromSeconds(1.0 / 3.0);
            }
            else if (!_spinActive)
            {
                _spriteTimer!.Interval = SpriteFrameInterval;
            }

            FitCharacterBox(desired);

            // With frames, the first one shows and the timer starts; with none, the timer stops
            // and a placeholder circle is drawn.
            if (_activeFrames.Count > 0)
            {
                CharacterImage.Source = _activeFrames[0];
                CharacterImage.Visibility = Visibility.Visible;
                ClearPlaceholderEllipse();
                if (!_spriteTimer!.IsEnabled) _spriteTimer.Start();
            }
            else
            {
                // Placeholder for unavailable frames
                CharacterImage.Source = null;
                _spriteTimer!.Stop();
                DrawPlaceholderCharacter();
            }
        }

        private void OnCharacterFramesChanged()
        {
            // Queued on the dispatcher, so frames always load on the UI thread after the current
            // work.
            Dispatcher.BeginInvoke(LoadCurrentFrames);
        }

        /// <summary>
        /// Advances the sprite frame. Called by _spriteTimer.
        /// </summary>
        private void AdvanceFrame()
        {
            if (_activeFrames.Count == 0) return;

            // Reverse wheel spin plays the loop backwards
            if (_spinActive && _spinDirection < 0)
            {
                // Reverse spin wraps from frame 0 to the last frame.
                _currentFrame--;
                if (_currentFrame < 0) _currentFrame = _activeFrames.Count - 1;
                CharacterImage.Source = _activeFrames[_currentFrame];
                return;
            }

            _currentFrame++;
            if (_currentFrame >= _activeFrames.Count)
            {
                var current = App.CharacterManager!.State;
                var config = AnimConfig.Get(current);
                // Looping clips wrap to frame 0; other clips stay on their last frame.
                if (config.Loop)
                {
                    _currentFrame = 0;
                }
                else
                {
                    // For example, a 6-frame clip with a next state reaches index 6, is pinned to
                    // 5 and schedules the hand-off once; later ticks keep frame 5 until the state
                    // changes.
                    if (config.NextState.HasValue)
                    {
                        // Hold on the last frame and hand off to NextState
                        // (see ScheduleTransition).
                        _currentFrame = _activeFrames.Count - 1;
                        CharacterImage.Source = _activeFrames[_currentFrame];
                        if (!_transitionScheduled)
                        {
                            _transitionScheduled = true;
                            ScheduleTransition(config.NextState.Value);
                        }
                        return;
                    }
                    else
                    {
                        // Hold on last frame
                        _currentFrame = _activeFrames.Count - 1;
                    }
                }
            }
            CharacterImage.Source = _activeFrames[_currentFrame];
        }

        /// <summary>
        /// Back to idle after a 1.5 s hold (unless the state moved on meanwhile);
        /// any other next state is entered at once.
        /// </summary>
        private void ScheduleTransition(AnimState nextState)
        {
            _holdTimer?.Stop();
            // Only a return to Idle waits 1.5 s on the last frame; any other next state is entered
            // at once.
            var hold = nextState == AnimState.Idle ? TimeSpan.FromSeconds(1.5) : TimeSpan.Zero;
            if (hold == TimeSpan.Zero)
            {
                App.CharacterManager!.SetState(nextState);
                return;
            }
            _holdNextState = nextState;
            // The version captured here lets the hold apply only if no other state change happened
            // during the wait.
            _holdVersion = App.CharacterManager!.StateVersion;
            if (_holdTimer == null)
            {
                _holdTimer = new DispatcherTimer();
                _holdTimer.Tick += (_, _) =>
                {
                    _holdTimer!.Stop();
                    App.CharacterManager!.TrySetState(_holdVersion, _holdNextState);
                };
            }
            // The interval is set on every call because the timer is reused.
            _holdTimer.Interval = hold;
            _holdTimer.Start();
        }

        private void CancelPendingTransitions()
        {
            // Also cancels a spin, which resets ScaleX and the sprite interval.
            _holdTimer?.Stop();
            _transitionScheduled = false;
            _actionSequenceTimer?.Stop();
            StopPhysicsTimer();
            CancelSpin();
        }

        private void ClearTransformAnimations()
        {
            // The animations are removed first: while an animation owns a property, setting its
            // base value has no visible effect.
            _charScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _charScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _charRotate.BeginAnimation(RotateTransform.AngleProperty, null);
            _charTranslate.BeginAnimation(TranslateTransform.XProperty, null);
            _charTranslate.BeginAnimation(TranslateTransform.YProperty, null);
            _charScale.ScaleX = 1;
            _charScale.ScaleY = 1;
            _charRotate.Angle = 0;
            _charTranslate.X = 0;
            _charTranslate.Y = 0;
        }

        /// <summary>Tinted circle standing in for a character without frames.</summary>
        private void DrawPlaceholderCharacter()
        {
            ClearPlaceholderEllipse();
            // With no character row, no placeholder is drawn.
            var ch = App.Repo!.Characters.Get(App.Engine!.ActiveCharacterId);
            if (ch == null) return;

            // The tint is chosen by character type; unknown types are grey.
            Color tint = ch.Type switch
            {
                "female_cold" => Color.FromRgb(176, 196, 222),
                "female_sunny" => Color.FromRgb(255, 228, 181),
                "female_loli" => Color.FromRgb(255, 192, 203),
                "pet" => Color.FromRgb(255, 165, 0),
                _ => Colors.Gray,
            };

            var ellipse = new Ellipse
            {
                Name = "PlaceholderEllipse",
                Width = 120,
                Height = 120,
                Fill = new RadialGradientBrush
                {
                    GradientStops = new GradientStopCollection
                    {
                        new GradientStop(tint, 0),
                        new GradientStop(Color.FromArgb(96, tint.R, tint.G, tint.B), 1),
                    }
                },
                Stroke = Brushes.White,
                StrokeThickness = 2,
            };
            Canvas.SetLeft(ellipse, 25);
            Canvas.SetTop(ellipse, 25);
            // Inserted at index 0 so it draws beneath every other canvas child.
            CharacterCanvas.Children.Insert(0, ellipse);
        }

        private void ClearPlaceholderEllipse()
        {
            // The loop runs backwards so RemoveAt doesn't skip elements; every Ellipse is removed,
            // named or not.
            for (int i = CharacterCanvas.Children.Count - 1; i >= 0; i--)
            {
                if (CharacterCanvas.Children[i] is Ellipse)
                    CharacterCanvas.Children.RemoveAt(i);
            }
        }

        private void FitCharacterBox(AnimState state)
        {
            // The sit pose gives 160 × 0.62 = 99.2, left 5 + 30.4 = 35.4 and top 5 + 60.8 = 65.8,
            // so the bottom edge stays at 165, as at full scale.
            double scale = state == AnimState.Gomoku ? GomokuSitScale : 1;
            double size = CharacterBox * scale;
            CharacterImage.Width = size;
            CharacterImage.Height = size;
            Canvas.SetLeft(CharacterImage, CharacterBoxLeft + (CharacterBox - size) / 2);
            Canvas.SetTop(CharacterImage, CharacterBoxTop + CharacterBox - size);
        }

        // ─── Engine events ───

        private void OnMeritUpdated(Character ch, double gained)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // The gain shows to one decimal as a gold floater that is not a quote, then an
                // offer check runs.
                ShowFloatingText($"+{gained:F1}");
                RefreshDisplay();
                MaybeOfferTravel();
            }));
        }

        private void OnLevelUp(Character ch, int newRank)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                var rankName = I18n.RankName(newRank);
                ShowFloatingText("✨ " + rankName, isQuote: true);
                // The rank name is shown first; the rank lines are staggered after it and the
                // window bounces.
                SpeakRankDialogue(newRank);
                ReactBounce();
            }));
        }

        private void SpeakRankDialogue(int newRank)
        {
            var line = App.CharacterManager!.GetLevelUpDialogue(newRank);
            // The level-up line waits 1.5 s and the story notice 4.5 s after the rank quote.
            if (line != null) ShowFloatingText(line, isQuote: true, delayMs: 1500);
            if (App.CharacterManager.HasMainStoryAtRank(newRank))
                ShowFloatingText(I18n.T("story.main_unlocked"), isQuote: true, delayMs: 4500);
        }

        private void OnMilestonesReached(List<Milestone> milestones)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Only the first milestone in the list gets a popup; an empty list throws here.
                var first = milestones[0];
                var popup = new MilestonePopup(first.Threshold, first.RewardText, first.RewardCategory);
                popup.Show();
            }));
        }

        private void OnWorkReaction(string reactionType)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (_travelPhase == TravelPhase.Away) return;
                string? line = reactionType switch
                {
                    "react_keyboard" => App.CharacterManager!.GetWorkReaction(reactionType, "keyboard"),
                    "react_mouse" => App.CharacterManager!.GetWorkReaction(reactionType, "mouse_click"),
                    _ => App.CharacterManager!.GetDialogue(reactionType),
                };
                // A focus variant with no line falls back to plain react_focus.
                if (line == null && reactionType.StartsWith("react_focus"))
                    line = App.CharacterManager!.GetDialogue("react_focus");
                if (line != null) ShowFloatingText(line, isQuote: true);
            }));
        }

        private void OnStoryUnlocked(StoryNode node)
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowFloatingText(I18n.T("story.stored", ("title", node.Title)), isQuote: true);
            }));
        }

        /// <summary>Announce the daily cap once per day (also across restarts).</summary>
        private void OnDailyCapReached()
        {
            // The in-memory date is checked first, then the stored one, so a restart on the same
            // day doesn't announce again; the date is stored before the line is shown.
            var today = TimeUtils.Today();
            if (_dailyCapDate == today) return;
            _dailyCapDate = today;
            if (App.Repo!.Settings.Get("last_daily_cap_date") == today) return;
            App.Repo.Settings.Set("last_daily_cap_date", today);
            Dispatcher.BeginInvoke(new Action(() =>
            {
                ShowFloatingText(I18n.T("merit.cap.0"), isQuote: true);
            }));
        }

        // ─── HUD ───

        private void RefreshDisplay()
        {
            var ch = App.Repo!.Characters.Get(App.Engine!.ActiveCharacterId);
            if (ch == null) return;

            CharacterNameText.Text = I18n.CharacterDisplayName(ch.Id, ch.Name);
            MeritText.Text = I18n.T("hud.merit", ("n", ch.TotalMerit.ToString("F1")));
            // The rank is stored 0-based and shown 1-based; English uses "Lv.", other languages
            // the Chinese form.
            RankText.Text = I18n.Language == "en"
                ? $"Lv.{ch.CurrentRank + 1} · {I18n.RankName(ch.CurrentRank)}"
                : $"第{ch.CurrentRank + 1}级 · {I18n.RankName(ch.CurrentRank)}";
            // The affinity label is blank at level 0 or below.
            AffinityText.Text = ch.AffinityLevel > 0 ? $"♥ Lv.{ch.AffinityLevel}" : "";

            // If reading today's total fails, the previous progress text stays.
            try
            {
                double today = App.Repo.Merit.GetTodayTotal(ch.Id);
                DailyProgressText.Text = I18n.T("hud.today", ("cur", today.ToString("F1")),
                    ("cap", Database.Dao.MeritDao.DAILY_MERIT_CAP.ToString("F0")));
            }
            catch { }
        }

        private static DropShadowEffect CreateFloatingShadow()
        {
            var shadow = new DropShadowEffect
            {
                Color = Colors.Black,
                BlurRadius = 4,
                ShadowDepth = 1,
                Opacity = 0.8,
            };
            // Frozen so one shared shadow can serve every floater.
            shadow.Freeze();
            return shadow;
        }

        /// <summary>Morning / night greeting nudge for the chat.</summary>
        private static void TryChatGreet(string period)
        {
            // Morning periods map to "morning" and night periods to "night"; any other period
            // sends no nudge.
            string kind = period is "morning" or "late_morning" ? "morning"
                : period is "night" or "late_night" ? "night"
                : "";
            if (kind.Length == 0) return;
            ChatNudgeHost.Fire(ChatNudgeKind.Greet, kind);
        }
    }
}
