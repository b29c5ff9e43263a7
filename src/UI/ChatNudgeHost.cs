using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using ObviZo.Core;
using ObviZo.Database;

namespace ObviZo.UI;

/// <summary>Unprompted chat lines, chosen by <see cref="ChatNudgeKind"/>. Each nudge asks the
/// chat model for a short line and plays it in the open chat window (via
/// <see cref="ChatWindow.PlayNudge"/>), or shows it as floating text over the main window when
/// chat is closed. One call in flight per process; overlapping calls are dropped, not queued.</summary>
public static class ChatNudgeHost
{
    private static readonly System.Threading.SemaphoreSlim Gate = new(1, 1);
    private static int _inflight;

    /// <summary>Fire-and-forget; every failure is swallowed. Safe to call from any thread:
    /// it dispatches.</summary>
    public static void Fire(ChatNudgeKind kind, string detail = "")
    {
        // Only one Run may be active at a time: a second call while one is running returns at once
        // rather than waiting.
        if (Interlocked.CompareExchange(ref _inflight, 1, 0) != 0) return;
        _ = Run(kind, detail);
    }

    private static async Task Run(ChatNudgeKind kind, string detail)
    {
        try
        {
            if (Application.Current is not App app || !FeatureFlags.AiEnabled) return;
            var repo = App.Repo;
            var engine = App.Engine;
            if (repo == null || engine == null) return;
            string characterId = engine.ActiveCharacterId;
            var controller = new ChatController(repo, characterId);
            if (!controller.IsConfigured) return;

            // Every kind except Return needs the fox on screen.
            if (kind != ChatNudgeKind.Return)
            {
                bool foxShown;
                try { foxShown = TravelPlanner.FoxVisible(TravelRuntime.Load(repo)); }
                catch { foxShown = false; }
                if (!foxShown) return;
            }

            // Skip when recent activity says the user is busy.
            double activity = 0;
            try { activity = App.FocusTracker?.RecentActivityLevel(TimeSpan.FromMinutes(3)) ?? 0; }
            catch { }
            if (ChatNudge.BusyBlocks(kind, activity)) return;

            // One at a time across the whole process.
            if (!await Gate.WaitAsync(0).ConfigureAwait(false)) return;
            string cue;
            try
            {
                bool busy = false;
                // ChatIsSending is read on the UI thread; if that read fails, the nudge is
                // dropped.
                try { busy = await app.Dispatcher.InvokeAsync(() => app.ChatIsSending, DispatcherPriority.Normal).Task.ConfigureAwait(false); }
                catch { return; }
                if (busy) return;

                var s = repo.Settings;
                string today = TimeUtils.Today();
                // some kinds also hold a daily slot of their own (see ChatNudge.SlotKey)
                string slot = ChatNudge.SlotKey(kind, detail);
                // A slot already stamped with today's date blocks a repeat of the same kind and
                // detail on the same day.
                if (slot.Length > 0 && s.Get(slot) == today) return;

                // A missing or non-numeric count is treated as zero.
                int count = int.TryParse(s.Get("chat_nudge_count"), out var c) ? c : 0;
                var decision = ChatNudge.Decide(s.Get("chat_nudge_date"), count, s.Get("chat_nudge_last"),
                    DateTime.Now, false);
                if (!decision.Take) return;

                // Consume the budget before the network call: a failed call still counts.
                s.Set("chat_nudge_date", decision.Date);
                s.Set("chat_nudge_count", decision.Count.ToString());
                s.Set("chat_nudge_last", decision.LastIso);
                if (slot.Length > 0) s.Set(slot, today);

                cue = ChatNudge.Cue(kind, detail, null);
            }
            finally { Gate.Release(); }   // consume phase done — dispatch follows

            // A fresh controller is used for the request; the first one only checked
            // configuration.
            var nudgeController = new ChatController(repo, characterId);
            var nudgeResult = await nudgeController.NudgeAsync(cue).ConfigureAwait(false);
            // A null result or a reply with no bubbles shows nothing, but the budget is already
            // spent.
            if (nudgeResult is not { } done || done.Bubbles.Count == 0) return;

            // UI work is marshalled to the dispatcher because continuations above run off the UI
            // thread after ConfigureAwait(false).
            await app.Dispatcher.InvokeAsync(() =>
            {
                var win = app.OpenChatWindow;
                if (win != null) win.PlayNudge(done.MessageId, done.Bubbles);
                else App.MainWindow?.ShowFloatingText(ChatNudge.Hint(done.Bubbles, null), true, 0, false);
            });
        }
        catch
        {
            // swallow: this is a fire-and-forget nudge
        }
        finally { Interlocked.Exchange(ref _inflight, 0); }
    }
}
