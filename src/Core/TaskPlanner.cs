/*
 * Decides which desk tasks show on a given day, and when to raise the morning reminder and the
 * afternoon follow-up. It compares date strings ordinally, so they must use a format whose text
 * order is date order. IsOpenForDay and CompletedOn are the two filters the rest combine. The
 * reminder checks and the bubble text leave out tasks that DeskEvents.AboutXiaoman flags, while
 * the display counts and title lists keep them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ObviZo.Database;

namespace ObviZo.Core;

/// <summary>
/// 提醒事项的可见范围和提醒时机。当天完成的仍然显示，避免刚完成就从界面消失。
/// </summary>
public static class TaskPlanner
{
    public const int RemindAfterHour = 8;
    public const int AfternoonNudgeHour = 15;  // 智能提醒：下午 15:00 追问一次

    /// <summary>当日可见：已到期的未完成事项，加上今天完成的事项。</summary>
    public static List<DeskTask> VisibleForDay(IEnumerable<DeskTask> all, string today)
    {
        // Example: an open task due today and one completed today both show, open first, then by
        // due date and Id so the order is stable.
        return all
            .Where(t => IsOpenForDay(t, today) || CompletedOn(t, today))
            .OrderBy(t => t.IsDone ? 1 : 0)  // 未完成在前，已完成沉底
            .ThenBy(t => t.DueDate, StringComparer.Ordinal)
            .ThenBy(t => t.Id)
            .ToList();
    }

    /// <summary>当日未完成事项数。</summary>
    public static int IncompleteCount(IEnumerable<DeskTask> all, string today) =>
        all.Count(t => IsOpenForDay(t, today));

    /// <summary>到期日早于今天的未完成事项。</summary>
    public static bool IsOverdue(DeskTask task, string today) =>
        !task.IsDone && string.CompareOrdinal(task.DueDate, today) < 0;

    /// <summary>早间只提醒一次，且只在有真正待办时提醒。</summary>
    public static bool ShouldRemind(IEnumerable<DeskTask> all, string today,
                                    string? lastRemindedDate, int hour) =>
        hour >= RemindAfterHour
        && lastRemindedDate != today
        && RealIncompleteCount(all, today) > 0;  // 只报真事:小满那条是桌宠催自己动笔,别把笔报成"没做完的事"

    /// <summary>午后追问只补一次：今天早间已提醒且早间提醒不在午后时才问，受智能提醒开关控制。</summary>
    public static bool ShouldAfternoonNudge(IEnumerable<DeskTask> all, string today,
                                            string? lastRemindedDate, int? morningHour,
                                            string? lastPmDate, int hour, bool smartOn)
    {
        if (!smartOn) return false;
        if (hour < AfternoonNudgeHour) return false;
        if (lastRemindedDate != today) return false;                 // still no reminder: nothing to nudge about
        // A morning reminder that itself fired at or after 15:00 already covers the afternoon; a
        // null hour does not block the nudge.
        if (morningHour is >= AfternoonNudgeHour) return false;
        // lastPmDate holds the day of the last nudge, which allows one per day.
        if (lastPmDate == today) return false;
        return RealIncompleteCount(all, today) > 0;
    }

    public static List<string> OpenTitles(IEnumerable<DeskTask> all, string today) =>
        all.Where(t => IsOpenForDay(t, today))
           .OrderBy(t => t.DueDate)
           .Select(t => t.Title)
           .ToList();

    /// <summary>按未完成数量给出的固定提醒句。</summary>
    public static string RemindLine(int incompleteCount)
    {
        // Zero or negative counts give an empty string rather than a sentence.
        if (incompleteCount <= 0) return "";
        if (incompleteCount == 1) return "今天还有一件事没勾完哦。";
        return $"今天还有 {incompleteCount} 件事没勾完。";
    }

    /// <summary>最早到期的未完成事项,没有就 null。</summary>
    public static string? FirstOpenTitle(IEnumerable<DeskTask> all, string today)
    {
        return all.Where(t => IsOpenForDay(t, today))
                  .OrderBy(t => t.DueDate)
                  .FirstOrDefault()?.Title;
    }

    /// <summary>
    /// 早间提醒/午后追问的气泡正文。
    /// </summary>
    public static string RemindLine(IEnumerable<DeskTask> all, string today)
    {
        // "小满 · 动笔"是桌宠自己催自己写字的推送,不是一件待办事项 —— 不能算进"N 件没做完的事",
        // 也不应该当头条念给用户听。
        var open = all.Where(t => IsOpenForDay(t, today) && !DeskEvents.AboutXiaoman(t.Title))
                      .OrderBy(t => t.DueDate)
                      .ToList();
        // Empty both when nothing is open and when only 小满-related tasks remain, matching
        // RealIncompleteCount.
        if (open.Count == 0) return "";
        string head = DeskEvents.Clip(open[0].Title, 12);
        // Example: three open tasks give the first title, passed through DeskEvents.Clip with 12,
        // followed by "另外还有 2 件".
        return open.Count == 1
            ? DeskEvents.Line("task_overdue", head)
            : $"「{head}」还在，另外还有 {open.Count - 1} 件。";
    }

    private static int RealIncompleteCount(IEnumerable<DeskTask> all, string today) =>
        all.Count(t => IsOpenForDay(t, today) && !DeskEvents.AboutXiaoman(t.Title));

    /// <summary>
    /// Open means not done and due on or before today, so an overdue task stays open on every later
    /// day.
    /// </summary>
    private static bool IsOpenForDay(DeskTask task, string today) =>
        !task.IsDone && string.CompareOrdinal(task.DueDate, today) <= 0;

    /// <summary>
    /// DoneAt must begin with today's string, so its stored format has to start with the same date
    /// layout.
    /// </summary>
    private static bool CompletedOn(DeskTask task, string today) =>
        task.IsDone && task.DoneAt is not null && task.DoneAt.StartsWith(today, StringComparison.Ordinal);
}
