/*
 * Shows the task list for the current day and lets the user add, tick off and delete tasks. Reload
 * asks TaskPlanner.VisibleForDay which stored tasks belong to today and rebuilds every row from
 * scratch. Each row's checkbox and delete button write to the repository and then call Reload, so
 * the list always shows the stored state rather than being patched in place. New tasks come from
 * the input box, by Enter or the add button, and are stored with today's date. Headers for overdue
 * and done tasks are put in front of the first matching task, following the order VisibleForDay
 * returns.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using ObviZo.Core;
using ObviZo.Database;
using WinMedia = System.Windows.Media;

namespace ObviZo.UI;

public partial class TodayWindow : Window
{
    public TodayWindow()
    {
        InitializeComponent();
        Title = I18n.T("today.title");
        DateLabel.Text = I18n.FormatDate(DateTime.Now);
        Placeholder.Text = I18n.T("today.placeholder");
        // The placeholder shows only while the box is empty or holds only whitespace.
        InputBox.TextChanged += (_, _) =>
            Placeholder.Visibility = string.IsNullOrWhiteSpace(InputBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;
        Reload();
    }

    public void Reload()
    {
        // Every row is thrown away and rebuilt, together with the click handlers attached to it.
        TaskList.Children.Clear();
        var today = TimeUtils.Today();
        var visible = TaskPlanner.VisibleForDay(App.Repo.Tasks.ListAll(), today);

        if (visible.Count == 0)
        {
            TaskList.Children.Add(new TextBlock
            {
                Text = I18n.T("today.empty"),
                Foreground = new SolidColorBrush(WinMedia.Color.FromRgb(0x88, 0x88, 0x88)),
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(4),
            });
            return;
        }

        // Each flag lets its header appear at most once, in front of the first matching task; the
        // grouping relies on VisibleForDay returning tasks in that order.
        bool overdueHeader = false, doneHeader = false;
        foreach (var t in visible)
        {
            if (!t.IsDone && TaskPlanner.IsOverdue(t, today) && !overdueHeader)
            {
                overdueHeader = true; AddSection(I18n.T("today.section_overdue"));
            }
            if (t.IsDone && !doneHeader)
            {
                doneHeader = true; AddSection(I18n.T("today.section_done"));
            }
            TaskList.Children.Add(MakeRow(t, today));
        }
    }

    private void AddSection(string title) =>
        TaskList.Children.Add(new TextBlock
        {
            Text = title,
            Foreground = new SolidColorBrush(WinMedia.Color.FromRgb(0xAA, 0xAA, 0x88)),
            FontSize = 11,
            Margin = new Thickness(4, TaskList.Children.Count == 0 ? 0 : 10, 0, 4),
        });

    private Border MakeRow(DeskTask task, string today)
    {
        var row = new DockPanel { LastChildFill = true, Margin = new Thickness(0, 0, 0, 4) };

        var del = new Button
        {
            Content = "×", Width = 22, Height = 22,
            Background = WinMedia.Brushes.Transparent,
            Foreground = new SolidColorBrush(WinMedia.Color.FromRgb(0x88, 0x88, 0x88)),
            BorderThickness = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
            ToolTip = I18n.T("today.delete"),
        };
        DockPanel.SetDock(del, Dock.Right);
        // The handler captures this row's task, deletes it by Id and rebuilds the whole list.
        del.Click += (_, _) => { App.Repo.Tasks.Delete(task.Id); Reload(); };

        var check = new CheckBox
        {
            IsChecked = task.IsDone,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 8, 0),
        };
        DockPanel.SetDock(check, Dock.Left);
        check.Click += (_, _) =>
        {
            // CheckBox changes IsChecked before Click fires, so this reads the new state.
            bool nowDone = check.IsChecked == true;
            App.Repo.Tasks.SetDone(task.Id, nowDone);
            // The reaction is raised only when a task is marked done, not when it is unticked.
            if (nowDone) DeskSpeak.React("task_done", task.Title);
            Reload();
        };

        // 逾期任务原样照搬（绝不替用户改日期），但要让他一眼看出是逾期的。
        string label = task.Title;
        // The stored due date is appended to the title for display only; the task itself is left
        // as it is.
        if (TaskPlanner.IsOverdue(task, today)) label = $"{task.Title}  ·  {task.DueDate}";

        var title = new TextBlock
        {
            Text = label,
            FontSize = 13,
            VerticalAlignment = VerticalAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Foreground = task.IsDone ? new SolidColorBrush(WinMedia.Color.FromRgb(0x77, 0x77, 0x77)) : WinMedia.Brushes.White,
            TextDecorations = task.IsDone ? TextDecorations.Strikethrough : null,
        };

        // Docked children are added before the title, so LastChildFill gives the title the
        // remaining width.
        row.Children.Add(del);
        row.Children.Add(check);
        row.Children.Add(title);

        return new Border
        {
            Background = new SolidColorBrush(WinMedia.Color.FromArgb(0x18, 0xFF, 0xFF, 0xFF)),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(4),
            Child = row,
        };
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Marking Enter as handled keeps it from being processed further after the task is added.
        if (e.Key == Key.Enter) { e.Handled = true; AddCurrent(); }
    }

    private void OnAdd(object sender, RoutedEventArgs e) => AddCurrent();

    private void AddCurrent()
    {
        var t = (InputBox.Text ?? "").Trim();
        // Input that is empty or only whitespace is ignored.
        if (t.Length == 0) return;
        App.Repo.Tasks.Add(t, TimeUtils.Today());
        InputBox.Clear();
        Reload();
        // The reaction gets the trimmed title after the list has been rebuilt.
        DeskSpeak.React("task_added", t);
    }
}
