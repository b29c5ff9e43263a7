/*
 * Shows a borderless, always-on-top Gomoku board on which the user plays against the fox side,
 * drawn with a generated wood texture, WPF grid lines and gradient stones. A click is snapped to
 * the nearest intersection and placed on GomokuBoard. After a short random delay a timer asks
 * GomokuAi for the fox's reply, and each move is reported to PlayNow and GomokuSpeak. FinishIfOver
 * stops both timers, logs the result once per game, ends the character's sit animation and reveals
 * the restart button. An idle timer nudges the player, and closing the window mid-game counts as a
 * resignation.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using ObviZo.Core;
using Point = System.Windows.Point;
using Rectangle = System.Windows.Shapes.Rectangle;

namespace ObviZo.UI;

public sealed class GomokuWindow : Window
{
    /// <summary>
    /// Cell is the pixel spacing between neighbouring intersections, and Pad is the margin from the
    /// canvas edge to the outermost line.
    /// </summary>
    private const double Cell = 28;
    private const double Pad = 36;
    private const int N = GomokuBoard.Size;
    /// <summary>
    /// The width of the square canvas, with the outer lines sitting Pad inside each edge. For
    /// example, if N were 15 this gives 36*2 + 14*28 = 464 px.
    /// </summary>
    private static readonly double BoardPx = Pad * 2 + (N - 1) * Cell;
    private static readonly Color Cream = Color.FromRgb(243, 224, 192);
    private static readonly Color GridLineColor = Color.FromRgb(74, 44, 20);
    private static readonly Color Gold = Color.FromRgb(212, 176, 104);

    private readonly Canvas _canvas, _stones;
    private readonly TextBlock _status;
    private readonly Border _again;
    private readonly Ellipse _ghost;
    private GomokuBoard _board = new();
    private DispatcherTimer? _think;
    private DispatcherTimer? _wait;
    private int _hurries;
    /// <summary>
    /// True while the fox's move is pending. Both mouse handlers check it, so the player cannot
    /// place a stone during the think delay.
    /// </summary>
    private bool _foxTurn;
    /// <summary>
    /// The wood texture is built once and shared by every window instance.
    /// </summary>
    private static ImageSource? _kaya;
    private bool _finished;
    /// <summary>
    /// Set from outside before closing when the close should not count as a resignation. OnClosed
    /// then only releases the character's sit.
    /// </summary>
    internal bool QuietExit;
    /// <summary>
    /// Ensures the result is logged at most once per game. FinishIfOver and OnClosed both reach
    /// NoteGomoku, and Restart clears the flag.
    /// </summary>
    private bool _gomokuNoted;

    public GomokuWindow()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = UiTheme.LetterBody();

        var panel = new StackPanel { Margin = new Thickness(20, 12, 20, 16) };
        panel.Children.Add(new TextBlock
        {
            Text = I18n.T("gomoku.title"), FontSize = 18, Foreground = new SolidColorBrush(Cream),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = I18n.T("gomoku.legend"), FontSize = 13,
            Foreground = new SolidColorBrush(Color.FromRgb(196, 168, 120)),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8)
        });

        // The transparent background is what makes empty parts of the canvas receive mouse events.
        // With a null background, clicks between lines would not hit-test.
        _canvas = new Canvas
        {
            Width = BoardPx, Height = BoardPx, Background = Brushes.Transparent,
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Center
        };
        DrawGrid();
        // Stones go on a second canvas of the same size layered over the grid. Because it is not
        // hit-testable, clicks fall through to _canvas.
        _stones = new Canvas
        {
            Width = BoardPx, Height = BoardPx, Background = Brushes.Transparent,
            IsHitTestVisible = false
        };
        _canvas.Children.Add(_stones);
        // Hover preview of the player's next stone, 22 px across. It is the first child of
        // _stones, so Restart must re-add it after clearing.
        _ghost = new Ellipse
        {
            Width = 22, Height = 22,
            Fill = new SolidColorBrush(Color.FromArgb(102, 0x2A, 0x16, 0x0A)),
            Visibility = Visibility.Hidden, IsHitTestVisible = false
        };
        _stones.Children.Add(_ghost);
        _canvas.MouseLeftButtonDown += OnBoardDown;
        _canvas.MouseMove += OnBoardMove;
        _canvas.MouseLeave += (_, _) => _ghost.Visibility = Visibility.Hidden;

        var board = new Border
        {
            Background = new ImageBrush(Kaya()) { Stretch = Stretch.UniformToFill },
            BorderBrush = new SolidColorBrush(Color.FromRgb(106, 74, 40)), BorderThickness = new Thickness(1),
            Padding = new Thickness(8), CornerRadius = new CornerRadius(2),
            HorizontalAlignment = HorizontalAlignment.Center, Child = _canvas
        };
        panel.Children.Add(board);

        _status = new TextBlock
        {
            Text = I18n.T("gomoku.turn.you"), FontSize = 15,
            Foreground = new SolidColorBrush(Gold), HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center, TextWrapping = TextWrapping.Wrap, MaxWidth = BoardPx - 24,
            Margin = new Thickness(0, 10, 0, 0)
        };
        panel.Children.Add(_status);
        var teaser = DemoTeaser.Line(new SolidColorBrush(Color.FromRgb(196, 168, 120)), 12,
            new Thickness(8, 8, 8, 0));
        // DemoTeaser.Line may return null, in which case no teaser row is added.
        if (teaser != null)
        {
            teaser.TextAlignment = TextAlignment.Center;
            teaser.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(teaser);
        }

        _again = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(246, 235, 212)),
            CornerRadius = new CornerRadius(14), Padding = new Thickness(18, 6, 18, 6),
            HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 10, 0, 2),
            Cursor = Cursors.Hand, Visibility = Visibility.Collapsed,
            Child = new TextBlock { Text = I18n.T("gomoku.again"), FontSize = 14,
                Foreground = new SolidColorBrush(Color.FromRgb(184, 58, 40)) }
        };
        // The press is marked handled so the window-level DragMove hook set up in Frame ignores
        // it. The restart itself runs on release.
        _again.MouseLeftButtonDown += (_, e) => e.Handled = true;
        _again.MouseLeftButtonUp += (_, e) => { e.Handled = true; Restart(); };
        panel.Children.Add(_again);

        Frame(this, panel);
        Closed += OnClosed;
        // The idle nudge timer starts as soon as the window opens, since the player moves first.
        ArmPlayerWait();
    }

    /// <summary>The walnut frame with its close mark, dragged by the frame and text, near the
    /// top-left of the work area; the Feihua table wears it too.</summary>
    internal static void Frame(Window win, FrameworkElement panel)
    {
        // Layers the rounded walnut backing under the caller's panel, wraps both in a shadowed
        // shell, and overlays the close mark in the top-right corner.
        var grid = new Grid();
        grid.Children.Add(new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(92, 59, 36)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(58, 36, 20)),
            BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(16)
        });
        grid.Children.Add(panel);
        var shell = new Border
        {
            Child = grid, CornerRadius = new CornerRadius(16),
            Effect = new DropShadowEffect
            {
                Color = Color.FromRgb(26, 12, 4), Opacity = 0.55, BlurRadius = 22, ShadowDepth = 5
            }
        };
        var host = new Grid();
        host.Children.Add(shell);
        host.Children.Add(CloseMark(win));
        win.Content = host;
        win.SizeToContent = SizeToContent.WidthAndHeight;
        // Any left press not already handled by a child starts a window drag. This is why the
        // board, the restart button and the close mark set e.Handled on press.
        win.MouseLeftButtonDown += (_, e) =>
        {
            if (e.Handled) return;
            if (e.ButtonState == MouseButtonState.Pressed) win.DragMove();
        };
        // Places the window 24 px right and 48 px down from the work area's top-left corner,
        // regardless of its size.
        var area = SystemParameters.WorkArea;
        win.Left = area.Left + 24;
        win.Top = area.Top + 48;
    }

    private static FrameworkElement CloseMark(Window win)
    {
        var mark = new TextBlock
        {
            Text = "×", FontSize = 18,
            FontFamily = new FontFamily("Segoe UI, Microsoft YaHei UI"), Foreground = new SolidColorBrush(Cream),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
        };
        var hit = new Border
        {
            Width = Cell, Height = Cell, Background = Brushes.Transparent,
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = new Thickness(0, 6, 6, 0), Child = mark,
            ToolTip = I18n.T("info.close")
        };
        // The press is consumed so the window does not start dragging, and the close happens on
        // release.
        hit.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        hit.MouseLeftButtonUp += (_, e) => { e.Handled = true; win.Close(); };
        hit.MouseEnter += (_, _) => mark.Opacity = 0.55;
        hit.MouseLeave += (_, _) => mark.Opacity = 1.0;
        return hit;
    }

    private static ImageSource Kaya()
    {
        if (_kaya != null) return _kaya;
        // Fills a 128x128 BGRA bitmap pixel by pixel. A per-pixel hash of the coordinates adds
        // noise of about ±5, and a darkening term grows with the row, from 0 at the top to nearly
        // 8 at the bottom.
        var bmp = new WriteableBitmap(128, 128, 96, 96, PixelFormats.Bgra32, null);
        var px = new byte[128 * 128 * 4];
        for (int yy = 0; yy < 128; yy++)
            for (int xx = 0; xx < 128; xx++)
            {
                // Only the low 8 bits of the hash are kept, so it ranges 0..255. The grain term
                // that follows therefore runs from -5 up to just under +5.
                var hash = ((xx * 374761393) ^ (yy * 668265263)) & 255;
                var grain = (hash - 128) / 128.0 * 5;
                var ring = yy / 128.0 * 8;
                int R = Clamp(232 + grain - ring), G = Clamp(196 + grain * 0.65 - ring * 0.70);
                int B = Clamp(138 + grain * 0.35 - ring * 0.35);
                int i = (yy * 128 + xx) * 4;
                // Bgra32 stores bytes in blue, green, red, alpha order. Alpha is fixed at 255, so
                // the texture is opaque.
                px[i] = (byte)B; px[i + 1] = (byte)G; px[i + 2] = (byte)R; px[i + 3] = 255;
            }
        bmp.WritePixels(new Int32Rect(0, 0, 128, 128), px, 128 * 4, 0);
        // Freezing makes the cached bitmap immutable. This lets one instance back the ImageBrush
        // of every window.
        bmp.Freeze();
        _kaya = bmp;
        return _kaya;
    }

    private static int Clamp(double n) => (int)Math.Clamp(n, 0, 255);

    private void DrawGrid()
    {
        var brush = new SolidColorBrush(GridLineColor);
        for (int i = 0; i < N; i++)
        {
            // Each pass draws one horizontal and one vertical line through the same offset. The
            // two border lines at i = 0 and i = N-1 are drawn thicker than the inner ones.
            double p = Pad + i * Cell;
            _canvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = Pad, Y1 = p, X2 = Pad + (N - 1) * Cell, Y2 = p,
                Stroke = brush, StrokeThickness = i == 0 || i == N - 1 ? 1.8 : 1.05
            });
            _canvas.Children.Add(new System.Windows.Shapes.Line
            {
                X1 = p, Y1 = Pad, X2 = p, Y2 = Pad + (N - 1) * Cell,
                Stroke = brush, StrokeThickness = i == 0 || i == N - 1 ? 1.8 : 1.05
            });
        }
        // Star-point dots, each 6 px and centred on its intersection by offsetting 3 px.
        foreach (var (x, y) in new[] { (3, 3), (3, 11), (11, 3), (11, 11), (7, 7) })
        {
            var dot = new Ellipse { Width = 6, Height = 6, Fill = brush, IsHitTestVisible = false };
            Canvas.SetLeft(dot, X(x) - 3);
            Canvas.SetTop(dot, Y(y) - 3);
            _canvas.Children.Add(dot);
        }
    }

    private static double X(int x) => Pad + x * Cell;
    private static double Y(int y) => Pad + y * Cell;

    private bool Hit(Point p, out int x, out int y)
    {
        // Rounds the pointer to the nearest line index on each axis, then accepts only points
        // within 0.42*Cell (about 11.76 px) of that intersection. For example, X = 50 gives
        // (50-36)/28 = 0.5, which Math.Round takes to 0; dx = 14 is outside the radius, so the
        // click misses.
        x = (int)Math.Round((p.X - Pad) / Cell);
        y = (int)Math.Round((p.Y - Pad) / Cell);
        if (!GomokuBoard.InRange(x, y)) return false;
        double dx = p.X - X(x), dy = p.Y - Y(y);
        return dx * dx + dy * dy <= (Cell * 0.42) * (Cell * 0.42);
    }

    private void OnBoardMove(object sender, MouseEventArgs e)
    {
        // Hides the preview whenever input is blocked, and also over occupied points or points too
        // far from an intersection.
        if (_foxTurn || _board.GameOver) { _ghost.Visibility = Visibility.Hidden; return; }
        var p = e.GetPosition(_canvas);
        if (!Hit(p, out int x, out int y) || _board.At(x, y) != GomokuSide.None)
        {
            _ghost.Visibility = Visibility.Hidden;
            return;
        }
        Canvas.SetLeft(_ghost, X(x) - 11);
        Canvas.SetTop(_ghost, Y(y) - 11);
        _ghost.Visibility = Visibility.Visible;
    }

    private void OnBoardDown(object sender, MouseButtonEventArgs e)
    {
        // Handled even when the click is ignored, so a press on the board never drags the window.
        e.Handled = true;
        if (_foxTurn || _board.GameOver) return;
        var p = e.GetPosition(_canvas);
        if (!Hit(p, out int x, out int y)) return;
        // TryPlace rejects occupied or otherwise illegal points. Such a click does nothing and the
        // idle timer keeps running.
        if (!_board.TryPlace(x, y)) return;
        StopPlayerWait();
        PaintStone(x, y, GomokuSide.Player);
        _ghost.Visibility = Visibility.Hidden;
        PlayNow.Update("gomoku", "playing", _board.Stones);
        // A winning or drawing move ends here, before the fox is asked to reply.
        if (FinishIfOver(x, y)) return;
        GomokuSpeak.OnPlayer(_board, x, y);
        ThinkThenMove();
    }

    private void ThinkThenMove()
    {
        _foxTurn = true;
        _status.Text = I18n.T("gomoku.turn.fox");
        _canvas.Cursor = Cursors.Wait;
        _think?.Stop();
        // The fox "thinks" for a random 420 to 849 ms (Random.Next(430) yields 0..429).
        _think = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(420 + Random.Shared.Next(430)) };
        // The timer stops itself and is cleared before FoxMove runs, so it fires exactly once per
        // turn.
        _think.Tick += (_, _) => { _think?.Stop(); _think = null; FoxMove(); };
        _think.Start();
    }

    private void FoxMove()
    {
        var pick = GomokuAi.Pick(_board, Random.Shared);
        // When the AI has no move, or its move is refused, the turn flag is released and
        // FinishIfOver decides whether the game has ended.
        if (pick is not var (x, y)) { _foxTurn = false; FinishIfOver(-1, -1); return; }
        // Measured against the board before the fox's stone is placed, then handed to
        // GomokuSpeak.OnFox.
        int before = GomokuAi.LineLen(_board, x, y, GomokuSide.Player);
        if (!_board.TryPlace(x, y)) { _foxTurn = false; FinishIfOver(-1, -1); return; }
        PaintStone(x, y, GomokuSide.Fox);
        PlayNow.Update("gomoku", "playing", _board.Stones);
        if (FinishIfOver(x, y)) return;
        _foxTurn = false;
        _canvas.Cursor = Cursors.Hand;
        _status.Text = I18n.T("gomoku.turn.you");
        GomokuSpeak.OnFox(_board, x, y, before);
        // Control returns to the player, and the idle nudge count restarts from zero.
        ArmPlayerWait();
    }

    private void PaintStone(int x, int y, GomokuSide who)
    {
        bool fox = who == GomokuSide.Fox;
        // 棋子 + 阴影 + 高光
        var stone = new Ellipse
        {
            Width = Cell - 4, Height = Cell - 4,
            Fill = new RadialGradientBrush
            {
                GradientOrigin = new Point(0.32, 0.28), Center = new Point(0.46, 0.48),
                RadiusX = 0.62, RadiusY = 0.62,
                GradientStops = fox
                    ? new GradientStopCollection
                    {
                        new(Color.FromRgb(240, 106, 72), 0),
                        new(Color.FromRgb(196, 58, 40), 0.5),
                        new(Color.FromRgb(138, 34, 22), 1)
                    }
                    : new GradientStopCollection
                    {
                        new(Color.FromRgb(90, 72, 60), 0),
                        new(Color.FromRgb(40, 24, 16), 0.48),
                        new(Color.FromRgb(12, 8, 6), 1)
                    }
            },
            Stroke = new SolidColorBrush(fox ? Color.FromRgb(106, 34, 18) : Color.FromRgb(8, 4, 2)),
            StrokeThickness = 0.8,
            Effect = new DropShadowEffect { Color = Colors.Black, Opacity = 0.35, BlurRadius = 4, ShadowDepth = 1.2, Direction = 250 },
            IsHitTestVisible = false
        };
        // The stone is Cell-4 = 24 px across, so subtracting 12 centres it on the intersection.
        Canvas.SetLeft(stone, X(x) - (Cell - 4) / 2);
        Canvas.SetTop(stone, Y(y) - (Cell - 4) / 2);
        _stones.Children.Add(stone);
        var hi = new Ellipse
        {
            Width = 7, Height = 5,
            Fill = new SolidColorBrush(Color.FromArgb(112, 255, 255, 255)), IsHitTestVisible = false
        };
        // A small translucent highlight is placed up and to the left of the stone's centre, as a
        // separate ellipse drawn above it.
        Canvas.SetLeft(hi, X(x) - 6);
        Canvas.SetTop(hi, Y(y) - 8);
        _stones.Children.Add(hi);
    }

    // 配置未到的新文案原样遮住 gomoku.* 键；认输/和局在落子循环外，必须就地兜底
    private static string Shown(string line, string fallbackKey) =>
        string.IsNullOrWhiteSpace(line) || line.StartsWith("gomoku.", StringComparison.Ordinal)
            ? I18n.T(fallbackKey)
            : line;

    private void NoteGomoku(string result)
    {
        // Clears the PlayNow status on every call. The flag is set only after logging succeeds, so
        // a failed log can be retried when the window closes.
        PlayNow.Clear();
        if (_gomokuNoted) return;
        try { InteractionLogger.Gomoku(App.Repo, result, _board.Stones); _gomokuNoted = true; }
        catch { }
    }

    private bool FinishIfOver(int x, int y)
    {
        // Returns false while the game continues. Once the game is over, it shuts down play and
        // returns true so the callers stop their move sequence.
        if (!_board.GameOver) return false;
        _foxTurn = false;
        _finished = true;
        _think?.Stop();
        _think = null;
        StopPlayerWait();
        _canvas.Cursor = Cursors.Hand;
        _ghost.Visibility = Visibility.Hidden;
        _again.Visibility = Visibility.Visible;
        // A finished game with no winner is a draw. The character returns to Idle, and the status
        // shows the draw line, passed through Shown in case the text came back as an untranslated
        // key.
        if (_board.Winner == GomokuSide.None)
        {
            try { App.CharacterManager.EndGomokuSit(AnimState.Idle); } catch { }
            NoteGomoku("draw");
            _status.Text = Shown(GomokuSpeak.OnOver(GomokuBeat.Draw, _board.Stones), "gomoku.draw");
            return true;
        }
        var who = _board.Winner;
        NoteGomoku(who == GomokuSide.Fox ? "fox" : "user");
        try
        {
            // A fox win plays Motion and a player win plays Jump. Failures in the character
            // manager are ignored so the board still finishes.
            App.CharacterManager.EndGomokuSit(who == GomokuSide.Fox ? AnimState.Motion : AnimState.Jump);
        }
        catch { }
        _status.Text = I18n.T(who == GomokuSide.Fox ? "gomoku.status.fox" : "gomoku.status.you");
        GomokuSpeak.OnOver(who == GomokuSide.Fox ? GomokuBeat.FoxWin : GomokuBeat.PlayerWin,
            _board.Stones);
        return true;
    }

    private void Restart()
    {
        _think?.Stop();
        _think = null;
        _foxTurn = false;
        _finished = false;
        _gomokuNoted = false;
        // A fresh GomokuBoard replaces the old one rather than being cleared. Clearing _stones
        // also removes the ghost, so it is added back.
        _board = new GomokuBoard();
        _stones.Children.Clear();
        _stones.Children.Add(_ghost);
        _ghost.Visibility = Visibility.Hidden;
        _again.Visibility = Visibility.Collapsed;
        _canvas.Cursor = Cursors.Hand;
        _status.Text = I18n.T("gomoku.turn.you");
        // GomokuSpeak is reset before the start line so state from the previous game does not
        // carry over.
        GomokuSpeak.Reset();
        GomokuSpeak.OnStart();
        try { App.CharacterManager.BeginGomokuSit(); } catch { }
        ArmPlayerWait();
    }

    private void ArmPlayerWait()
    {
        // Each arming restarts the nudge count and replaces any running timer with a new one. The
        // first nudge comes after 12 s.
        _hurries = 0;
        _wait?.Stop();
        _wait = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        _wait.Tick += OnPlayerWait;
        _wait.Start();
    }

    private void StopPlayerWait()
    {
        if (_wait is null) return;
        _wait.Stop();
        // The handler is detached as well as stopped, so a stale timer cannot call OnPlayerWait
        // later.
        _wait.Tick -= OnPlayerWait;
        _wait = null;
    }

    private void OnPlayerWait(object? sender, EventArgs e)
    {
        // The timer outlives turn changes, so each tick first checks that it is still the player's
        // move.
        if (_foxTurn || _finished || _board.GameOver) { StopPlayerWait(); return; }
        _hurries++;
        GomokuSpeak.OnHurry(_board.Stones);
        if (_hurries >= 2) { StopPlayerWait(); return; }
        // After the first nudge the interval grows to 18 s. The second nudge therefore lands about
        // 30 s after arming, and the timer then stops for good.
        if (_wait is not null) _wait.Interval = TimeSpan.FromSeconds(18);
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _think?.Stop();
        _think = null;
        StopPlayerWait();
        // If the game was never logged but at least one stone was placed, the result is read from
        // the board: winner, draw, or otherwise "resign".
        if (!_gomokuNoted && _board.Stones > 0)
        {
            var r = _board.Winner == GomokuSide.Fox ? "fox"
                : _board.Winner == GomokuSide.Player ? "user"
                : _board.Draw ? "draw" : "resign";
            NoteGomoku(r);
        }
        // A quiet exit, a finished game or an untouched board only releases the character. It ends
        // the Gomoku sit if one is active, or else drops the hold.
        if (QuietExit || _finished || _board.Stones <= 0)
        {
            try
            {
                if (App.CharacterManager.State == AnimState.Gomoku)
                    App.CharacterManager.EndGomokuSit(AnimState.Idle);
                else
                    App.CharacterManager.SetGomokuHold(false);
            }
            catch { }
            return;
        }
        // Closing mid-game is treated as the player resigning: the character spins and GomokuSpeak
        // delivers its resignation line.
        try { App.CharacterManager.EndGomokuSit(AnimState.Spin); } catch { }
        GomokuSpeak.OnResign();
    }
}
