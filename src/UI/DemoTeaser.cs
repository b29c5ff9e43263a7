/*
 * Builds the localized demo teaser as a wrapped, slightly translucent text block styled by the
 * caller, or returns null when AI features are enabled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>Shared demo teaser line.</summary>
public static class DemoTeaser
{
    /// <summary>Null in full mode.</summary>
    public static TextBlock? Line(Brush foreground, double fontSize, Thickness margin)
    {
        // Callers must handle null, because no element is created in this case.
        if (FeatureFlags.AiEnabled)
            return null;
        return new TextBlock
        {
            Text = I18n.T("demo.teaser.ai"),
            FontSize = fontSize,
            Foreground = foreground,
            TextWrapping = TextWrapping.Wrap,
            TextAlignment = TextAlignment.Left,
            Margin = margin,
            Opacity = 0.92,
        };
    }
}
