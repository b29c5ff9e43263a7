/*
 * Builds artwork-backed window content for the paper-style popups. Letter, Scrap and RankBoard
 * each pass one image's native pixel size and fractional content insets to Board. Board sizes and
 * places the caller's window and scales the image into it with a Viewbox. It then overlays the
 * content in the blank area, adds CloseMark, and makes empty space drag the window. Png loads
 * images from the ui assets folder. PaperScroll supplies a scroll viewer with a shared scroll-bar
 * style for content on these sheets.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObviZo.Core;
using Cursors = System.Windows.Input.Cursors;

namespace ObviZo.UI;

/// <summary>UI 艺术：贴图 + 正文层 + 关闭× + 拖动。
/// 三张板：journal-paper.png、scrap-note.png、rank-board.png。</summary>
public static class UiArt
{
    /// <summary>
    /// Returns null when the file is absent, which leaves the Image in Board blank. OnLoad reads
    /// the whole file during EndInit so no file handle stays open, and Freeze makes the bitmap
    /// immutable and shareable across threads.
    /// </summary>
    public static BitmapImage? Png(string file)
    {
        var path = Path.Combine(App.AssetsRoot, "ui", file);
        if (!File.Exists(path)) return null;
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.UriSource = new Uri(path, UriKind.Absolute);
        bi.EndInit();
        bi.Freeze();
        return bi;
    }

    /// <summary>纸面内容用的滚动容器：14px 细条、油墨色小圆角滑块的手绘纸风滚动条。</summary>
    public static ScrollViewer PaperScroll(UIElement content)
    {
        // CanContentScroll false makes the viewer scroll by pixels rather than by child item.
        // Horizontal scrolling is disabled, so content is measured against the viewport width.
        var sv = new ScrollViewer
        {
            Content = content,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            CanContentScroll = false,
        };
        // The style is parsed from XAML only on the first call and cached in _paperBar; every
        // later viewer reuses that same Style instance.
        if (_paperBar == null)
            _paperBar = (Style?)System.Windows.Markup.XamlReader.Parse(
                "<Style xmlns=\"http://schemas.microsoft.com/winfx/2006/xaml/presentation\"\n" +
                "       xmlns:x=\"http://schemas.microsoft.com/winfx/2006/xaml\"\n" +
                "       TargetType=\"ScrollBar\">\n" +
                "  <Setter Property=\"Width\" Value=\"14\"/>\n" +
                "  <Setter Property=\"MinWidth\" Value=\"14\"/>\n" +
                "  <Setter Property=\"Background\" Value=\"#33B8422A\"/>\n" +
                "  <Setter Property=\"Template\">\n" +
                "    <Setter.Value>\n" +
                "      <ControlTemplate TargetType=\"ScrollBar\">\n" +
                "        <Grid Background=\"#33B8422A\" Width=\"14\">\n" +
                "          <Track x:Name=\"PART_Track\" IsDirectionReversed=\"True\">\n" +
                "            <Track.DecreaseRepeatButton>\n" +
                "              <RepeatButton Command=\"ScrollBar.PageUpCommand\" Opacity=\"0\" Focusable=\"False\" IsTabStop=\"False\"/>\n" +
                "            </Track.DecreaseRepeatButton>\n" +
                "            <Track.IncreaseRepeatButton>\n" +
                "              <RepeatButton Command=\"ScrollBar.PageDownCommand\" Opacity=\"0\" Focusable=\"False\" IsTabStop=\"False\"/>\n" +
                "            </Track.IncreaseRepeatButton>\n" +
                "            <Track.Thumb>\n" +
                "              <Thumb Cursor=\"SizeNS\">\n" +
                "                <Thumb.Template>\n" +
                "                  <ControlTemplate TargetType=\"Thumb\">\n" +
                "                    <Border Background=\"#B8422A\" CornerRadius=\"4\" Margin=\"2,2\"/>\n" +
                "                  </ControlTemplate>\n" +
                "                </Thumb.Template>\n" +
                "              </Thumb>\n" +
                "            </Track.Thumb>\n" +
                "          </Track>\n" +
                "        </Grid>\n" +
                "      </ControlTemplate>\n" +
                "    </Setter.Value>\n" +
                "  </Setter>\n" +
                "</Style>");
        // Keying the style by typeof(ScrollBar) in this viewer's own resources makes it the
        // implicit style for this viewer's scroll bars, leaving other ScrollBars in the app
        // untouched.
        sv.Resources.Add(typeof(ScrollBar), _paperBar);
        return sv;
    }

    private static Style? _paperBar;

    /// <summary>纸面小窗：日记纸贴图作主窗背景。</summary>
    public static FrameworkElement Letter(UIElement content, Window win)
    {
        var area = SystemParameters.WorkArea;
        // 显示高度取工作区高减 48，夹在 640~920 之间，再按贴图宽高比换算宽度
        var displayW = Math.Min(920, Math.Max(640, area.Height - 48)) * 848 / 1140;
        return Board(win, "journal-paper.png", 848, 1140, displayW,
                     0.080, 0.075, 0.160, 0.130, content,
                     new Thickness(0, 12, 18, 0));
    }

    /// <summary>资讯小窗：便签贴图。</summary>
    public static FrameworkElement Scrap(UIElement content, Window win, double displayWidth = 640)
        => Board(win, "scrap-note.png", 1536, 864, displayWidth,
                 0.20, 0.20, 0.18, 0.18, content,
                 new Thickness(0, 26, 52, 0));

    /// <summary>通告板：纵向竖框贴图。</summary>
    public static FrameworkElement RankBoard(UIElement content, Window win, double displayWidth = 380)
        => Board(win, "rank-board.png", 864, 1536, displayWidth,
                 0.16, 0.22, 0.14, 0.16, content,
                 new Thickness(0, 20, 18, 0));

    /// <summary>贴图作主窗背景：窗口按贴图宽高比定尺寸、放在工作区左上角；
    /// 内容区按比例定位在纸面空白里，右上角放关闭×，按住空白处可拖动窗口。</summary>
    private static FrameworkElement Board(Window win, string file, double nativeW, double nativeH,
                                double displayWidth,
                                double left, double top, double right, double bottom,
                                UIElement content, Thickness closeMargin)
    {
        // Example for Scrap at its default width of 640: height = 640 × 864 / 1536 = 360, so the
        // content border gets margins of 128, 72, 115.2 and 64.8.
        double displayH = displayWidth * nativeH / nativeW; // 高按贴图比例
        win.Width = displayWidth;
        win.Height = displayH;
        var area = SystemParameters.WorkArea;
        // Places the window 24 units in from the work area's top-left corner.
        win.Left = area.Left + 24;
        win.Top = area.Top + 24;
        // The canvas keeps the image at native pixel size, and the Uniform Viewbox scales it to
        // the grid; the grid has the image's aspect ratio, so the art fills it exactly.
        var art = new Canvas { Width = nativeW, Height = nativeH };
        art.Children.Add(new System.Windows.Controls.Image
        {
            Width = nativeW, Height = nativeH, Stretch = System.Windows.Media.Stretch.Fill,
            Source = Png(file),
        });
        // 内容区边距按显示尺寸算，不随 Viewbox 缩放
        var grid = new Grid { Width = displayWidth, Height = displayH };
        grid.Children.Add(new Viewbox { Child = art, Stretch = System.Windows.Media.Stretch.Uniform });
        grid.Children.Add(new Border
        {
            Margin = new Thickness(displayWidth * left, displayH * top, displayWidth * right, displayH * bottom),
            Child = content,
            Background = System.Windows.Media.Brushes.Transparent,
        });
        grid.Children.Add(CloseMark(win, closeMargin));
        // Presses on the grid's empty areas bubble here and start a drag. CloseMark marks its
        // button-down as handled, so pressing the × never moves the window. The ButtonState check
        // keeps DragMove from throwing.
        grid.MouseLeftButtonDown += (_, e) =>
        {
            if (e.Handled) return;
            if (e.ButtonState == MouseButtonState.Pressed) win.DragMove();
        };
        return grid;
    }

    /// <summary>关闭×：无底，只有×字样。静止 100%、悬停 55%；松开鼠标即关闭窗口。</summary>
    private static FrameworkElement CloseMark(Window win, Thickness margin)
    {
        var cinnabar = new SolidColorBrush(Color.FromRgb(0xB8, 0x42, 0x2A));
        var mark = new TextBlock
        {
            Text = "×", FontSize = 18,
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI, Microsoft YaHei UI"),
            Foreground = cinnabar, HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        var b = new Border
        {
            Width = 28, Height = 28, Background = System.Windows.Media.Brushes.Transparent,
            Cursor = Cursors.Hand, HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top, Margin = margin,
            Child = mark, ToolTip = I18n.T("info.close"),
        };
        // Marking the press as handled stops Board's grid from starting DragMove; only the release
        // closes the window.
        b.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
        b.MouseLeftButtonUp += (_, e) => { e.Handled = true; win.Close(); };
        b.MouseEnter += (_, _) => mark.Opacity = 0.55;
        b.MouseLeave += (_, _) => mark.Opacity = 1.0;
        return b;
    }
}
