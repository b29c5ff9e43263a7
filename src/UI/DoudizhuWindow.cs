/*
 * Runs one Doudizhu round at a time in a borderless, always-on-top WPF window: the player sits
 * against the Fox and Puppet seats and plays through a DoudizhuRound model. Player buttons and AI
 * timer ticks both change the round and then go through AfterAction. AfterAction either schedules
 * a redeal when bidding collapses, settles the game through Finish, or repaints and arms the next
 * AI timer. Every pending timer closure captures _gameId, so a restart, redeal or close turns any
 * stale tick into a no-op. Difficulty can be picked at any time but is copied into _dealDifficulty
 * only at NewDeal. Each painting method rebuilds its part of the table from the round's current
 * state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObviZo.Core;
using WpfColor = System.Windows.Media.Color;
using WpfPanel = System.Windows.Controls.Panel;
using WpfPoint = System.Windows.Point;

namespace ObviZo.UI;

/// <summary>单局斗地主窗口：玩家对狐狸与木偶两个 AI 席位，含牌桌、叫地主、难度、重开。</summary>
public sealed class DoudizhuWindow : Window
{
    /// <summary>
    /// Null only until the constructor's first NewDeal; every later method dereferences it with
    /// `!`, and OnClosed checks for null itself.
    /// </summary>
    private DoudizhuRound? _round;
    /// <summary>
    /// Generation counter, bumped by NewDeal and OnClosed. Timer closures capture it and compare it
    /// on tick, so a callback from an earlier deal or a closed window does nothing.
    /// </summary>
    private int _gameId;
    /// <summary>
    /// Starts from Environment.TickCount and is advanced by NewDeal before each deal, so even the
    /// first deal uses a derived seed.
    /// </summary>
    private int _dealSeed;
    /// <summary>
    /// Three generators indexed directly by seat number in the AI tick, so every AI seat number
    /// must be below 3.
    /// </summary>
    private System.Random[]? _aiRngs;
    /// <summary>
    /// At most one pending AI move; MaybeScheduleAi stops any previous timer before creating a new
    /// one.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _aiTimer;
    /// <summary>
    /// Pending redeal after a collapsed bidding phase; StopTimers cancels it on restart or close.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _redealTimer;
    /// <summary>
    /// Ensures the outcome is logged and noted only once per deal, even if Finish runs again.
    /// </summary>
    private bool _recorded;
    /// <summary>
    /// Limits the endgame remark in AnnouncePlay to one per deal; NewDeal resets it.
    /// </summary>
    private bool _endgameSaid;
    /// <summary>
    /// When set before closing, OnClosed leaves the character's animation state alone.
    /// </summary>
    internal bool QuietExit;
    /// <summary>
    /// The chip selection; it changes whenever a chip is clicked but does not affect the deal in
    /// progress.
    /// </summary>
    private DoudizhuDifficulty _difficulty = DoudizhuDifficulty.Normal;
    /// <summary>
    /// The difficulty the AI views use for the current deal, copied from _difficulty in NewDeal.
    /// </summary>
    private DoudizhuDifficulty _dealDifficulty = DoudizhuDifficulty.Normal;

    private readonly TextBlock _status;
    private readonly TextBlock _bottomLabel;
    private readonly StackPanel _bottomRow;
    private readonly SeatPanel _fox;    // 狐狸（1 号位）
    private readonly SeatPanel _puppet; // 木偶（2 号位）
    private readonly StackPanel _playerTrick;
    private readonly Canvas _handCanvas;
    /// <summary>
    /// Only used to vary the AI thinking delay, separate from the seeded per-seat generators so
    /// pacing does not shift AI decisions.
    /// </summary>
    private readonly System.Random _pace = new();
    /// <summary>
    /// Card Ids the player has toggled in the hand. Cleared on a new deal, a successful play or
    /// pass, and on reselect; kept after a rejected play so the player can adjust it.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _selected = new();

    private readonly FrameworkElement _callButtons;
    private readonly FrameworkElement _playButtons;
    private readonly Border _again;
    private readonly Border _callBtn;
    private readonly Border _noCallBtn;
    private readonly Border _playBtn;
    private readonly Border _passBtn;
    private readonly Border _reselectBtn;
    private readonly TextBlock _diffEasy;
    private readonly TextBlock _diffNormal;

    /// <summary>
    /// CardW also serves as the minimum height of the player's trick row and as the height of the
    /// small seat-panel cards.
    /// </summary>
    private const double CardW = 46, CardH = 64;
    private static readonly WpfColor Cream = WpfColor.FromRgb(243, 224, 192);
    private static readonly WpfColor Gold = WpfColor.FromRgb(212, 176, 104);
    private static readonly WpfColor Ink = WpfColor.FromRgb(42, 26, 16);
    private static readonly WpfColor Red = WpfColor.FromRgb(184, 58, 40);

    public DoudizhuWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = UiTheme.LetterBody();

        // Fixed 760-wide column; the window sizes itself to this content through SizeToContent.
        StackPanel outer = new() { Margin = new Thickness(20, 12, 20, 16), Width = 760 };

        outer.Children.Add(new TextBlock
        {
            Text = I18n.T("doudizhu.title"),
            FontSize = 18,
            Foreground = new SolidColorBrush(Cream),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 2, 0, 2)
        });
        outer.Children.Add(new TextBlock
        {
            Text = I18n.T("doudizhu.subtitle"),
            FontSize = 12,
            Foreground = new SolidColorBrush(WpfColor.FromRgb(196, 168, 120)),
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        });

        // 难度（决定 AI 参与者的水平；默认 normal）
        StackPanel diffRow = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 8)
        };
        diffRow.Children.Add(new TextBlock
        {
            Text = I18n.T("doudizhu.difficulty"),
            FontSize = 12,
            Foreground = new SolidColorBrush(Gold),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        });
        // DiffChip returns the chip's label so PaintDiff can recolor the selected option later.
        _diffEasy = DiffChip(diffRow, I18n.T("doudizhu.diff.easy"), DoudizhuDifficulty.Easy);
        _diffNormal = DiffChip(diffRow, I18n.T("doudizhu.diff.normal"), DoudizhuDifficulty.Normal);
        outer.Children.Add(diffRow);

        // 席位（左：木偶，右：狐狸）
        Grid seats = new() { Margin = new Thickness(0, 0, 0, 6) };
        seats.ColumnDefinitions.Add(new ColumnDefinition());
        seats.ColumnDefinitions.Add(new ColumnDefinition());
        // Only the Puppet panel is built with isAi true, so only its name gets the AI suffix.
        _puppet = new SeatPanel(I18n.T("doudizhu.seat.puppet"), isAi: true);
        _fox = new SeatPanel(I18n.T("doudizhu.seat.fox"), isAi: false);
        System.Windows.Controls.Grid.SetColumn(_puppet, 0);
        System.Windows.Controls.Grid.SetColumn(_fox, 1);
        seats.Children.Add(_puppet);
        seats.Children.Add(_fox);
        outer.Children.Add(seats);

        // 底牌
        StackPanel bottomSec = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 0, 0, 6)
        };
        _bottomLabel = new TextBlock
        {
            Text = I18n.T("doudizhu.bottom"),
            FontSize = 12,
            Foreground = new SolidColorBrush(Gold),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0)
        };
        _bottomRow = new StackPanel { Orientation = Orientation.Horizontal };
        bottomSec.Children.Add(_bottomLabel);
        bottomSec.Children.Add(_bottomRow);
        outer.Children.Add(bottomSec);

        // 己方出牌区（正中）
        _playerTrick = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            MinHeight = CardW,
            Margin = new Thickness(0, 0, 0, 2)
        };
        outer.Children.Add(_playerTrick);

        // 手牌（点选）
        _handCanvas = new Canvas { Width = 720, Height = 96, HorizontalAlignment = HorizontalAlignment.Center, Background = System.Windows.Media.Brushes.Transparent };
        outer.Children.Add(_handCanvas);

        // 叫地主 / 出牌 / 不出 / 重选 按钮
        _callBtn = Button(I18n.T("doudizhu.call"), () => PlayerCall(true));
        _noCallBtn = Button(I18n.T("doudizhu.call.pass"), () => PlayerCall(false));
        _callButtons = Row(_callBtn, _noCallBtn);
        _playBtn = Button(I18n.T("doudizhu.play"), PlayerPlay);
        _passBtn = Button(I18n.T("doudizhu.pass"), PlayerPass);
        // Reselect repaints only the hand, since selection affects nothing else on screen.
        _reselectBtn = Button(I18n.T("doudizhu.reselect"), () => { _selected.Clear(); PaintHand(); });
        _playButtons = Row(_playBtn, _passBtn, _reselectBtn);
        outer.Children.Add(_callButtons);
        outer.Children.Add(_playButtons);

        // 重开 / 再来一局
        StackPanel meta = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center
        };
        Border restart = Button(I18n.T("doudizhu.restart"), () => NewDeal(again: false));
        meta.Children.Add(restart);
        // Hidden until Finish shows it; NewDeal collapses it again.
        _again = new Border
        {
            Background = new SolidColorBrush(WpfColor.FromRgb(246, 235, 212)),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(18, 6, 18, 6),
            Margin = new Thickness(10, 0, 0, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Visibility = Visibility.Collapsed,
            Child = new TextBlock { Text = I18n.T("doudizhu.again"), FontSize = 14, Foreground = new SolidColorBrush(Red) }
        };
        // Marking the press handled keeps the window-level handler from starting a drag.
        _again.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        _again.MouseLeftButtonUp += (_, e) => { e.Handled = true; NewDeal(again: true); };
        meta.Children.Add(_again);
        outer.Children.Add(meta);

        _status = new TextBlock
        {
            FontSize = 13,
            Foreground = new SolidColorBrush(Gold),
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 700,
            Margin = new Thickness(0, 8, 0, 0)
        };
        outer.Children.Add(_status);

        Grid root = new();
        root.Children.Add(new Border
        {
            Background = new SolidColorBrush(WpfColor.FromRgb(62, 80, 58)),
            BorderBrush = new SolidColorBrush(WpfColor.FromRgb(42, 56, 38)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(16)
        });
        root.Children.Add(outer);
        Border chrome = new()
        {
            Child = root,
            CornerRadius = new CornerRadius(16),
            Effect = new System.Windows.Media.Effects.DropShadowEffect
            {
                Color = WpfColor.FromRgb(26, 12, 4),
                Opacity = .55,
                BlurRadius = 22,
                ShadowDepth = 5
            }
        };
        Grid page = new();
        page.Children.Add(chrome);
        page.Children.Add(CloseMark());
        Content = page;

        SizeToContent = SizeToContent.WidthAndHeight;
        // Drag only on presses no child control has handled; buttons, chips, cards and the close
        // mark all mark their presses handled.
        MouseLeftButtonDown += (_, e) => { if (!e.Handled && e.ButtonState == MouseButtonState.Pressed) DragMove(); };
        // 关窗 = 关游戏：停掉定时器避免悬在空窗上。
        Closed += OnClosed;

        // Places the window near the top-left corner of the work area, which excludes the taskbar.
        Rect work = SystemParameters.WorkArea;
        Left = work.Left + 24;
        Top = work.Top + 40;

        // Example: a tick count of 100 becomes 3117 inside NewDeal before the first deal, and
        // 96644 for the next deal.
        _dealSeed = Environment.TickCount;
        NewDeal(again: false);
    }

    // ---- 对局流程 -------------------------------------------------

    private void NewDeal(bool again = false)
    {
        // Runs for the first deal, for restart, for play-again and for an automatic redeal after
        // collapsed bidding; StopTimers and the id bump together ensure no earlier tick changes
        // the new round.
        _gameId++;                    // 作废上一局挂起的 AI 定时器
        _dealDifficulty = _difficulty; // 难度锁定到本局（下一局起才换）
        StopTimers();
        _selected.Clear();
        _recorded = false;
        _endgameSaid = false;
        // Same recurrence each deal, for example 3117 becomes 96644. Integer overflow wraps in
        // C#'s default unchecked context, so the seed keeps moving.
        _dealSeed = _dealSeed * 31 + 17;
        _round = DoudizhuRound.Deal(_dealSeed);
        // XOR with three different constants always gives three different seeds from the same deal
        // seed, so each seat has its own stream.
        _aiRngs = [new System.Random(_dealSeed ^ 17), new System.Random(_dealSeed ^ 34), new System.Random(_dealSeed ^ 51)];
        _again.Visibility = Visibility.Collapsed;
        DoudizhuSpeak.Reset();
        if (again)
            DoudizhuSpeak.OnAgain();
        else
            DoudizhuSpeak.OnStart();
        // Failures from the character manager are swallowed so they cannot stop the deal.
        try { App.CharacterManager.BeginGomokuSit(); } catch { }
        // Paint first so the table is current before any AI move is scheduled.
        Refresh();
        MaybeScheduleAi();
    }

    private void StopTimers()
    {
        // Each timer is stopped and dropped, so later checks see null.
        try { _aiTimer?.Stop(); } catch { }
        _aiTimer = null;
        try { _redealTimer?.Stop(); } catch { }
        _redealTimer = null;
    }

    /// <summary>一笔操作落下之后的收口：叫地主没谁要就准备改局；打完了结算；否则看下一手要不要 AI 动。</summary>
    private void AfterAction()
    {
        // Nobody called. Repaint shows the redeal message, then a 1400 ms timer starts a fresh
        // deal. MaybeScheduleAi is skipped here, so no AI acts on the dead round.
        if (_round!.CallingCollapsed)
        {
            Refresh();
            int g = _gameId;
            _redealTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1400) };
            // The captured id stops the redeal if the player restarted or closed the window during
            // the pause.
            _redealTimer.Tick += (_, _) => { _redealTimer?.Stop(); _redealTimer = null; if (g == _gameId) NewDeal(again: false); };
            _redealTimer.Start();
            return;
        }
        // Finish repaints on its own, so this branch skips the later Refresh.
        if (_round.Phase == DoudizhuPhase.Finished)
        {
            Finish();
            return;
        }
        Refresh();
        MaybeScheduleAi();
    }

    /// <summary>下一手轮到 AI 就排一个定时器，停顿一下再出。</summary>
    private void MaybeScheduleAi()
    {
        // Only calling and playing need moves. When the current seat is the player's, the flow
        // waits for a button click.
        if (_round!.Phase is not (DoudizhuPhase.Calling or DoudizhuPhase.Playing)) return;
        int seat = _round.CurrentSeat;
        if (seat == DoudizhuRound.PlayerSeat) return;
        int g = _gameId;
        // Captured so a tick that fires after the turn has moved on does nothing.
        int expectedSeat = seat;
        _aiTimer?.Stop();
        // Next(650) yields 0 to 649, so the AI waits between 650 and 1299 ms.
        _aiTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(650 + _pace.Next(650)) };
        _aiTimer.Tick += (_, _) =>
        {
            // A one-shot timer: it stops itself on the first tick and clears the field before
            // doing anything.
            _aiTimer?.Stop();
            _aiTimer = null;
            // 局已经改了 / 席位已经轮过去了都直接放手，计时器绝不改写局面。
            if (g != _gameId) return;
            if (_round.Phase is not (DoudizhuPhase.Calling or DoudizhuPhase.Playing)) return;
            if (_round.CurrentSeat != expectedSeat) return;
            // 每个 AI 席位按本局难度、用自己的随机源决策。
            DoudizhuAiView view = DoudizhuAiView.FromRound(_round, expectedSeat, _dealDifficulty, _aiRngs![expectedSeat]);
            if (_round.Phase == DoudizhuPhase.Calling)
            {
                // The AI's call result is ignored, since the guards above already checked phase
                // and seat.
                bool call = DoudizhuAi.DecideCall(view);
                _round.CallLandlord(expectedSeat, call);
                // A Fox call goes only through OnFoxCall; AnnounceLandlord runs only for a call
                // from another AI seat, and for the player's call in PlayerCall.
                if (expectedSeat == DoudizhuRound.FoxSeat) DoudizhuSpeak.OnFoxCall(call);
                if (call && expectedSeat != DoudizhuRound.FoxSeat) AnnounceLandlord();
            }
            else
            {
                IReadOnlyList<DoudizhuCard> cards = DoudizhuAi.DecidePlay(view);
                // An empty choice means the AI passes.
                if (cards.Count == 0)
                {
                    // 狐狸当农民、不压队友的牌 = 狐狸放人
                    bool foxYield = expectedSeat == DoudizhuRound.FoxSeat && !_round.FreeLead
                        && _round.RoleOf(DoudizhuRound.FoxSeat) == DoudizhuRole.Farmer && _round.LastPlaySeat >= 0
                        && _round.LastPlaySeat != _round.LandlordSeat;
                    _round.Pass(expectedSeat);
                    if (foxYield) DoudizhuSpeak.OnFoxYield();
                }
                else
                {
                    // 狐狸跟牌前先判断这手对队友意味着什么
                    DoudizhuBeat? teamBeat = expectedSeat == DoudizhuRound.FoxSeat
                        ? DoudizhuTalk.FoxFollowBeat(_round.FreeLead, _round.RoleOf(DoudizhuRound.FoxSeat),
                            _round.LastPlaySeat, _round.LandlordSeat,
                            view.TeammateSeat >= 0 ? _round.RemainingOf(view.TeammateSeat) : -1,
                            _round.RemainingOf(DoudizhuRound.FoxSeat) == cards.Count)
                        : null;
                    // The returned error is not checked for AI plays; the cards come from the AI's
                    // own decision on this view.
                    _round.Play(expectedSeat, cards);
                    AnnouncePlay(expectedSeat, cards, teamBeat);
                }
            }
            // Continues the chain: AfterAction may schedule the next AI seat, which keeps the AIs
            // playing until the player's turn or the end of the deal.
            AfterAction();
        };
        _aiTimer.Start();
    }

    /// <summary>地主定下之后，由狐狸说出与玩家的敌友关系。</summary>
    private void AnnounceLandlord()
    {
        // Nothing to say until someone has become landlord.
        if (_round!.LandlordSeat < 0) return;
        // The first argument is whether player and Fox are on the same side; the second is whether
        // the Fox is landlord.
        DoudizhuSpeak.OnIdentity(_round.RoleOf(DoudizhuRound.PlayerSeat) == _round.RoleOf(DoudizhuRound.FoxSeat),
            _round.LandlordSeat == DoudizhuRound.FoxSeat);
    }

    /// <summary>这手之后该讲什么：狐狸跟牌的点评 > 炸弹 > 残局一句（每局只说一次）。</summary>
    private void AnnouncePlay(int seat, IReadOnlyList<DoudizhuCard> cards, DoudizhuBeat? teamBeat = null)
    {
        // Parsed only to detect bombs and rockets; legality was already decided by Play.
        DoudizhuCombo combo = DoudizhuRules.Parse(cards);
        bool spoke = false;
        // At most one of the first two remarks is spoken per play; the Fox's team remark wins over
        // a bomb remark.
        if (teamBeat is DoudizhuBeat.FoxSave) { DoudizhuSpeak.OnFoxSave(); spoke = true; }
        else if (teamBeat is DoudizhuBeat.FoxMisplay) { DoudizhuSpeak.OnFoxMisplay(); spoke = true; }
        if (!spoke && combo.Type is DoudizhuComboType.Bomb or DoudizhuComboType.Rocket)
        {
            DoudizhuSpeak.OnBomb(seat, combo.Type == DoudizhuComboType.Rocket);
            spoke = true;
        }
        // Checked after the play, so the count is what the seat has left. A bomb remark suppresses
        // this one without setting the flag, so the endgame line can still come on a later play.
        if (!spoke && !_endgameSaid && _round!.RemainingOf(seat) is 1 or 2)
        {
            _endgameSaid = true;
            DoudizhuSpeak.OnEndgame(seat);
        }
    }

    /// <summary>
    /// Order matters: timers stop first so no pending AI tick acts on the finished round, then the
    /// final table is painted.
    /// </summary>
    private void Finish()
    {
        StopTimers();
        Refresh();
        bool win = _round!.IsWinner(DoudizhuRound.PlayerSeat);
        bool foxWin = _round.IsWinner(DoudizhuRound.FoxSeat);
        bool ally = _round.RoleOf(DoudizhuRound.PlayerSeat) == _round.RoleOf(DoudizhuRound.FoxSeat);
        // The character ends its sitting pose happy only when the Fox won.
        try { App.CharacterManager.EndGomokuSit(foxWin ? Core.AnimState.Happy : Core.AnimState.Idle); } catch { }
        if (!_recorded)
        {
            _recorded = true;
            // Example: a farmer player on the Fox's side who wins is logged as "win:farmer:ally".
            string outcome = (win ? "win" : "lose")
                + ":" + (_round.RoleOf(DoudizhuRound.PlayerSeat) == DoudizhuRole.Landlord ? "landlord" : "farmer")
                + ":" + (ally ? "ally" : "opponent");
            // Logging and memory failures are swallowed so the result still shows.
            try { InteractionLogger.Doudizhu(App.Repo, outcome); } catch { }
            try { MemoryRuntime.Note(App.Repo, "play", "doudizhu"); } catch { }
        }
        DoudizhuSpeak.OnFinish(win, foxWin, ally);
        // The only place the play-again button becomes visible.
        _again.Visibility = Visibility.Visible;
    }

    // ---- 玩家操作 -------------------------------------------------

    private void PlayerCall(bool call)
    {
        // Repeats the button's enabled check, so a stale click outside the player's calling turn
        // does nothing.
        if (_round!.Phase != DoudizhuPhase.Calling || _round.CurrentSeat != DoudizhuRound.PlayerSeat) return;
        DoudizhuError err = _round.CallLandlord(DoudizhuRound.PlayerSeat, call);
        if (err != DoudizhuError.None)
        {
            ShowError(err);
            return;
        }
        // Announced only after the round accepted the call.
        if (call) AnnounceLandlord();
        AfterAction();
    }

    private void PlayerPlay()
    {
        if (_round!.Phase != DoudizhuPhase.Playing || _round.CurrentSeat != DoudizhuRound.PlayerSeat) return;
        // Cards are taken in hand order, not in click order, and only Ids still in the hand count.
        List<DoudizhuCard> picked = _round.HandOf(DoudizhuRound.PlayerSeat).Where(c => _selected.Contains(c.Id)).ToList();
        // On a rejected play the selection is kept and only the status line changes.
        DoudizhuError err = _round.Play(DoudizhuRound.PlayerSeat, picked);
        if (err != DoudizhuError.None)
        {
            ShowError(err);
            return;
        }
        _selected.Clear();
        // Uses picked, which was captured before the hand changed, so the remark sees the cards
        // just played.
        AnnouncePlay(DoudizhuRound.PlayerSeat, picked);
        AfterAction();
    }

    private void PlayerPass()
    {
        if (_round!.Phase != DoudizhuPhase.Playing || _round.CurrentSeat != DoudizhuRound.PlayerSeat) return;
        // Passing on a free lead is rejected by the round and shows the lead error, in addition to
        // the button being dimmed.
        DoudizhuError err = _round.Pass(DoudizhuRound.PlayerSeat);
        if (err != DoudizhuError.None)
        {
            ShowError(err);
            return;
        }
        _selected.Clear();
        AfterAction();
    }

    private void ShowError(DoudizhuError err)
    {
        // Any error without its own message falls back to the generic invalid-play text.
        _status.Text = I18n.T(err switch
        {
            DoudizhuError.NotCurrentSeat => "doudizhu.err.turn",
            DoudizhuError.LeadCannotPass => "doudizhu.err.lead",
            DoudizhuError.DoesNotBeat => "doudizhu.err.beat",
            _ => "doudizhu.err.invalid"
        });
    }

    // ---- 画面 -----------------------------------------------------

    private void Refresh()
    {
        // Rebuilds every part of the table from the round; PaintButtons also recolors the
        // difficulty chips.
        PaintSeats();
        PaintBottom();
        PaintTricks();
        PaintHand();
        PaintButtons();
        PaintStatus();
    }

    /// <summary>席位面板：狐狸、木偶各自的身份、余牌与轮次高亮。</summary>
    private void PaintSeats()
    {
        // The player's seat is passed so each panel labels its seat as ally or opponent from the
        // player's side.
        _fox.Set(_round!, DoudizhuRound.FoxSeat, DoudizhuRound.PlayerSeat);
        _puppet.Set(_round!, DoudizhuRound.PuppetSeat, DoudizhuRound.PlayerSeat);
    }

    private void PaintBottom()
    {
        _bottomRow.Children.Clear();
        // Null until the bottom cards are revealed; the label is hidden and the row stays empty
        // until then.
        IReadOnlyList<DoudizhuCard>? bottom = _round!.RevealedBottomCards;
        _bottomLabel.Visibility = bottom == null ? Visibility.Collapsed : Visibility.Visible;
        if (bottom == null) return;
        foreach (DoudizhuCard card in bottom)
            _bottomRow.Children.Add(CardFace(card, 34, CardW, 3));
    }

    /// <summary>谁最近出过牌（或不出）。连续两个不出说明这一轮作废。</summary>
    private void PaintTricks()
    {
        // Replays the public events: a play records that seat's cards and resets the pass count; a
        // pass records null. Example: Fox plays, Puppet passes, player passes, so the count
        // reaches 2 and the table clears for the next lead. Bidding events are ignored.
        Dictionary<int, IReadOnlyList<DoudizhuCard>?> shown = new();
        int passes = 0;
        foreach (DoudizhuEvent e in _round!.PublicEvents)
        {
            if (e.Type == DoudizhuEventType.Play)
            {
                shown[e.Seat] = e.Cards;
                passes = 0;
            }
            else if (e.Type == DoudizhuEventType.Pass)
            {
                shown[e.Seat] = null;
                passes++;
                // The count is not reset after clearing, so any further consecutive pass clears
                // the table again.
                if (passes >= 2) shown.Clear();
            }
        }
        // A missing key means the seat has not acted in this trick, while a null value means it
        // passed; ContainsKey keeps the two apart.
        _fox.SetTrick(shown.TryGetValue(DoudizhuRound.FoxSeat, out IReadOnlyList<DoudizhuCard>? f) ? f : Array.Empty<DoudizhuCard>(), shown.ContainsKey(DoudizhuRound.FoxSeat));
        _puppet.SetTrick(shown.TryGetValue(DoudizhuRound.PuppetSeat, out IReadOnlyList<DoudizhuCard>? p) ? p : Array.Empty<DoudizhuCard>(), shown.ContainsKey(DoudizhuRound.PuppetSeat));
        _playerTrick.Children.Clear();
        // Same rule for the player's own row: no entry shows nothing, null shows the pass mark.
        if (shown.TryGetValue(DoudizhuRound.PlayerSeat, out IReadOnlyList<DoudizhuCard>? mine))
        {
            if (mine is null)
            {
                _playerTrick.Children.Add(PassMark());
            }
            else
                foreach (DoudizhuCard card in mine)
                    _playerTrick.Children.Add(CardFace(card, 34, CardW, 3));
        }
    }

    private void PaintHand()
    {
        _handCanvas.Children.Clear();
        IReadOnlyList<DoudizhuCard> hand = _round!.HandOf(DoudizhuRound.PlayerSeat);
        int n = hand.Count;
        if (n == 0) return;
        // Spacing is capped at 38 and shrinks to fit. With 17 cards it is min(38, 674/16 = 42.1) =
        // 38, total 654 and left 33. With 20 cards it is 674/19 ≈ 35.5, filling all 720 from left
        // 0.
        double spacing = n <= 1 ? 0 : Math.Min(38, (_handCanvas.Width - CardW) / (n - 1));
        double total = CardW + spacing * (n - 1);
        double left = (_handCanvas.Width - total) / 2;
        for (int i = 0; i < n; i++)
        {
            DoudizhuCard card = hand[i];
            bool picked = _selected.Contains(card.Id);
            FrameworkElement tile = CardFace(card, CardW, CardH, 5);
            Canvas.SetLeft(tile, left + i * spacing);
            // Selected cards sit 16 units higher than the others.
            Canvas.SetTop(tile, picked ? 6 : 22);
            // Copied into a local so each card's click handler keeps its own Id.
            int id = card.Id;
            // Clicks toggle selection only on the player's own turn while playing; they are marked
            // handled so the click does not drag the window.
            tile.MouseLeftButtonDown += (_, e) =>
            {
                e.Handled = true;
                if (_round!.Phase != DoudizhuPhase.Playing || _round.CurrentSeat != DoudizhuRound.PlayerSeat) return;
                // Remove returns false when the Id was not selected, and in that case it is added.
                if (!_selected.Remove(id)) _selected.Add(id);
                PaintHand();
            };
            _handCanvas.Children.Add(tile);
        }
    }

    private void PaintButtons()
    {
        // The rows stay visible for the whole phase, but the buttons are enabled only on the
        // player's turn.
        bool calling = _round!.Phase == DoudizhuPhase.Calling && _round.CurrentSeat == DoudizhuRound.PlayerSeat;
        bool playing = _round.Phase == DoudizhuPhase.Playing && _round.CurrentSeat == DoudizhuRound.PlayerSeat;
        _callButtons.Visibility = _round.Phase == DoudizhuPhase.Calling ? Visibility.Visible : Visibility.Collapsed;
        _playButtons.Visibility = _round.Phase == DoudizhuPhase.Playing ? Visibility.Visible : Visibility.Collapsed;
        SetEnabled(_callBtn, calling);
        SetEnabled(_noCallBtn, calling);
        SetEnabled(_playBtn, playing);
        // Pass is dimmed on a free lead, where the round would reject it.
        SetEnabled(_passBtn, playing && !_round.FreeLead);
        SetEnabled(_reselectBtn, playing);
        PaintDiff();
    }

    private void PaintStatus()
    {
        // Collapsed bidding takes precedence over every other status, and the redeal timer
        // replaces it shortly.
        if (_round!.CallingCollapsed)
        {
            _status.Text = I18n.T("doudizhu.redeal");
            return;
        }
        if (_round.Phase == DoudizhuPhase.Finished)
        {
            bool win = _round.IsWinner(DoudizhuRound.PlayerSeat);
            bool ally = _round.RoleOf(DoudizhuRound.PlayerSeat) == _round.RoleOf(DoudizhuRound.FoxSeat);
            // The result pairs win or lose with whether the player and Fox were on the same side.
            _status.Text = I18n.T(win ? "doudizhu.result.win" : "doudizhu.result.lose") + " · "
                         + I18n.T(ally ? "doudizhu.result.ally" : "doudizhu.result.opponent");
            return;
        }
        // 叫牌 / 打牌的指针（含"不叫/不要"）都还在上面的牌桌里：这里只剩轮到谁，省得各起一行平白把窗口顶宽。
        _status.Text = _round.Phase == DoudizhuPhase.Calling
            ? _round.CurrentSeat == DoudizhuRound.PlayerSeat ? I18n.T("doudizhu.bidding.you") : I18n.T("doudizhu.bidding.wait")
            : _round.CurrentSeat switch
            {
                DoudizhuRound.PlayerSeat => I18n.T("doudizhu.turn.you"),
                DoudizhuRound.FoxSeat => I18n.T("doudizhu.turn.fox"),
                _ => I18n.T("doudizhu.turn.puppet")
            };
    }

    // ---- 难度 -----------------------------------------------------

    private void PaintDiff()
    {
        // New brushes are made on every repaint; the selected chip gets the light color.
        System.Windows.Media.Brush on = new SolidColorBrush(WpfColor.FromRgb(246, 235, 212));
        System.Windows.Media.Brush off = new SolidColorBrush(WpfColor.FromRgb(138, 116, 84));
        _diffEasy.Foreground = _difficulty == DoudizhuDifficulty.Easy ? on : off;
        _diffNormal.Foreground = _difficulty == DoudizhuDifficulty.Normal ? on : off;
    }

    /// <summary>
    /// A click only changes _difficulty and recolors; it is accepted in any phase and takes effect
    /// at the next NewDeal.
    /// </summary>
    private TextBlock DiffChip(StackPanel host, string text, DoudizhuDifficulty diff)
    {
        TextBlock label = new() { FontSize = 12, Text = text };
        Border chip = new()
        {
            Background = new SolidColorBrush(WpfColor.FromArgb(51, 246, 235, 212)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(10, 2, 10, 2),
            Margin = new Thickness(0, 0, 6, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = label
        };
        chip.MouseLeftButtonDown += (_, e) => { e.Handled = true; _difficulty = diff; PaintDiff(); };
        host.Children.Add(chip);
        return label;
    }

    // ---- 小部件 ---------------------------------------------------

    private static StackPanel Row(params FrameworkElement[] items)
    {
        // Shared layout for the button groups, centered with a small vertical margin.
        StackPanel row = new()
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 2)
        };
        foreach (FrameworkElement item in items) row.Children.Add(item);
        return row;
    }

    private static Border Button(string text, Action click)
    {
        // Opacity doubles as the enabled flag: SetEnabled writes 1 or .45, and the up handler
        // refuses to act below .99.
        Border btn = new()
        {
            Background = new SolidColorBrush(WpfColor.FromRgb(246, 235, 212)),
            CornerRadius = new CornerRadius(14),
            Padding = new Thickness(16, 5, 16, 5),
            Margin = new Thickness(6, 0, 6, 0),
            Cursor = System.Windows.Input.Cursors.Hand,
            Child = new TextBlock { Text = text, FontSize = 13, Foreground = new SolidColorBrush(Ink) }
        };
        btn.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        // 按下、抬起都标 Handled：窗口只对未处理的按下开始拖动，点按钮不会拖窗。
        btn.MouseLeftButtonUp += (_, e) => { e.Handled = true; if (btn.Opacity < .99) return; click(); };
        return btn;
    }

    private static void SetEnabled(Border btn, bool enabled) => btn.Opacity = enabled ? 1 : .45;

    /// <summary>牌面：左上角牌值 + 花色，红/黑据花色与王上色。</summary>
    private FrameworkElement CardFace(DoudizhuCard card, double w, double h, double pad)
    {
        // Heart and diamond cards, and cards with IsJoker set, are drawn red; the rest are drawn
        // in ink.
        bool red = card.Suit is DoudizhuSuit.Heart or DoudizhuSuit.Diamond || card.IsJoker;
        // Number ranks print the enum's integer value, so those members' values have to equal
        // their printed pips.
        string rankText = card.Rank switch
        {
            DoudizhuRank.BlackJoker => I18n.T("doudizhu.card.sj"),
            DoudizhuRank.RedJoker => I18n.T("doudizhu.card.bj"),
            DoudizhuRank.Jack => "J",
            DoudizhuRank.Queen => "Q",
            DoudizhuRank.King => "K",
            DoudizhuRank.Ace => "A",
            DoudizhuRank.Two => "2",
            _ => ((int)card.Rank).ToString()
        };
        // Any suit outside the four named ones prints no symbol.
        string suitText = card.Suit switch
        {
            DoudizhuSuit.Spade => "♠",
            DoudizhuSuit.Heart => "♥",
            DoudizhuSuit.Diamond => "♦",
            DoudizhuSuit.Club => "♣",
            _ => ""
        };
        StackPanel panel = new StackPanel();
        panel.Margin = new Thickness(pad, 2, 0, 0);
        // Width picks the font size: 46-wide hand cards get 15 and 13, and 34-wide table cards get
        // 12 and 10.
        panel.Children.Add(new TextBlock { Text = rankText, FontSize = w > 40 ? 15 : 12, FontWeight = System.Windows.FontWeights.Bold, Foreground = new SolidColorBrush(red ? Red : Ink) });
        panel.Children.Add(new TextBlock { Text = suitText, FontSize = w > 40 ? 13 : 10, Foreground = new SolidColorBrush(red ? Red : Ink) });
        return new Border
        {
            Width = w,
            Height = h,
            Background = new SolidColorBrush(WpfColor.FromRgb(255, 248, 236)),
            BorderBrush = new SolidColorBrush(WpfColor.FromRgb(138, 116, 84)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Margin = new Thickness(1),
            Child = panel
        };
    }

    /// <summary>"不出"标记。</summary>
    private FrameworkElement PassMark() => new Border
    {
        Background = new SolidColorBrush(WpfColor.FromArgb(68, 246, 235, 212)),
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(12, 4, 12, 4),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock { Text = I18n.T("doudizhu.pass.mark"), FontSize = 13, Foreground = new SolidColorBrush(Cream) }
    };

    /// <summary>窗口自有的关闭按钮（右上角的 ×）。</summary>
    private FrameworkElement CloseMark()
    {
        // The close mark overlays the top-right corner of the page grid, above the chrome; closing
        // runs OnClosed.
        TextBlock mark = new()
        {
            Text = "×",
            FontSize = 18,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Microsoft YaHei UI"),
            Foreground = new SolidColorBrush(Cream),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        Border btn = new()
        {
            Width = 28,
            Height = 28,
            Background = System.Windows.Media.Brushes.Transparent,   // 命中区要透明但能命中
            Cursor = System.Windows.Input.Cursors.Hand,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 6, 6, 0),
            Child = mark
        };
        btn.ToolTip = I18n.T("info.close");
        // 按下标 Handled，点关闭时不触发窗口拖动。
        btn.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        // Closing on release, with the press already handled, means a press here never turns into
        // a window drag.
        btn.MouseLeftButtonUp += (_, e) => { e.Handled = true; Close(); };
        // Dimming the mark on hover is the only hover feedback.
        btn.MouseEnter += (_, _) => mark.Opacity = .55;
        btn.MouseLeave += (_, _) => mark.Opacity = 1;
        return btn;
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        // Timers are stopped and the id bumped, so a tick already queued on the dispatcher finds a
        // different id and returns.
        StopTimers();
        _gameId++;
        // QuietExit, or a window that never dealt, leaves the character state untouched.
        if (QuietExit || _round == null) return;
        try
        {
            // The sit is ended only if the character is still in the Gomoku state, so a state
            // changed elsewhere is not overwritten.
            if (App.CharacterManager.State == Core.AnimState.Gomoku)
                App.CharacterManager.EndGomokuSit(Core.AnimState.Idle);
        }
        catch { }
    }

    /// <summary>席位面板（头顶一行：名字 / 角色；下面余牌与出牌区）。</summary>
    private sealed class SeatPanel : Grid
    {
        /// <summary>
        /// The name text is fixed at construction; the role, remaining count, trick and highlight
        /// are rewritten by Set and SetTrick.
        /// </summary>
        private readonly TextBlock _name;
        private readonly TextBlock _role;
        private readonly TextBlock _remaining;
        private readonly StackPanel _trick;
        private readonly Border _glow;

        public SeatPanel(string name, bool isAi)
        {
            Margin = new Thickness(4);
            StackPanel stack = new();
            // The border brush and thickness are left unset here and are assigned on every Set
            // call.
            _glow = new Border
            {
                Background = new SolidColorBrush(WpfColor.FromArgb(34, 246, 235, 212)),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(8, 6, 8, 6),
                Child = stack
            };
            Children.Add(_glow);

            StackPanel head = new() { Orientation = Orientation.Horizontal };
            // The AI suffix is appended only when isAi is true.
            _name = new TextBlock { Text = isAi ? name + I18n.T("doudizhu.puppet.ai") : name, FontSize = 14, Foreground = new SolidColorBrush(DoudizhuWindow.Cream) };
            head.Children.Add(_name);
            _role = new TextBlock { Text = "", FontSize = 12, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center, Foreground = new SolidColorBrush(DoudizhuWindow.Gold) };
            head.Children.Add(_role);
            stack.Children.Add(head);
            _remaining = new TextBlock { FontSize = 12, Foreground = new SolidColorBrush(WpfColor.FromRgb(196, 168, 120)) };
            stack.Children.Add(_remaining);
            _trick = new StackPanel { Orientation = Orientation.Horizontal, MinHeight = 50, Margin = new Thickness(0, 4, 0, 0) };
            stack.Children.Add(_trick);
        }

        public void Set(DoudizhuRound round, int seat, int playerSeat)
        {
            // Before a landlord exists, the panel shows how this seat bid; afterwards it shows
            // role plus ally or opponent relative to the player.
            if (round.LandlordSeat >= 0)
            {
                bool lord = round.RoleOf(seat) == DoudizhuRole.Landlord;
                _role.Text = I18n.T(lord ? "doudizhu.role.landlord" : "doudizhu.role.farmer");
                // Team is judged by equal roles, so two farmers are allies and the landlord is
                // everyone's opponent.
                _role.Text += " · " + I18n.T(round.RoleOf(seat) == round.RoleOf(playerSeat) ? "doudizhu.team.ally" : "doudizhu.team.opponent");
            }
            else
            {
                _role.Text = BidText(round, seat);
            }
            // The remaining count is passed to I18n as the named parameter n.
            _remaining.Text = I18n.T("doudizhu.left", ("n", round.RemainingOf(seat).ToString()));
            // Gold outline marks the seat to act; it is turned off once the round is finished.
            _glow.BorderBrush = round.CurrentSeat == seat && round.Phase != DoudizhuPhase.Finished
                ? new SolidColorBrush(DoudizhuWindow.Gold)
                : System.Windows.Media.Brushes.Transparent;
            _glow.BorderThickness = new Thickness(1.5);
        }

        /// <summary>叫牌阶段的头顶状态：叫地主或不叫。</summary>
        private static string BidText(DoudizhuRound round, int seat)
        {
            // Returns the first call or decline event by this seat in event order; a seat that has
            // not bid shows an empty label.
            foreach (DoudizhuEvent e in round.PublicEvents)
            {
                if (e.Seat != seat) continue;
                if (e.Type == DoudizhuEventType.CallLandlord) return I18n.T("doudizhu.call");
                if (e.Type == DoudizhuEventType.DeclineLandlord) return I18n.T("doudizhu.call.pass");
            }
            return "";
        }

        /// <summary>
        /// When acted is false the area is left empty; null cards with acted true mean a pass,
        /// shown as the smaller pass mark.
        /// </summary>
        public void SetTrick(IReadOnlyList<DoudizhuCard>? cards, bool acted)
        {
            _trick.Children.Clear();
            if (!acted) return;
            if (cards is null)
            {
                _trick.Children.Add(new Border
                {
                    Background = new SolidColorBrush(WpfColor.FromArgb(68, 246, 235, 212)),
                    CornerRadius = new CornerRadius(10),
                    Padding = new Thickness(12, 4, 12, 4),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new TextBlock { Text = I18n.T("doudizhu.pass.mark"), FontSize = 12, Foreground = new SolidColorBrush(DoudizhuWindow.Cream) }
                });
                return;
            }
            foreach (DoudizhuCard card in cards)
                _trick.Children.Add(Card(card));
        }

        /// <summary>出牌区的小牌：只显示牌值。</summary>
        private static FrameworkElement Card(DoudizhuCard card)
        {
            bool red = card.Suit is DoudizhuSuit.Heart or DoudizhuSuit.Diamond || card.IsJoker;
            string rank = card.Rank switch
            {
                DoudizhuRank.BlackJoker => I18n.T("doudizhu.card.sj"),
                DoudizhuRank.RedJoker => I18n.T("doudizhu.card.bj"),
                DoudizhuRank.Jack => "J",
                DoudizhuRank.Queen => "Q",
                DoudizhuRank.King => "K",
                DoudizhuRank.Ace => "A",
                DoudizhuRank.Two => "2",
                _ => ((int)card.Rank).ToString()
            };
            return new Border
            {
                Width = 34,
                Height = CardW,
                Background = new SolidColorBrush(WpfColor.FromRgb(255, 248, 236)),
                BorderBrush = new SolidColorBrush(WpfColor.FromRgb(138, 116, 84)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(3),
                Margin = new Thickness(1),
                Child = new TextBlock
                {
                    Text = rank,
                    FontSize = 12,
                    FontWeight = System.Windows.FontWeights.Bold,
                    Margin = new Thickness(3, 2, 0, 0),
                    Foreground = new SolidColorBrush(red ? DoudizhuWindow.Red : DoudizhuWindow.Ink)
                }
            };
        }
    }
}
