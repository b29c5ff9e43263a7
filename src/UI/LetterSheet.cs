/*
 * Shows a letter in two stages inside a WPF window: a sealed envelope, then the letter paper.
 * Create puts the envelope view into a host Grid and sizes the window. Releasing the mouse on the
 * seal calls OpenPaper, which stacks the paper on top, cross-fades the two, and removes the
 * envelope once its fade ends. Each stage is a fixed-size Canvas in its background image's pixel
 * space, scaled into the window by a Viewbox. Both stages let the user drag the window from empty
 * space. SizeWindow resizes and re-centres the window at each stage.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using ObviZo.Core;

namespace ObviZo.UI
{
    /// 信件展示：先显示封好的信封，点击火漆印开封后切换到信纸阅读，点确认关闭。
    public static class LetterSheet
    {
        /// <summary>
        /// Design-space sizes for the two canvases; every Canvas.SetLeft/SetTop below is in these
        /// units, and the Viewbox does the real scaling.
        /// </summary>
        const double EnvW = 1536, EnvH = 864;        // letter-envelope.png 比例 16:9
        const double PaperW = 768, PaperH = 1024;     // letter-paper.png 比例 3:4
        static readonly Color Ink = Color.FromRgb(0x4A, 0x32, 0x1C);
        static readonly Color AddressInk = Color.FromRgb(0x2A, 0x16, 0x0A); // 深墨，用于地址文字
        static readonly Color Cinnabar = Color.FromRgb(0xB8, 0x42, 0x2A);

        /// 主入口：返回承载信封/信纸的容器。close 为关闭回调。
        public static FrameworkElement Create(string dest, string body, Action close, Window win)
        {
            // The same Grid hosts both stages; OpenPaper relies on the envelope being child 0 when
            // the paper is appended.
            Grid host = new Grid();                  // 信封/信纸叠加
            // The seal callback captures host, so the paper is later added to this same Grid
            // rather than replacing the window content.
            host.Children.Add(EnvelopeView(dest, () => OpenPaper(host, dest, body, close, win), win));
            SizeWindow(win, 820, 490);
            return host;
        }

        static void OpenPaper(Grid host, string dest, string body, Action close, Window win)
        {
            FrameworkElement paper = PaperView(dest, body, close, win);
            // Opacity is set to 0 before adding because fadeIn waits 80 ms (BeginTime); until then
            // the base value shows, so the paper would otherwise flash at full opacity.
            paper.Opacity = 0;
            host.Children.Add(paper);                 // 叠在信封上：信纸淡入，信封同时淡出。
            DoubleAnimation fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(240));
            // Timing overlap: the envelope fades over 0–240 ms while the paper fades in over
            // 80–400 ms.
            DoubleAnimation fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(320)) { BeginTime = TimeSpan.FromMilliseconds(80) };
            // When the envelope's fade finishes, every child below the topmost one is removed,
            // leaving only the last-added paper.
            fadeOut.Completed += (_, _) =>
            {
                while (host.Children.Count > 1) host.Children.RemoveAt(0);   // 移除信封
            };
            // Children[0] is still the envelope here, because the paper was appended after it.
            host.Children[0].BeginAnimation(UIElement.OpacityProperty, fadeOut);
            paper.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            // The window switches to the portrait size at once, while the cross-fade is still
            // running.
            SizeWindow(win, 560, 770);
        }

        // --- 信封阶段：信封图片铺底，地址文字叠印其上 ---
        static FrameworkElement EnvelopeView(string dest, Action openSeal, Window win)
        {
            Canvas canvas = new Canvas { Width = EnvW, Height = EnvH };
            canvas.Children.Add(new Image { Source = UiPng("letter-envelope.png"), Width = EnvW, Height = EnvH, Stretch = Stretch.Fill });

            // 地址：FormattedText 转 Geometry 后用 Path 绘制，深墨填充并加同色描边。
            string vocative = UserProfile.Vocative;
            // First address line is left-aligned at x 248 with its baseline at y 605, size 52; the
            // full-width spaces separate the localized phrase from the user's vocative.
            canvas.Children.Add(AddressLine(I18n.T("travel.letter_please") + "　　" + vocative + "　" + I18n.T("travel.letter_to"),
                248, 605, 52));
            // Second line sits lower (baseline 694) and smaller (38); its text depends on the
            // destination through LetterFrom.
            canvas.Children.Add(AddressLine(LetterFrom(dest), 248, 694, 38));
            // 火漆印：透明点击区，点击开封
            Ellipse seal = new Ellipse { Width = 230, Height = 220, Fill = Brushes.Transparent,
                Stroke = new SolidColorBrush(Color.FromArgb(0, 0xC4, 0x3A, 0x32)), StrokeThickness = 3, Cursor = Cursors.Hand,
                ToolTip = I18n.T("travel.letter_seal_hint") };
            // The seal's centre is (640+115, 348+110) = (755, 458); the pulse ring below is 6
            // units larger and offset by 3, so it shares that centre.
            Canvas.SetLeft(seal, 640); Canvas.SetTop(seal, 348);   // 精确位在图片火漆区中心
            // Marking the press handled keeps it from bubbling to the canvas handler, which would
            // otherwise start DragMove.
            seal.MouseLeftButtonDown += (_, e) => e.Handled = true;
            // The letter opens on button release, not on press.
            seal.MouseLeftButtonUp += (_, e) => { e.Handled = true; openSeal(); };
            // 火漆区上的脉动环，提示可点击（IsHitTestVisible=false 不挡点击）
            // 透明度 0.12↔0.55，1400ms 往返
            Ellipse pulse = new Ellipse { Width = 236, Height = 226, Fill = Brushes.Transparent,
                Stroke = new SolidColorBrush(Color.FromArgb(0x88, 0xD4, 0x6A, 0x32)), StrokeThickness = 2.2, IsHitTestVisible = false };
            Canvas.SetLeft(pulse, 637); Canvas.SetTop(pulse, 345);
            // The sine ease smooths both ends of each swing; the opacity multiplies the stroke's
            // own 0x88 alpha.
            DoubleAnimation pulseAnim = new DoubleAnimation(0.12, 0.55, TimeSpan.FromMilliseconds(1400)) { AutoReverse = true, RepeatBehavior = RepeatBehavior.Forever, EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut } };
            pulse.BeginAnimation(UIElement.OpacityProperty, pulseAnim);
            // The pulse is added before the seal so the seal is on top in z-order.
            canvas.Children.Add(pulse);
            canvas.Children.Add(seal);
            // 可拖窗：空白处可拖动
            canvas.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == seal) return; if (e.ButtonState == MouseButtonState.Pressed) win.DragMove(); };
            Viewbox vb = new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
            vb.Margin = new Thickness(8);            // 留少许余量，防图被边缘截切
            return vb;
        }

        // --- 信纸阶段：正文 + 落款 + 确认按钮 ---
        static FrameworkElement PaperView(string dest, string body, Action close, Window win)
        {
            Canvas canvas = new Canvas { Width = PaperW, Height = PaperH };
            canvas.Children.Add(new Image { Source = UiPng("letter-paper.png"), Width = PaperW, Height = PaperH, Stretch = Stretch.Fill });

            // The raw body is parsed into greeting, paragraphs and closing, then flattened into
            // one newline-separated string for a single TextBlock.
            string text = ComposeLetter(LetterTypesetter.Parse(body));
            TextBlock bodyText = new TextBlock
            {
                Text = text, FontFamily = UiTheme.LetterBody(), FontSize = 20,
                Foreground = new SolidColorBrush(Ink), TextWrapping = TextWrapping.Wrap,
                LineHeight = 40, LineStackingStrategy = LineStackingStrategy.BlockLineHeight, TextAlignment = TextAlignment.Left,
                Width = 598, Height = 680
            };
            Canvas.SetLeft(bodyText, 84);
            Canvas.SetTop(bodyText, 201);
            // 内容过长时逐步缩小字号，最小 15
            bodyText.Height = double.NaN;
            bodyText.Measure(new Size(598, double.PositiveInfinity));
            // Shrink loop: starting at 20, it measures again after each 1-point step and stops
            // once the text fits in 684 or the size reaches 15, so there are at most 5 steps.
            while (bodyText.DesiredSize.Height > 684 && bodyText.FontSize > 15)
            { bodyText.FontSize -= 1; bodyText.Measure(new Size(598, double.PositiveInfinity)); }
            // The fixed height is restored after sizing; text that still does not fit at size 15
            // stays inside a 680-high box.
            bodyText.Height = 680;
            canvas.Children.Add(bodyText);

            // The signer line is drawn at a fixed point near the bottom right, above the confirm
            // button.
            TextBlock from = new TextBlock { Text = I18n.T("travel.signer"), FontFamily = UiTheme.LetterBody(), FontSize = 22, Foreground = new SolidColorBrush(Ink) };
            Canvas.SetLeft(from, 520); Canvas.SetTop(from, 900);
            canvas.Children.Add(from);
            // The confirm button directly invokes the caller's close callback.
            Border done = PaperButton.Create(I18n.T("travel.letter_ok"), close, PaperButton.Variant.Primary, 14);
            Canvas.SetLeft(done, 488); Canvas.SetTop(done, 942);
            canvas.Children.Add(done);
            canvas.MouseLeftButtonDown += (_, e) => { if (e.OriginalSource == done) return; if (e.ButtonState == MouseButtonState.Pressed) win.DragMove(); };

            Viewbox vb = new Viewbox { Stretch = Stretch.Uniform, Child = canvas };
            vb.Margin = new Thickness(8);
            return vb;
        }

        /// <summary>
        /// Draws one address line as a filled and stroked Path, so the glyph outlines can be
        /// thickened, which plain text rendering cannot do.
        /// </summary>
        static System.Windows.Shapes.Path AddressLine(string text, double x, double lineY, double size)
        {
            Typeface tf = new Typeface(new FontFamily("Microsoft YaHei, Microsoft YaHei UI"),
                                       FontStyles.Normal, FontWeights.ExtraBold, FontStretches.Normal);
            FormattedText ft = new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight, tf, size, new SolidColorBrush(AddressInk), 1.0);
            // BuildGeometry 的原点在文本左上角，减去 Baseline 使文本基线对齐 lineY
            Geometry geo = ft.BuildGeometry(new Point(x, lineY - ft.Baseline));
            // Freezing makes the geometry immutable, so WPF does not have to track changes to it.
            geo.Freeze();
            System.Windows.Shapes.Path line = new System.Windows.Shapes.Path { Data = geo };
            line.Fill = new SolidColorBrush(AddressInk);
            line.Stroke = new SolidColorBrush(AddressInk);   // 同色描边，加粗笔画
            // Stroke example: size 52 gives 2.184 and size 38 gives 1.596; the 1.4 floor only
            // applies below size ≈33.3.
            line.StrokeThickness = Math.Max(1.4, size * 0.042);   // 描边随字号缩放
            line.StrokeLineJoin = PenLineJoin.Round;          // 圆角连接
            // The line ignores hits, so presses on the address text fall through to the canvas
            // drag handler.
            line.IsHitTestVisible = false;
            return line;
        }

        /// <summary>
        /// Builds the letter text as the greeting, then the body paragraphs, then the closing, each
        /// passed through Personalize and joined with "\n".
        /// </summary>
        static string ComposeLetter(LetterParts parts)
        {
            System.Collections.Generic.List<string> paragraphs = new();
            // The greeting and closing are added untrimmed and without an indent; only body
            // paragraphs are trimmed and indented.
            if (parts.Greeting.Length > 0) paragraphs.Add(UserProfile.Personalize(parts.Greeting));
            foreach (string p in parts.Body)   // 正文段落：段首缩进，以引号开头的段落不缩进
            {
                string t = UserProfile.Personalize(p).Trim();
                // Body paragraphs that are empty after trimming are dropped, so blank lines in the
                // source do not produce empty lines.
                if (t.Length == 0) continue;
                if (!t.StartsWith("「", StringComparison.Ordinal) && !t.StartsWith("『", StringComparison.Ordinal)) t = "　　" + t;
                paragraphs.Add(t);
            }
            if (parts.Closing.Length > 0) paragraphs.Add(UserProfile.Personalize(parts.Closing));
            return string.Join("\n", paragraphs);
        }

        // 按目的地选择落款
        static string LetterFrom(string dest) => dest switch
        {
            "qingqiu" => I18n.T("travel.letter_sign_qingqiu"),
            "reddust" => I18n.T("travel.letter_sign_reddust"),
            "heaven"  => I18n.T("travel.letter_sign_heaven"),
            _ => I18n.T("travel.letter_sign_qingqiu")
        };

        /// <summary>
        /// Example: a work area at (0,0) of 1920×1040 with an 820×490 window gives Left 550 and Top
        /// 275.
        /// </summary>
        static void SizeWindow(Window win, double w, double h)
        {
            win.Width = w; win.Height = h;
            Rect wa = SystemParameters.WorkArea;
            win.Left = wa.Left + (wa.Width - w) / 2;
            win.Top = wa.Top + (wa.Height - h) / 2;
        }
        /// <summary>
        /// Loads a PNG from the ui folder under App.AssetsRoot.
        /// </summary>
        static BitmapImage UiPng(string file)
        {
            string path = System.IO.Path.Combine(App.AssetsRoot, "ui", file);
            BitmapImage bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(path, UriKind.Absolute);
            bi.EndInit();
            // Freezing makes the image immutable and usable from any thread.
            bi.Freeze();
            return bi;
        }
    }
}
