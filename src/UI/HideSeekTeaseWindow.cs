/*
 * Shows a short teasing message, chosen at random, in a small borderless topmost bubble near the
 * middle of the work area. ShowTease picks one of three localization keys, builds the window and
 * its rounded border, places and shows it, then starts a one-shot DispatcherTimer. The bubble
 * closes after 2.4 seconds if it is still visible, or earlier when it is clicked. Nothing is
 * stored after the call returns.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>The brief teasing bubble.</summary>
public static class HideSeekTeaseWindow
{
    private static readonly string[] Keys =
        { "seek.tease.0", "seek.tease.1", "seek.tease.2" };

    public static void ShowTease()
    {
        // Random.Shared.Next(3) returns 0, 1 or 2, so each of the three keys can be picked.
        var msg = I18n.T(Keys[Random.Shared.Next(Keys.Length)]);

        // Declared as null first so the click and timer lambdas below can capture the variable
        // that holds the window.
        Window? win = null;
        win = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            FontFamily = UiTheme.Current
        };
        var box = new Border
        {
            MaxWidth = 260,
            Background = new SolidColorBrush(Color.FromRgb(255, 252, 246)),
            BorderBrush = new SolidColorBrush(Color.FromRgb(224, 92, 76)),
            BorderThickness = new Thickness(1.2),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            Child = new TextBlock
            {
                Text = msg,
                FontSize = 14,
                TextWrapping = TextWrapping.Wrap,
                Foreground = new SolidColorBrush(Color.FromRgb(42, 66, 56))
            }
        };
        win.Content = box;
        win.MouseLeftButtonDown += (_, e) => { if (e.ClickCount >= 1) win.Close(); };

        var work = SystemParameters.WorkArea;
        // Fixed offsets are used instead of the measured size: on a 1920×1040 work area at the
        // origin, Left is 960 - 80 = 880 and Top is 520 - 40 = 480.
        win.Left = work.Left + work.Width / 2 - 80;
        win.Top = work.Top + work.Height / 2 - 40;
        win.Show();

        var t = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2.4) };
        t.Tick += (_, _) =>
        {
            // The timer is stopped first, so the close runs only once.
            t.Stop();
            // The visibility check covers a bubble the user has already closed by clicking, and
            // any exception from closing is ignored.
            try { if (win != null && win.IsVisible) win.Close(); } catch { }
        };
        t.Start();
    }
}
