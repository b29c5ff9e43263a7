/*
 * Builds clickable text chips from a Border and a TextBlock, using shared static brushes for two
 * looks. Create wires hover colour swaps and a click callback, and SetText later changes the label
 * of a chip it made.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ObviZo.UI;

// Rounded chip button.
// Primary: cinnabar fill + white semibold text. Ghost: transparent with a muted border.
public static class PaperButton
{
    public enum Variant { Primary, Ghost }

    private static readonly SolidColorBrush Cinnabar = new(Color.FromRgb(184, 66, 42));
    private static readonly SolidColorBrush CinnabarDeep = new(Color.FromRgb(154, 51, 34));
    private static readonly SolidColorBrush Mute = new(Color.FromRgb(106, 74, 50));
    /// <summary>
    /// Alpha 20 out of 255 gives a faint brown tint used as the Ghost hover fill.
    /// </summary>
    private static readonly SolidColorBrush Paper = new(Color.FromArgb(20, 106, 74, 50));
    private static readonly SolidColorBrush White = Brushes.White;

    public static Border Create(string text, Action onClick, Variant variant = Variant.Primary,
        double fontSize = 13, bool alignLeft = false, bool fullWidth = false)
    {
        var isPrimary = variant == Variant.Primary;
        var label = new TextBlock
        {
            Text = text,
            FontFamily = UiTheme.LetterBody(),
            FontSize = fontSize,
            FontWeight = isPrimary ? FontWeights.SemiBold : FontWeights.Normal,
            Foreground = isPrimary ? White : Mute,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var fill = isPrimary ? Cinnabar : Brushes.Transparent;
        var hoverFill = isPrimary ? CinnabarDeep : Paper;
        Brush edge = isPrimary ? CinnabarDeep : Mute;

        var border = new Border
        {
            CornerRadius = new CornerRadius(6),
            BorderBrush = edge,
            BorderThickness = new Thickness(1),
            Background = fill,
            Padding = new Thickness(20, 7, 20, 7),
            Cursor = Cursors.Hand,
            Child = label,
            HorizontalAlignment = fullWidth ? HorizontalAlignment.Stretch
                : alignLeft ? HorizontalAlignment.Left : HorizontalAlignment.Center,
            Margin = new Thickness(0, 6, 0, 0),
            ToolTip = text,
        };

        border.MouseEnter += (_, _) => border.Background = hoverFill;
        border.MouseLeave += (_, _) => border.Background = fill;
        // Marking the press handled keeps parent elements from also reacting to it.
        border.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        // The callback runs on left-button release over the chip, and the event is marked handled
        // as well.
        border.MouseLeftButtonUp += (_, e) => { e.Handled = true; onClick(); };
        return border;
    }

    public static void SetText(Border chip, string text)
    {
        // A child that is not a TextBlock is left unchanged; chips from Create always have a
        // TextBlock child.
        if (chip.Child is TextBlock tb) tb.Text = text;
    }
}
