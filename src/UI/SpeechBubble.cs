/*
 * Shows a short text in a borderless, transparent, always-on-top window that floats above an owner
 * window and then fades away. ShowQuote either calls Display at once or stores a closure in
 * _pendingShow for _delayTimer to run, so each new call replaces any quote still waiting. Display
 * shows the window at zero opacity, positions it after layout and fades it in, then arms
 * _hideTimer, which fades it out and hides it. A click or Dismiss hides it at once. _shownAt marks
 * when the current text appeared, so a new quote can be held back until the old one has had its
 * minimum reading time.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using WpfMedia = System.Windows.Media;

namespace ObviZo.UI;

/// <summary>
/// 气泡台词窗口。半透明圆角、不抢焦点、跟随宠物窗口。
/// </summary>
public class SpeechBubble : Window
{
    private readonly TextBlock _text;
    private readonly DispatcherTimer _hideTimer;
    private readonly DispatcherTimer _delayTimer;
    private Window? _owner;
    /// <summary>
    /// Holds the one quote waiting on _delayTimer; a later ShowQuote overwrites or clears it.
    /// </summary>
    private Action? _pendingShow;
    /// <summary>
    /// Set by Display; the MinValue start makes the elapsed time huge, so the first quote is never
    /// held back.
    /// </summary>
    private DateTime _shownAt = DateTime.MinValue;

    /// <summary>一条气泡至少让人读完这么久。</summary>
    private const int MinVisibleMs = 2500;

    /// <summary>
    /// These Win32 calls and flags are used only in OnSourceInitialized to add extended styles to
    /// the window handle.
    /// </summary>
    [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr hWnd, int nIndex);
    [DllImport("user32.dll")] private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);
    private const int GWL_EXSTYLE = -20;
    private const int WS_EX_NOACTIVATE = 0x0800_0000;
    private const int WS_EX_TOOLWINDOW = 0x0000_0080;

    public SpeechBubble()
    {
        // WPF accepts AllowsTransparency only together with WindowStyle.None; together they leave
        // just the rounded border visible.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = WpfMedia.Brushes.Transparent;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        // The window takes its size from the text, which wraps at 300 px, so the height is only
        // known after layout.
        SizeToContent = SizeToContent.WidthAndHeight;

        _text = new TextBlock
        {
            FontSize = 13,
            FontWeight = FontWeights.Bold,
            Foreground = WpfMedia.Brushes.White,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 300,
            LineHeight = 19,
        };

        var border = new Border
        {
            Background = new SolidColorBrush(WpfMedia.Color.FromArgb(0xE6, 0x2A, 0x2A, 0x33)),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12, 8, 12, 8),
            Child = _text,
            Effect = new WpfMedia.Effects.DropShadowEffect
            {
                Color = WpfMedia.Colors.Black,
                BlurRadius = 8,
                ShadowDepth = 2,
                Opacity = 0.5,
            },
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        Content = border;

        _hideTimer = new DispatcherTimer();
        // Stopping inside Tick makes the timer one-shot; Display sets a new interval and starts it
        // again for each quote.
        _hideTimer.Tick += (_, _) => { _hideTimer.Stop(); FadeOutAndHide(); };

        _delayTimer = new DispatcherTimer();
        _delayTimer.Tick += (_, _) => { _delayTimer.Stop(); _pendingShow?.Invoke(); };

        // A click hides at once with no fade, and stops the hide timer so a fade-out cannot start
        // later.
        MouseLeftButtonDown += (_, _) => { _hideTimer.Stop(); HideNow(); };
    }

    /// <param name="interrupt">
    /// true 则立即显示，无视“至少让人读完”的限制。
    /// </param>
    public void ShowQuote(Window owner, string text, int stayMs, int delayMs, bool interrupt = false)
    {
        _owner = owner;
        // Cancels any quote still waiting, so only the latest call is shown.
        _delayTimer.Stop();

        // 上一条还没被读完就会被新的顶掉：补足剩余的最短显示时间，绝不无限期拖着。
        if (!interrupt && delayMs == 0 && IsVisible && Opacity > 0.01)
        {
            // Example: if the current quote appeared 1000 ms ago, delayMs becomes 1500 and the new
            // quote waits until 2500 ms have passed; a caller-given delay is never changed.
            var shownMs = (DateTime.Now - _shownAt).TotalMilliseconds;
            if (shownMs < MinVisibleMs) delayMs = (int)(MinVisibleMs - shownMs);
        }
        _delayTimer.Stop();

        if (delayMs > 0)
        {
            _pendingShow = () => Display(text, stayMs);
            _delayTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
            _delayTimer.Start();
        }
        else
        {
            // Clears the stored closure so a delay timer stopped earlier cannot replay an older
            // quote.
            _pendingShow = null;
            Display(text, stayMs);
        }
    }

    public void Dismiss()
    {
        _delayTimer.Stop();
        _hideTimer.Stop();
        HideNow();
    }

    private void Display(string text, int stayMs)
    {
        // Stops the previous quote's timer so it cannot cut the new text short.
        _hideTimer.Stop();
        _text.FontFamily = UiTheme.Current;
        _text.Text = text;
        _shownAt = DateTime.Now;
        // The window is shown fully transparent first, so the old position and size are never seen
        // before Reposition runs.
        Opacity = 0;

        if (!IsVisible) Show();

        // 布局要在可见后算完才知道自己多高，再把位置校正一次。
        Topmost = false; Topmost = true;
        // Loaded priority runs after the layout pass, so ActualWidth and ActualHeight already fit
        // the new text.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            Reposition();
            BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
        }), DispatcherPriority.Loaded);

        // stayMs counts from this call and includes the 180 ms fade-in; the 400 ms fade-out comes
        // on top of it.
        _hideTimer.Interval = TimeSpan.FromMilliseconds(stayMs);
        _hideTimer.Start();
    }

    private void Reposition()
    {
        if (_owner is null) return;
        // Before the first layout the actual size is 0, so the set size is used instead.
        double w = ActualWidth > 0 ? ActualWidth : Width;
        double h = ActualHeight > 0 ? ActualHeight : Height;

        // Centres the bubble over the owner.
        double left = _owner.Left + _owner.Width / 2 - w / 2;
        // Example: owner Top 500 and a bubble 40 high give top 482, so the bubble overlaps the
        // owner by 22 px.
        double top = _owner.Top - h + 22;   // 与角色上沿略有重叠

        // 上方放不下就翻到下方，绝不能把字画到屏幕外——那就没人看得见了。
        var area = SystemParameters.WorkArea;
        // Example: with a work area from 0 to 1920 and w 200, a left of -30 becomes 0 and a left
        // of 1800 becomes 1720.
        left = Math.Max(area.Left, Math.Min(left, area.Right - w));
        // Places the bubble 2 px below the owner's lower edge.
        if (top < area.Top) top = _owner.Top + _owner.Height + 2;

        Left = left;
        Top = top;
    }

    private void FadeOutAndHide()
    {
        // Starting from the current opacity lets a fade-out begin in the middle of a fade-in
        // without a jump.
        var anim = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(400));
        anim.Completed += (_, _) => HideNow();
        BeginAnimation(OpacityProperty, anim);
    }

    private void HideNow()
    {
        // Removing the animation stops an animated value from holding Opacity, so the next Display
        // starts from its own value.
        BeginAnimation(OpacityProperty, null);
        Hide();
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // 气泡不该当窗口：不激活、不进 Alt-Tab。
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        int exStyle = GetWindowLong(hwnd, GWL_EXSTYLE);
        // OR-ing into the existing extended style keeps every bit already set and only adds these
        // two.
        SetWindowLong(hwnd, GWL_EXSTYLE, exStyle | WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW);
    }
}
