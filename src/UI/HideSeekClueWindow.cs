using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>The clue card shown while the pet is hidden: round label, clue and seconds left.</summary>
public sealed class HideSeekClueWindow : Window
{
    private readonly TextBlock _seconds;

    public HideSeekClueWindow(string clue, int seconds, string roundLabel)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        // The player is searching in another window, so showing the card does not take focus.
        ShowActivated = false;
        ResizeMode = ResizeMode.NoResize;
        Width = 280;
        SizeToContent = SizeToContent.Height;
        FontFamily = UiTheme.Current;

        var ink = new SolidColorBrush(Color.FromRgb(42, 66, 56));
        var red = new SolidColorBrush(Color.FromRgb(224, 92, 76));
        var stack = new StackPanel();
        stack.Children.Add(new TextBlock
        {
            Text = roundLabel, FontSize = 13, FontWeight = FontWeights.SemiBold, Foreground = red
        });
        stack.Children.Add(new TextBlock
        {
            Text = clue, FontSize = 15, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 6, 0, 8), Foreground = ink
        });
        _seconds = new TextBlock { FontSize = 14, HorizontalAlignment = HorizontalAlignment.Right, Foreground = red };
        stack.Children.Add(_seconds);
        SetSeconds(seconds);

        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(255, 252, 246)),
            BorderBrush = red,
            BorderThickness = new Thickness(1.2),
            CornerRadius = new CornerRadius(12),
            Padding = new Thickness(16, 12, 16, 12),
            Child = stack
        };

        // Top-right corner of the work area, clear of the middle where the search happens.
        var work = SystemParameters.WorkArea;
        Left = work.Right - Width - 16;
        Top = work.Top + 16;
    }

    public void SetSeconds(int seconds) =>
        _seconds.Text = I18n.T("seek.clue.left", ("s", seconds.ToString()));
}
