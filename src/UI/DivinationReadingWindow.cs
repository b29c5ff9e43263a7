/*
 * Builds a borderless, topmost, transparent letter sheet for a MeihuaResult. It stacks styled text
 * lines and a HexagramView drawing into a column, then wraps the column in a paper scroll and
 * letter frame. Most lines come from the result's gua data, MeihuaInterpret and localized labels.
 * The last line is filled asynchronously with a model-written letter when
 * FortuneSpeak.LetterAvailable, and otherwise with a notice. Show constructs the window, places it
 * beside a loaded owner within the work area and displays it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>Letter-style sheet for a divination reading.</summary>
public sealed class DivinationReadingWindow : Window
{
    /// <summary>
    /// Ink is for body text, mute for section labels, and cinnabar for titles and the grade.
    /// </summary>
    private static readonly Color InkColor = Color.FromRgb(58, 40, 24);
    private static readonly Color MuteColor = Color.FromRgb(106, 74, 50);
    private static readonly Color CinnabarColor = Color.FromRgb(184, 66, 42);
    /// <summary>
    /// The one element changed after construction, written by SpeakAsync or by the constructor's
    /// fallback.
    /// </summary>
    private readonly TextBlock _spoken;

    /// <summary>
    /// Private, so windows are created only through Show.
    /// </summary>
    private DivinationReadingWindow(MeihuaResult result, string? question, BaziChart? chart)
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = System.Windows.Media.Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        FontFamily = UiTheme.LetterBody();

        var ink = new SolidColorBrush(InkColor);
        var mute = new SolidColorBrush(MuteColor);
        var cinnabar = new SolidColorBrush(CinnabarColor);
        // The relation is computed once; the grade derives from it and its Final part drives the
        // closing line.
        var tiYong = MeihuaInterpret.Relation(result);
        var grade = MeihuaInterpret.Grade(tiYong);

        var column = new StackPanel();
        // A blank question uses the unsaid-matter text; otherwise the trimmed question fills the q
        // placeholder.
        var subject = string.IsNullOrWhiteSpace(question) ? I18n.T("divination.matter_unsaid") : I18n.T("divination.sheet.matter", ("q", question.Trim()));
        column.Children.Add(Line(subject, ink, 14));
        column.Children.Add(Line(I18n.T("divination.sheet.figure"), mute, 13));
        column.Children.Add(Line(result.BenGua.NameFull, cinnabar, 14, bold: true));
        var hexView = HexagramView.Build(result.BenGua, result.DongYao);
        hexView.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        hexView.Margin = new Thickness(0, 2, 0, 4);
        column.Children.Add(hexView);
        column.Children.Add(Line(MeihuaInterpret.Gloss(result.BenGua, "image"), ink, 14));
        column.Children.Add(Line(MeihuaInterpret.Gloss(result.BenGua, "liken"), ink, 14));

        column.Children.Add(Line(I18n.T("divination.sheet.pro"), mute, 13));
        column.Children.Add(Line(I18n.T($"divination.grade.{MeihuaInterpret.GradeKey(grade)}"), cinnabar, 22, bold: true));

        column.Children.Add(Line(I18n.T("divination.sheet.book"), mute, 13));
        column.Children.Add(Line(result.BenGua.Tuan, ink, 14));
        column.Children.Add(Line(MeihuaInterpret.Gloss(result.BenGua, "plain"), ink, 14));
        // DongYao is 1-based; DongyaoLabel gives the sixth label to every value other than 1 to 5.
        column.Children.Add(Line(I18n.T("divination.yao_label", ("line", DongyaoLabel(result.DongYao))), mute, 13));
        column.Children.Add(Line(result.BenGua.Yao(result.DongYao), ink, 14));
        column.Children.Add(Line(MeihuaInterpret.YaoPlain(result.BenGua, result.DongYao), ink, 14));
        column.Children.Add(Line(I18n.T("divination.hu_gua", ("name", result.HuGua.Name), ("full", result.HuGua.NameFull)), mute, 13));
        column.Children.Add(Line(I18n.T("divination.bian_gua", ("name", result.BianGua.Name), ("full", result.BianGua.NameFull), ("dongyao", DongyaoLabel(result.DongYao))), mute, 13));

        column.Children.Add(Line(I18n.T("divination.sheet.ending"), mute, 13));
        column.Children.Add(Line(MeihuaInterpret.Line(result, "final", tiYong.Final), ink, 14));

        column.Children.Add(Line(I18n.T("divination.section.reading"), cinnabar, 16, bold: true));
        _spoken = new TextBlock
        {
            FontSize = 14,
            Foreground = ink,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 2, 0, 0),
        };
        column.Children.Add(_spoken);

        var scroll = UiArt.PaperScroll(column);
        Content = UiArt.Letter(scroll, this);

        // SpeakAsync is started without awaiting; it sets the writing placeholder synchronously
        // before its first await.
        if (FortuneSpeak.LetterAvailable)
            _ = SpeakAsync(result, question, chart);
        else
            _spoken.Text = I18n.T("divination.need_model");
    }

    public static DivinationReadingWindow Show(Window? owner, MeihuaResult result, string? question, BaziChart? chart)
    {
        var win = new DivinationReadingWindow(result, question, chart);
        // Without a loaded owner, no owner is set and the window keeps its default position.
        if (owner != null && owner.IsLoaded)
        {
            win.Owner = owner;
            var wa = SystemParameters.WorkArea;
            // For example, owner Left 100 and Width 400 give x 512; with work area 0 to 1920 and
            // window width 1500, 2012 exceeds 1912, so x becomes max(8, 412) = 412.
            var x = owner.Left + owner.Width + 12;
            if (x + win.Width > wa.Right - 8)
                x = Math.Max(wa.Left + 8, wa.Right - win.Width - 8);
            win.Left = x;
            win.Top = owner.Top;
        }

        win.Show();
        return win;
    }

    private async Task SpeakAsync(MeihuaResult result, string? question, BaziChart? chart)
    {
        _spoken.Text = I18n.T("divination.writing");
        // ConfigureAwait(true) resumes on the UI thread so the TextBlock can be set, and the
        // IsLoaded check drops the text if the window closed meanwhile.
        var line = await MeihuaModule.XiaomanLetterAsync(result, chart, question).ConfigureAwait(true);
        if (!IsLoaded)
            return;
        _spoken.Text = string.IsNullOrWhiteSpace(line) ? I18n.T("divination.explain_empty") : line;
    }

    /// <summary>
    /// Any value outside 1 to 5, including 0 or 7, falls to the sixth label.
    /// </summary>
    private static string DongyaoLabel(int line1Based) => line1Based switch
    {
        1 => I18n.T("divination.yao.1"),
        2 => I18n.T("divination.yao.2"),
        3 => I18n.T("divination.yao.3"),
        4 => I18n.T("divination.yao.4"),
        5 => I18n.T("divination.yao.5"),
        _ => I18n.T("divination.yao.6"),
    };

    /// <summary>
    /// Every sheet line wraps and gets a 2 px margin above and below; only size, colour and weight
    /// vary.
    /// </summary>
    private static TextBlock Line(string text, Brush color, double size, bool bold = false) => new()
    {
        Text = text,
        FontSize = size,
        FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        Foreground = color,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 2, 0, 2),
    };
}
