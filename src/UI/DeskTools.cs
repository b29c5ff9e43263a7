/*
 * Manages desk windows and task reminders. Sticky-note windows are held in a dictionary keyed by
 * note id so a note is opened once, and each window's Closed handler removes its entry. The Today
 * window is kept as a single instance. MaybeRemind reads tasks and dates stored in settings to
 * choose between the day's first reminder and an afternoon nudge. It speaks the rule line through
 * a callback and passes a progress cue to DeskSpeak.MaybeAi for an optional AI follow-up.
 */
using System.Collections.Generic;
using System.Windows;
using ObviZo.Core;
using ObviZo.Database;

namespace ObviZo.UI;

/// <summary>Today window, sticky notes, and desk follow-up reminders.</summary>
public static class DeskTools
{
    /// <summary>
    /// Checked only in NewNote against the stored count; OpenNotes and RestoreVisibleNotes show
    /// existing notes whatever their number.
    /// </summary>
    public const int MaxNotes = 12;

    private static readonly Dictionary<long, StickyNoteWindow> Notes = new();
    private static TodayWindow? _today;

    public static void RestoreVisibleNotes()
    {
        foreach (var n in App.Repo.Notes.ListVisible())
            ShowNote(n, activate: false);
    }

    public static void OpenNotes()
    {
        var all = App.Repo.Notes.ListAll();
        if (all.Count == 0)
        {
            NewNote();
            return;
        }

        // Hidden notes are marked visible in storage as well as shown; only the first is
        // activated, so focus lands on one window.
        for (var i = 0; i < all.Count; i++)
        {
            var n = all[i];
            if (!n.IsVisible)
                App.Repo.Notes.SetVisible(n.Id, true);
            ShowNote(n, activate: i == 0);
        }
    }

    public static void NewNote()
    {
        if (App.Repo.Notes.Count() >= MaxNotes)
            return;
        var (x, y) = NextPlacement();
        var note = App.Repo.Notes.Create(x, y);
        ShowNote(note, activate: true);
    }

    public static void OpenToday()
    {
        // IsLoaded is false for a window that is no longer loaded, so a fresh one is built; Closed
        // clears the field.
        if (_today is null || !_today.IsLoaded)
        {
            _today = new TodayWindow();
            _today.Closed += (_, _) => _today = null;
            _today.Show();
        }
        else
        {
            _today.Activate();
            _today.Reload();
        }
    }

    public static void MaybeRemind(Action<string> speak, int aiStartAfterMs = 0)
    {
        var today = TimeUtils.Today();
        var tasks = App.Repo.Tasks.ListAll();
        var hour = DateTime.Now.Hour;
        var remindedDate = App.Repo.Settings.Get("task_reminded_date");
        var nudgedPmDate = App.Repo.Settings.Get("task_nudged_pm_date");
        var wantAi = DeskAiReact.WantAi(App.Repo.Settings.Get("ai_server_url"), App.Repo.Settings.GetBool("ai_desk_react"));

        if (TaskPlanner.ShouldRemind(tasks, today, remindedDate, hour))
        {
            var line = TaskPlanner.RemindLine(tasks, today);
            if (string.IsNullOrEmpty(line))
                return;

            // Date and hour are stored before speaking; the hour later feeds the afternoon-nudge
            // decision.
            App.Repo.Settings.Set("task_reminded_date", today);
            App.Repo.Settings.Set("task_reminded_hour", hour.ToString());
            speak(line);
            // Titles about Xiaoman are skipped, and the first remaining open title triggers an
            // overdue chat nudge.
            var firstOpen = TaskPlanner.OpenTitles(tasks, today).FirstOrDefault(t => !DeskEvents.AboutXiaoman(t));
            if (!string.IsNullOrWhiteSpace(firstOpen))
                ChatNudgeHost.Fire(ChatNudgeKind.Overdue, firstOpen);
            if (wantAi)
            {
                SpeakProgress(tasks, today, aiStartAfterMs);
            }
            return;
        }

        // A missing, unparseable or out-of-range stored hour becomes null.
        var firstHour = ParseHour(App.Repo.Settings.Get("task_reminded_hour"));
        if (!TaskPlanner.ShouldAfternoonNudge(tasks, today, remindedDate, firstHour, nudgedPmDate, hour, wantAi))
            return;

        var pmLine = TaskPlanner.RemindLine(tasks, today);
        if (string.IsNullOrEmpty(pmLine))
            return;

        App.Repo.Settings.Set("task_nudged_pm_date", today);
        speak(pmLine);
        // Not guarded by wantAi here, because wantAi was already passed to ShouldAfternoonNudge.
        SpeakProgress(tasks, today, aiStartAfterMs);
    }

    private static void SpeakProgress(IReadOnlyList<DeskTask> tasks, string today, int aiStartAfterMs)
    {
        var noteBodies = App.Repo.Notes.ListAll()
            .Select(n => n.Body)
            .Where(b => !string.IsNullOrWhiteSpace(b));
        // Combines open titles, non-blank note bodies, portrait and chat summary, then sends them
        // as a task_overdue event after the optional delay.
        var progress = DeskAiReact.ProgressCue(TaskPlanner.OpenTitles(tasks, today), noteBodies,
            UserPortrait.Get(App.Repo.Settings), ChatSummary());
        DeskSpeak.MaybeAi("task_overdue", progress, aiStartAfterMs);
    }

    private static string? ChatSummary()
    {
        var id = App.Engine?.ActiveCharacterId ?? "";
        var summary = App.Repo.Settings.Get($"chat_summary:{id}");
        if (!string.IsNullOrWhiteSpace(summary))
            return summary;
        return null;
    }

    private static void ShowNote(StickyNote note, bool activate)
    {
        // Reuses a loaded window; a stale entry whose window is no longer loaded is replaced
        // below.
        if (Notes.TryGetValue(note.Id, out var existing) && existing.IsLoaded)
        {
            existing.Show();
            if (activate)
                existing.Activate();
            return;
        }

        var win = new StickyNoteWindow(note);
        win.Closed += (_, _) => Notes.Remove(note.Id);
        Notes[note.Id] = win;
        win.Show();
        if (activate)
            win.Activate();
    }

    /// <summary>
    /// Cascades by the number of open windows, 22 px per window; for example, with the work area
    /// right at 1920, top at 0 and 2 windows open, it gives x = 1920-260-44 = 1616 and y = 72+44 =
    /// 116.
    /// </summary>
    private static (double x, double y) NextPlacement()
    {
        var wa = SystemParameters.WorkArea;
        var idx = Notes.Count;
        var x = wa.Right - 260 - idx * 22;
        var y = wa.Top + 72 + idx * 22;
        return (x, y);
    }

    private static int? ParseHour(string? raw)
    {
        if (int.TryParse(raw, out var h) && h is >= 0 and <= 23)
            return h;
        return null;
    }
}
