/*
 * Builds a borderless, transparent, always-on-top window that shows a hide-and-seek record from a
 * HideSeekHardLedger. With zero wins it shows one centred message. Otherwise it shows a stack with
 * the best time, the win count, and one numbered row for each value of RankedSeconds, in the order
 * the ledger yields them. The chosen content is wrapped by UiArt.RankBoard at width 380, and the
 * window itself is passed in too.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>The "fastest time" book — best time plus the top finds.</summary>
public sealed class HideSeekRecordWindow : Window
{
    public HideSeekRecordWindow(HideSeekHardLedger ledger)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = UiTheme.LetterBody();

        var ink = new SolidColorBrush(Color.FromRgb(58, 40, 24));
        var muted = new SolidColorBrush(Color.FromRgb(106, 74, 50));
        UIElement inner;
        // The other branch reads BestSeconds with .Value, so it relies on a nonzero WinCount
        // meaning a best time has been recorded.
        if (ledger.WinCount == 0)
        {
            inner = new TextBlock
            {
                Text = I18n.T("seek.book.empty"),
                FontSize = 20, TextWrapping = TextWrapping.Wrap,
                TextAlignment = TextAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                LineHeight = 32, LineStackingStrategy = LineStackingStrategy.BlockLineHeight,
                Foreground = ink
            };
        }
        else
        {
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Top };
            stack.Children.Add(new TextBlock
            {
                Text = I18n.T("seek.book.best", ("s", ledger.BestSeconds!.Value.ToString())),
                FontSize = 20, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center, Foreground = ink
            });
            // The 18-unit bottom margin sets the header lines apart from the ranked rows below
            // them.
            stack.Children.Add(new TextBlock
            {
                Text = I18n.T("seek.book.count", ("n", ledger.WinCount.ToString())),
                FontSize = 15, TextAlignment = TextAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 6, 0, 18), Foreground = muted
            });
            // Row numbers start at 1, so the first value from RankedSeconds is shown as row 1, the
            // second as row 2, and so on.
            int i = 1;
            foreach (var sec in ledger.RankedSeconds)
            {
                stack.Children.Add(new TextBlock
                {
                    Text = I18n.T("seek.book.row", ("n", i.ToString()), ("s", sec.ToString())),
                    FontSize = 18, TextAlignment = TextAlignment.Center,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    Margin = new Thickness(0, 8, 0, 0), Foreground = ink
                });
                i++;
            }
            inner = stack;
        }
        Content = UiArt.RankBoard(inner, this, 380);
    }
}
