/*
 * Builds a WPF element for a hexagram: Build reads six line values and adds one row per line to a
 * vertical stack, starting at index 5 so that index 0 sits at the bottom. A value of 1 gives one
 * full bar from Bar and any other value gives two half bars. The row whose 1-based number equals
 * dongYao is drawn in cinnabar and shows a dot.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>Draws a hexagram's six lines, the first line at the bottom, the moving line in cinnabar.</summary>
public static class HexagramView
{
    private static readonly Color InkColor = Color.FromRgb(58, 40, 24);
    private static readonly Color CinnabarColor = Color.FromRgb(184, 66, 42);
    private const double LineWidth = 84;
    private const double LineHeight = 8;
    private const double Gap = 12;

    public static FrameworkElement Build(Hexagram hex, int dongYao)
    {
        var ink = new SolidColorBrush(InkColor);
        var cinnabar = new SolidColorBrush(CinnabarColor);
        int[] lines = hex.SixLines();
        var stack = new StackPanel();
        // Added from the sixth line down, so the first line ends at the bottom.
        for (int i = 5; i >= 0; i--)
        {
            // dongYao counts from 1, so dongYao 3 marks index 2, and 0 or anything above 6 marks
            // no row.
            bool moving = i + 1 == dongYao;
            var brush = moving ? cinnabar : ink;
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
            if (lines[i] == 1)
                row.Children.Add(Bar(LineWidth, brush));
            else
            {
                // (84 − 12) / 2 = 36, so the two halves plus the gap span the same 84 as a solid
                // line.
                double half = (LineWidth - Gap) / 2;
                row.Children.Add(Bar(half, brush));
                row.Children.Add(Bar(half, brush, Gap));
            }
            // Hidden rather than Collapsed keeps the dot's space in every row, so rows without the
            // moving line stay aligned with the one that has it.
            row.Children.Add(new Ellipse
            {
                Width = 6,
                Height = 6,
                Fill = cinnabar,
                Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Visibility = moving ? Visibility.Visible : Visibility.Hidden,
            });
            stack.Children.Add(row);
        }
        return stack;
    }

    private static Rectangle Bar(double width, Brush brush, double left = 0) => new()
    {
        Width = width,
        Height = LineHeight,
        Fill = brush,
        RadiusX = 1,
        RadiusY = 1,
        Margin = new Thickness(left, 0, 0, 0),
    };
}
