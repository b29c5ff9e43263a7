/*
 * Builds two borderless, topmost modal popups for the travel flow: a destination picker and a
 * letter window. Both start from NewChrome, a transparent frameless window centred on screen. Each
 * then sets Owner and blocks in ShowDialog until the window closes. The picker wraps its
 * StackPanel in Frame, which paints a rounded dark card and lets the user drag the window by it.
 * The letter window hands its whole content to LetterSheet.Create instead. Visible text comes from
 * I18n.T keys.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObviZo.Core;
using WpfCursors = System.Windows.Input.Cursors;

namespace ObviZo.UI;

/// <summary>旅途的两个弹窗：选终点（AskDestination）/ 信封（ShowLetter）。</summary>
public static class TravelPopups
{
    /// <summary>
    /// Returns the key of the clicked button: "qingqiu", "reddust", "heaven" or "skip". ShowDialog
    /// blocks until a button's callback sets picked and closes the window, so picked is read only
    /// after the choice. If the window closes by any other route, null comes back, which callers
    /// can tell apart from "skip".
    /// </summary>
    public static string? AskDestination(Window? owner)
    {
        var win = NewChrome(I18n.T("travel.window"), 340, 280);
        var panel = new StackPanel { Margin = new Thickness(18) };
        panel.Children.Add(Title(I18n.T("travel.lead")));
        panel.Children.Add(Hint(I18n.T("travel.hint")));

        string? picked = null;
        panel.Children.Add(DestButton(I18n.T("travel.qingqiu"), I18n.T("travel.qingqiu_sub"),
            () => { picked = "qingqiu"; win.Close(); }));
        panel.Children.Add(DestButton(I18n.T("travel.reddust"), I18n.T("travel.reddust_sub"),
            () => { picked = "reddust"; win.Close(); }));
        panel.Children.Add(DestButton(I18n.T("travel.heaven"), I18n.T("travel.heaven_sub"),
            () => { picked = "heaven"; win.Close(); }));
        panel.Children.Add(SkipButton(I18n.T("travel.skip"), () => { picked = "skip"; win.Close(); }));

        win.Content = Frame(panel);
        // Owner is assigned just before ShowDialog; a null owner leaves the dialog unowned, and
        // Topmost still keeps it above other windows.
        win.Owner = owner;
        win.ShowDialog();
        return picked;
    }

    /// <summary>
    /// Shows the letter for dest modally at 820 by 490, titled with the destination's display name;
    /// LetterSheet.Create is handed the window's Close method and the window itself.
    /// </summary>
    public static void ShowLetter(Window? owner, string dest, string body)
    {
        var win = NewChrome(TravelPlanner.DestName(dest) + " · " + I18n.T("travel.letter_title"), 820, 490);
        win.Content = LetterSheet.Create(dest, body, win.Close, win);
        // PreviewKeyDown tunnels from the window down, so Escape closes the letter even when a
        // focused child control would otherwise handle the key.
        win.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
        win.Owner = owner;
        win.ShowDialog();
    }

    /// <summary>
    /// WPF allows AllowsTransparency only with WindowStyle.None; with the transparent background,
    /// this lets the rounded frame or artwork define the visible shape, while NoResize and
    /// ShowInTaskbar false keep it a fixed-size popup.
    /// </summary>
    private static Window NewChrome(string title, double w, double h) => new()
    {
        Title = title, Width = w, Height = h,
        WindowStyle = WindowStyle.None, AllowsTransparency = true,
        Background = Brushes.Transparent,
        WindowStartupLocation = WindowStartupLocation.CenterScreen,
        ShowInTaskbar = false, Topmost = true, ResizeMode = ResizeMode.NoResize,
    };

    private static Border Frame(UIElement child)
    {
        // An alpha of 242 of 255 makes the card almost opaque, and the 10-unit margin leaves a
        // transparent rim inside the window edge.
        var c = new Border
        {
            Background       = new SolidColorBrush(Color.FromArgb(242, 26, 26, 46)),
            CornerRadius     = new CornerRadius(12),
            BorderBrush      = new SolidColorBrush(Color.FromArgb(85, 255, 255, 255)),
            BorderThickness  = new Thickness(1),
            Margin           = new Thickness(10),
            Child            = child,
        };
        c.MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is down, hence the state check; the window is
            // looked up from the border because Frame is not given one.
            if (e.ButtonState == MouseButtonState.Pressed)
                Window.GetWindow(c)?.DragMove();
        };
        return c;
    }

    private static TextBlock Title(string t) => new()
    {
        Text = t, FontSize = 15, FontWeight = FontWeights.SemiBold,
        Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0xD7, 0x00)),
        Margin = new Thickness(0, 0, 0, 8), TextWrapping = TextWrapping.Wrap,
    };

    private static TextBlock Hint(string t) => new()
    {
        Text = t, FontSize = 12, Foreground = new SolidColorBrush(Color.FromRgb(0xAA, 0xAA, 0xAA)),
        Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap,
    };

    private static Button DestButton(string title, string sub, Action click)
    {
        var inner = new StackPanel { Margin = new Thickness(10, 6, 10, 6) };
        inner.Children.Add(new TextBlock
        {
            Text = title, Foreground = Brushes.White, FontSize = 14,
        });
        inner.Children.Add(new TextBlock
        {
            Text = sub, Foreground = new SolidColorBrush(Color.FromRgb(0x99, 0x99, 0x99)), FontSize = 11,
        });
        var b = new Button
        {
            Content = inner,
            Margin = new Thickness(0, 0, 0, 8),
            Background = new SolidColorBrush(Color.FromRgb(0x2A, 0x2A, 0x3E)),
            BorderThickness = new Thickness(0),
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Cursor = WpfCursors.Hand,
        };
        b.Click += (_, _) => click();
        return b;
    }

    private static Button SkipButton(string title, Action click)
    {
        var b = new Button
        {
            Content = title,
            Margin = new Thickness(0, 4, 0, 0),
            Height = 30,
            Background = Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)),
            BorderThickness = new Thickness(0),
            Cursor = WpfCursors.Hand,
        };
        b.Click += (_, _) => click();
        return b;
    }
}
