/*
 * Shows the day's fortune in a borderless, transparent, topmost letter-style window, built from a
 * BaziChart and the FortuneDay for the current local time. Open loads the chart and sends the user
 * to FortuneBirthWindow.Ask when there is none; otherwise it records today's read and shows the
 * card without blocking. The constructor derives FortuneAdvice once, then stacks label/value rows,
 * an explain button with its reply text, the MeihuaModule section, a chart summary and a footer.
 * The explain button asks FortuneSpeak for text asynchronously, and a generation counter keeps
 * only the latest reply. The reset button closes the card and reopens the birth dialog with the
 * same owner.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>
/// 今日运势，走信件场景。先停在命理卡，
/// 用户要「解释这张牌」才由信件模型开口，无模型时退回固定说明。
/// </summary>
public sealed class FortuneCardWindow : Window
{
    private static readonly System.Windows.Media.Color InkColor = System.Windows.Media.Color.FromRgb(0x3A, 0x28, 0x18);
    private static readonly System.Windows.Media.Color MuteColor = System.Windows.Media.Color.FromRgb(0x6A, 0x4A, 0x32);
    private static readonly System.Windows.Media.Color CinnabarColor = System.Windows.Media.Color.FromRgb(0xB8, 0x42, 0x2A);

    private readonly BaziChart _chart;
    private readonly FortuneDay _day;
    private readonly FortuneAdvice _advice;
    private readonly TextBlock _luckText;
    /// <summary>
    /// LuckAsync increments this on each call. A reply is shown only if the counter still holds the
    /// value taken at its start, so after rapid clicks only the last request's text appears.
    /// </summary>
    private int _luckGen;

    public FortuneCardWindow(FortuneDay card, BaziChart chart)
    {
        _chart = chart;
        _day = card;
        // The advice is computed once here, and the rows below read their values from it.
        _advice = FortuneAdvice.From(chart, card);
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

        var stack = new StackPanel();
        stack.Children.Add(SectionTitle(I18n.T("fortune.section.today"), cinnabar));
        stack.Children.Add(new TextBlock
        {
            Text = Header(card), FontSize = 14, Foreground = mute,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
        });
        stack.Children.Add(new TextBlock
        {
            Text = card.LevelLabel, FontSize = 22, FontWeight = FontWeights.Bold,
            Foreground = cinnabar, HorizontalAlignment = System.Windows.HorizontalAlignment.Left,
            Margin = new Thickness(0, 2, 0, 2),
        });

        AddRow(stack, mute, ink, I18n.T("fortune.field.theme"), card.DayGodTitle + "  " + card.DayGodLine);
        // 判词多为整行文言而非「a、b」拼句，单独成段比挤进一行好读。
        stack.Children.Add(new TextBlock
        {
            Text = _advice.VibeLine, FontSize = 14, Foreground = ink,
            TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Left,
            Margin = new Thickness(0, 0, 0, 10),
        });
        AddRow(stack, mute, ink, I18n.T("fortune.field.colors"), Join(_advice.FavorColorLabels));
        // The flower row and the tie row are skipped when they have nothing to show. All other
        // rows are always added, even with empty text.
        if (_advice.FavorFlowerLabels.Count > 0)
            AddRow(stack, mute, ink, I18n.T("fortune.field.flowers"), Join(_advice.FavorFlowerLabels));
        AddRow(stack, mute, cinnabar, I18n.T("fortune.field.wealth"), _advice.WealthDirectionLabel);
        AddRow(stack, mute, ink, I18n.T("fortune.field.people"),
            _advice.PeopleLuckActiveToday
                ? I18n.T("fortune.people.active", ("dir", _advice.PeopleDirectionLabel))
                : I18n.T("fortune.people.quiet", ("dir", _advice.PeopleDirectionLabel)));
        AddRow(stack, mute, ink, I18n.T("fortune.field.watch"), _advice.CautionLine);
        AddRow(stack, mute, ink, I18n.T("fortune.field.day_yi"), card.YiText);
        AddRow(stack, mute, ink, I18n.T("fortune.field.day_ji"), card.JiText);
        if (!string.IsNullOrWhiteSpace(_advice.TieLine))
            AddRow(stack, mute, cinnabar, I18n.T("fortune.field.tie"), _advice.TieLine);

        var luckButton = PaperButton.Create(
            I18n.T("fortune.section.explain"), OnLuck, PaperButton.Variant.Primary, 14, false, true);
        luckButton.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(luckButton);
        // The reply text starts collapsed, so no empty gap shows until ShowLuck first runs.
        _luckText = new TextBlock
        {
            FontSize = 14, Foreground = ink, TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 8, 0, 0), Visibility = Visibility.Collapsed,
        };
        stack.Children.Add(_luckText);

        MeihuaModule.Attach(stack, chart, this, InkColor, MuteColor, CinnabarColor);

        stack.Children.Add(new TextBlock
        {
            Text = ChartLine(chart),
            FontSize = 11, Foreground = mute, Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });

        // 底栏两件事：左边老实写明这张牌该信到什么程度，右边换生辰。
        var footer = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var disclaimer = new TextBlock
        {
            Text = I18n.T("fortune.disclaimer"),
            FontSize = 10,
            Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(0x99, 0x6A, 0x4A, 0x32)),
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        Grid.SetColumn(disclaimer, 0);
        footer.Children.Add(disclaimer);
        // Owner is read before Close. Ask then shows the birth dialog modally against it and opens
        // a fresh card only after a save.
        var reset = PaperButton.Create(I18n.T("fortune.card.reset"), () =>
        {
            var owner = Owner;
            Close();
            FortuneBirthWindow.Ask(owner);
        }, PaperButton.Variant.Ghost, 11, false, false);
        Grid.SetColumn(reset, 1);
        footer.Children.Add(reset);
        stack.Children.Add(footer);

        var scroll = UiArt.PaperScroll(stack);
        // The stack scrolls inside the paper scroll, which is itself wrapped in the letter frame
        // that becomes the window content.
        Content = UiArt.Letter(scroll, this);
    }

    /// <summary>没有生辰就先问；有就记下今日已读再开牌。</summary>
    public static void Open(Window? owner)
    {
        // A null chart means no usable birth data is stored, so the birth dialog is shown instead
        // of a card.
        var chart = FortuneRuntime.Chart(App.Repo);
        if (chart is null)
        {
            FortuneSpeak.NeedBirth();
            FortuneBirthWindow.Ask(owner);
            return;
        }
        // The day is computed from local time at the moment of opening.
        var day = FortuneDay.For(chart, DateTime.Now);
        // 进窗之前先记账，念法才能区分头一次与重读。
        if (FortuneRuntime.ReadToday(App.Repo))
            FortuneSpeak.AlreadyRead();
        // MarkRead runs on every open, including rereads.
        FortuneRuntime.MarkRead(App.Repo);
        var window = new FortuneCardWindow(day, chart);
        if (owner is { IsLoaded: true })
            window.Owner = owner;
        window.Show();
    }

    private void OnLuck()
    {
        // Without a letter model, the fixed need_model text is shown and no request is made.
        if (!FortuneSpeak.LetterAvailable)
        {
            ShowLuck(I18n.T("fortune.need_model"));
            return;
        }
        // The task is started without awaiting, so the click handler returns at once.
        _ = LuckAsync();
    }

    private async System.Threading.Tasks.Task LuckAsync()
    {
        // The "writing" placeholder appears immediately, before the model replies.
        var gen = ++_luckGen;
        ShowLuck(I18n.T("fortune.card.writing"));
        // ConfigureAwait(true) resumes on the UI thread, which is required because ShowLuck then
        // updates the TextBlock.
        var text = await FortuneSpeak.ExplainTodayAsync(_chart, _day).ConfigureAwait(true);
        // The reply is dropped if a newer request has started or the window is no longer loaded,
        // for example after it was closed.
        if (gen != _luckGen || !IsLoaded)
            return;
        // A blank reply is replaced by the explain_empty text, so the area never ends up empty.
        ShowLuck(string.IsNullOrWhiteSpace(text) ? I18n.T("fortune.explain_empty") : text);
    }

    private void ShowLuck(string text)
    {
        _luckText.Text = text;
        _luckText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Items are joined with the localized list separator, not a fixed comma.
    /// </summary>
    private static string Join(IReadOnlyList<string> items)
        => string.Join(I18n.T("fortune.list_sep"), items);

    private static string Header(FortuneDay card)
    {
        var line = I18n.T("fortune.card.header", ("date", card.Date), ("pillar", FortuneText.Pillar(card.DayPillar)));
        // On solar-term days, the term name taken from SolarTerms.Names at SolarTermIndex is
        // appended to the date header.
        if (card.IsSolarTermDay)
            line += "  ·  " + SolarTerms.Names[card.SolarTermIndex];
        return line;
    }

    private static string ChartLine(BaziChart chart)
    {
        var pillars = string.Join(" ", chart.Pillars.Select(p => FortuneText.Pillar(p)));
        // When the birth hour is unknown, a marker is appended after the pillars.
        if (!chart.HourKnown)
            pillars += " " + I18n.T("fortune.hour_unknown_mark");
        return I18n.T("fortune.card.chart",
            ("pillars", pillars),
            ("master", FortuneText.Element(chart.DayMaster)),
            ("strength", I18n.T(chart.DayMasterStrong ? "fortune.strong" : "fortune.weak")),
            ("favor", FortuneText.Elements(chart.Favorable)));
    }

    private static TextBlock SectionTitle(string text, System.Windows.Media.Brush color, double top = 2)
        => new TextBlock
        {
            Text = text, FontSize = 16, FontWeight = FontWeights.SemiBold,
            Foreground = color, Margin = new Thickness(0, top, 0, 6),
        };

    /// <summary>
    /// Each row is a two-column grid. The label keeps its natural width and stays top-aligned,
    /// while the value takes the remaining width and wraps within its own column.
    /// </summary>
    private static void AddRow(StackPanel stack, System.Windows.Media.Brush labelBrush,
        System.Windows.Media.Brush valueBrush, string label, string value)
    {
        var row = new Grid { Margin = new Thickness(0, 0, 0, 0) };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        var labelText = new TextBlock
        {
            Text = label, FontSize = 13, Foreground = labelBrush,
            Margin = new Thickness(0, 0, 8, 0),
            VerticalAlignment = System.Windows.VerticalAlignment.Top,
        };
        Grid.SetColumn(labelText, 0);
        row.Children.Add(labelText);

        var valueText = new TextBlock
        {
            Text = value, FontSize = 13, Foreground = valueBrush,
            TextWrapping = TextWrapping.Wrap,
        };
        Grid.SetColumn(valueText, 1);
        row.Children.Add(valueText);
        stack.Children.Add(row);
    }
}
