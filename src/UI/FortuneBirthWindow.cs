/*
 * Collects a birth date and a birth hour through four drop-down lists in a borderless dialog, then
 * stores them with FortuneRuntime.SaveBirth. The lists are prefilled from the stored profile, or
 * from 1995-01-01 12:00 when there is none. Changing the year or month calls RefillDays, which
 * rebuilds the day list so only real dates can be picked. Commit reads all four lists and sets
 * Saved before closing. Ask shows the dialog modally and opens the fortune card afterwards only
 * when Saved is true.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObviZo.Core;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using MediaColor = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace ObviZo.UI;

/// <summary>
/// 生辰录入，收在信件语气里。年月日用下拉而不是日期框。
/// </summary>
public sealed class FortuneBirthWindow : Window
{
    private static readonly MediaColor Paper    = MediaColor.FromRgb(0xF6, 0xEE, 0xDF);
    private static readonly MediaColor Ink      = MediaColor.FromRgb(0x3A, 0x28, 0x18);
    private static readonly MediaColor Mute     = MediaColor.FromRgb(0x6A, 0x4A, 0x32);
    private static readonly MediaColor Cinnabar = MediaColor.FromRgb(0xB8, 0x42, 0x2A);

    /// <summary>
    /// The year and month lists use ItemsSource lists of ints. The day and hour lists are filled
    /// through Items, which RefillDays can clear and refill.
    /// </summary>
    private readonly ComboBox _year = new();
    private readonly ComboBox _month = new();
    private readonly ComboBox _day = new();
    private readonly ComboBox _hour = new();

    /// <summary>
    /// Only Commit sets this. Ask reads it after ShowDialog returns. Forget, Cancel and Escape all
    /// close with it still false.
    /// </summary>
    public bool Saved { get; private set; }

    public FortuneBirthWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.Height;
        Width = 372;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Paper);
        FontFamily = UiTheme.Current;

        var profile = FortuneRuntime.Profile(App.Repo);
        var initial = profile?.Birth ?? new DateTime(1995, 1, 1, 12, 0, 0);

        var stack = new StackPanel { Margin = new Thickness(22, 18, 22, 18) };
        stack.Children.Add(new TextBlock
        {
            Text = I18n.T("fortune.birth.title"),
            FontSize = 19, FontWeight = FontWeights.Bold,
            Foreground = new SolidColorBrush(Ink),
        });
        stack.Children.Add(new TextBlock
        {
            Text = I18n.T("fortune.birth.intro"),
            FontSize = 13, Foreground = new SolidColorBrush(Mute),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 14),
        });

        var years = new List<int>();
        for (var y = FortuneProfile.MinYear; y <= FortuneProfile.MaxYear; y++)
            years.Add(y);
        _year.ItemsSource = years;
        var months = new List<int>();
        for (var m = 1; m <= 12; m++)
            months.Add(m);
        _month.ItemsSource = months;
        // The stored year is clamped into the list range so that SelectedItem matches an entry.
        // Without the clamp, an out-of-range year would leave the year list with no selection.
        _year.SelectedItem = Math.Clamp(initial.Year, FortuneProfile.MinYear, FortuneProfile.MaxYear);
        _month.SelectedItem = initial.Month;
        // These handlers are attached after the initial year and month are set, so those
        // assignments do not trigger a refill. The explicit RefillDays call below does the first
        // fill.
        _year.SelectionChanged += (_, _) => RefillDays();
        _month.SelectionChanged += (_, _) => RefillDays();
        RefillDays();
        // The first fill selects day 1, then this selects the stored day. If the year was clamped,
        // a date such as 29 February can be missing from the list. The check below then falls back
        // to the first day.
        _day.SelectedItem = initial.Day;
        if (_day.SelectedItem is null && _day.Items.Count > 0)
            _day.SelectedIndex = 0;

        var dates = new Grid();
        dates.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.3, GridUnitType.Star) });
        dates.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dates.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddField(dates, 0, I18n.T("fortune.birth.year"), _year);
        AddField(dates, 1, I18n.T("fortune.birth.month"), _month);
        AddField(dates, 2, I18n.T("fortune.birth.day"), _day);
        stack.Children.Add(dates);

        foreach (var h in FortuneText.HourChoices)
            _hour.Items.Add(FortuneText.HourOption(h));
        _hour.Items.Add(I18n.T("fortune.birth.hour_unknown"));
        // A known hour is snapped to one of the HourChoices with NearestChoice. Math.Max turns an
        // IndexOf miss of -1 into index 0. Without a known hour, the last entry is selected, which
        // is the "unknown" item added just above.
        _hour.SelectedIndex = profile is { HourKnown: true }
            ? Math.Max(0, Array.IndexOf(FortuneText.HourChoices, NearestChoice(profile.Value.Birth.Hour)))
            : _hour.Items.Count - 1;

        var hours = new Grid { Margin = new Thickness(0, 10, 0, 0) };
        hours.ColumnDefinitions.Add(new ColumnDefinition());
        AddField(hours, 0, I18n.T("fortune.birth.hour"), _hour);
        stack.Children.Add(hours);

        stack.Children.Add(new TextBlock
        {
            Text = I18n.T("fortune.birth.privacy"),
            FontSize = 11, Foreground = new SolidColorBrush(Mute),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 14, 0, 0),
        });

        var actions = new StackPanel
        {
            Orientation = System.Windows.Controls.Orientation.Horizontal,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
            Margin = new Thickness(0, 16, 0, 0),
        };
        // The Forget button appears only when a profile exists. It closes without setting Saved,
        // so Ask does not open the card afterwards.
        if (profile != null)
            actions.Children.Add(TextButton(I18n.T("fortune.birth.forget"), new SolidColorBrush(Mute), () => { FortuneRuntime.Forget(App.Repo); Close(); }));
        actions.Children.Add(TextButton(I18n.T("fortune.birth.cancel"), new SolidColorBrush(Mute), Close));
        actions.Children.Add(TextButton(I18n.T("fortune.birth.confirm"), new SolidColorBrush(Cinnabar), Commit));
        stack.Children.Add(actions);

        Content = new Border
        {
            BorderBrush = new SolidColorBrush(MediaColor.FromRgb(0xD8, 0xC6, 0xA8)),
            BorderThickness = new Thickness(1),
            Child = stack,
        };

        // The whole window can be dragged. Clicks on the text buttons are marked handled on
        // mouse-down, so they do not start a drag.
        MouseLeftButtonDown += (_, e) =>
        {
            if (!e.Handled && e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        };
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
                Close();
        };
    }

    /// <summary>先问生辰，存下后直接落牌。</summary>
    public static void Ask(Window? owner)
    {
        var dialog = new FortuneBirthWindow();
        // The owner is attached only when it is already loaded.
        if (owner is { IsLoaded: true })
            dialog.Owner = owner;
        dialog.ShowDialog();
        // The card opens only after a confirmed save; cancelling, forgetting or pressing Escape
        // just returns.
        if (dialog.Saved)
            FortuneCardWindow.Open(owner);
    }

    private void Commit()
    {
        // If any date list has no selection, the method returns and the dialog stays open.
        if (_year.SelectedItem is not int year || _month.SelectedItem is not int month
            || _day.SelectedItem is not int day)
        {
            return;
        }
        // Hour items were added in HourChoices order, so the selected index maps straight onto
        // HourChoices. The trailing "unknown" item sits at index HourChoices.Length and fails this
        // test. In that case the hour 12 is stored with knownHour set to false.
        var knownHour = _hour.SelectedIndex >= 0 && _hour.SelectedIndex < FortuneText.HourChoices.Length;
        var hour = knownHour ? FortuneText.HourChoices[_hour.SelectedIndex] : 12;
        // 2 月 30 这种最后一天操作的结果不靠警告，直接收到当月最后一天。
        var date = new DateTime(year, month, Math.Min(day, DateTime.DaysInMonth(year, month)), hour, 0, 0);
        FortuneRuntime.SaveBirth(App.Repo, date, knownHour);
        Saved = true;
        Close();
    }

    /// <summary>月份或年份一换就得重算天数，2 月 30 这种输入根本不会被 DateTime 接受。</summary>
    private void RefillDays()
    {
        if (_year.SelectedItem is not int year || _month.SelectedItem is not int month)
            return;
        // The current day is kept, or 1 on the first fill. Example: with 31 January selected,
        // switching the month to February 2023 gives last = 28, so 28 is selected.
        var keep = _day.SelectedItem is int d ? d : 1;
        var last = DateTime.DaysInMonth(year, month);
        // The day list has no SelectionChanged handler, so clearing it here does not re-enter
        // RefillDays.
        _day.Items.Clear();
        for (var i = 1; i <= last; i++)
            _day.Items.Add(i);
        _day.SelectedItem = Math.Min(keep, last);
    }

    /// <summary>已有的实时时辰不在十二时辰里就取整到最近一档，录入页只认十二选一。</summary>
    private static int NearestChoice(int hour)
    {
        // An hour already in HourChoices is returned as is. Otherwise (hour + 1) / 2 % 12 groups
        // hours into two-hour periods: 23 and 0 give 0, 1 and 2 give 1, and 21 and 22 give 11. For
        // example, hour 4 gives 5 / 2 = 2.
        if (Array.IndexOf(FortuneText.HourChoices, hour) >= 0)
            return hour;
        var bucket = ((hour + 1) / 2) % 12;
        // The first choice, in HourChoices order, whose own period number matches is returned.
        foreach (var candidate in FortuneText.HourChoices)
        {
            if ((((candidate + 1) / 2) % 12) == bucket)
                return candidate;
        }
        // This is used when no choice shares the period. The caller's Math.Max then maps a missing
        // 12 to index 0.
        return 12;
    }

    private static void AddField(Grid grid, int column, string label, ComboBox box)
    {
        // Every column except the first gets an 8-unit left gap, which spaces the fields apart.
        var panel = new StackPanel { Margin = new Thickness(column == 0 ? 0 : 8, 0, 0, 0) };
        panel.Children.Add(new TextBlock
        {
            Text = label, FontSize = 12, Foreground = new SolidColorBrush(Mute),
            Margin = new Thickness(2, 0, 0, 3),
        });
        // Placing a list here also sets its font size and padding, so every drop-down gets the
        // same look.
        box.FontSize = 14;
        box.Padding = new Thickness(6, 3, 4, 3);
        panel.Children.Add(box);
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);
    }

    /// <summary>
    /// Builds a bordered text label that acts as a button. The action runs on mouse-up, and a
    /// Transparent background keeps the padded area clickable.
    /// </summary>
    private static System.Windows.FrameworkElement TextButton(string text, Brush brush, System.Action click)
    {
        var label = new TextBlock
        {
            Text = text, FontSize = 14, Foreground = brush,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
        var border = new Border
        {
            Padding = new Thickness(16, 6, 16, 6), Margin = new Thickness(8, 0, 0, 0),
            Background = Brushes.Transparent, BorderBrush = brush, BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand, Child = label,
        };
        // Marking mouse-down as handled keeps the window's drag handler from running on button
        // presses.
        border.MouseLeftButtonDown += (_, e) => e.Handled = true;
        border.MouseLeftButtonUp += (_, e) =>
        {
            e.Handled = true;
            click();
        };
        // Hover feedback is only an opacity change, which the next line restores on leave.
        border.MouseEnter += (_, _) => border.Opacity = 0.7;
        border.MouseLeave += (_, _) => border.Opacity = 1;
        return border;
    }
}
