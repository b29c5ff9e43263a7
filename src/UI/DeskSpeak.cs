/*
 * Shows desk speech for events. React first puts up an instant rule line from DeskEvents. React,
 * MaybeAi and Echo then start a background chat-model request, and a trimmed reply that survives
 * all checks is shown as a second floating line. All requests share one in-flight flag and one
 * last-request time, so at most one runs at once and cooldowns span every path. A locked list of
 * recent proactive reply times feeds the stay-quiet check, and replies are posted back through the
 * main window's dispatcher.
 */
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>How Xiaoman reacts on desk — always a line or two, optional chat model.</summary>
public static class DeskSpeak
{
    /// <summary>
    /// 0 means idle and 1 means a request is running; it is changed only through Interlocked, so
    /// concurrent callers cannot both start a request.
    /// </summary>
    private static int _inflight;
    /// <summary>
    /// Time of the last request accepted by DeskAiReact.TryBegin, passed by ref so TryBegin can
    /// update it; MinValue means no request yet.
    /// </summary>
    private static DateTime _lastAi = DateTime.MinValue;
    /// <summary>
    /// Each request's token source cancels after 12 seconds; the resulting exception is swallowed
    /// by the catch.
    /// </summary>
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(12);
    private static readonly object ProactiveGate = new();
    /// <summary>
    /// UTC times of AI replies actually shown; StayQuiet prunes entries older than an hour, and
    /// every access holds ProactiveGate.
    /// </summary>
    private static readonly List<DateTime> ProactiveAt = new();

    /// <summary>Instant line, then optional AI — every event surfaces desk speech.</summary>
    public static void React(string type, string? detail = null)
    {
        // The main window may be null, in which case no rule line shows; the AI request is
        // discarded fire-and-forget, and its exceptions are caught inside.
        App.MainWindow?.ShowFloatingText(DeskEvents.Line(type, detail));
        _ = TryAiAsync(type, detail);
    }

    /// <summary>AI-only second beat (e.g. after a rule line already played).</summary>
    public static void MaybeAi(string type, string? detail = null, int startAfterMs = 0) => _ = TryAiAsync(type, detail, startAfterMs);

    /// <summary>
    /// Gates run in order: optional delay, repository, settings via WantAi, StayQuiet, in-flight
    /// flag, then cooldown; the cheap checks come before the flag is claimed, so a rejected call
    /// never holds it.
    /// </summary>
    private static async Task TryAiAsync(string type, string? detail, int startAfterMs = 0)
    {
        // The delay lets the AI line follow an earlier rule line; after ConfigureAwait(false) the
        // rest may run on a pool thread.
        if (startAfterMs > 0)
            await Task.Delay(startAfterMs).ConfigureAwait(false);

        var repo = App.Repo;
        if (repo == null)
            return;

        // A detail about Xiaoman counts as a mention, which both WantAi and the choice of the
        // shorter-named MentionCooldown depend on.
        bool isMention = DeskEvents.AboutXiaoman(detail);
        if (!DeskAiReact.WantAi(repo.Settings.Get("ai_server_url"), repo.Settings.GetBool("ai_desk_react"), isMention))
            return;
        if (StayQuiet())
            return;
        var now = DateTime.UtcNow;
        var cd = isMention ? DeskAiReact.MentionCooldown : DeskAiReact.Cooldown;
        // Claims the flag atomically; if another request holds it, this call is dropped rather
        // than queued.
        if (Interlocked.CompareExchange(ref _inflight, 1, 0) != 0)
            return;
        // The try/finally is not entered yet, so a refused cooldown must release the flag here or
        // every later request would be blocked.
        if (!DeskAiReact.TryBegin(ref _lastAi, now, false, cd))
        {
            Interlocked.Exchange(ref _inflight, 0);
            return;
        }

        try
        {
            var id = App.Engine.ActiveCharacterId;
            var chat = new ChatController(repo, id);
            // A null persona becomes empty, leaving only SystemExtra as the system message.
            var persona = chat.BuildPersonaPrompt() ?? "";
            var (mem, summary) = MemoryClips(repo);
            var locale = I18n.Language;
            var userCue = DeskAiReact.UserCue(type, detail, mem, summary, locale);

            var url = repo.Settings.Get("ai_server_url") ?? "";
            var key = repo.Settings.GetProtected("ai_api_key");
            var model = repo.Settings.Get("ai_model") ?? "";
            using var cts = new CancellationTokenSource(RequestTimeout);
            var reply = await AiChatService.SendAsync(
                url, key, model,
                new[]
                {
                    new AiChatService.Msg("system", persona + DeskAiReact.SystemExtra(type, locale)),
                    new AiChatService.Msg("user", userCue),
                },
                false, cts.Token).ConfigureAwait(false);

            // An empty reply, or one whose language does not match the locale, is dropped silently
            // and leaves the rule line standing.
            reply = DeskAiReact.TrimReply(reply);
            reply = UserProfile.LockUserAddress(reply, repo.Settings.Get("user_address"));
            if (string.IsNullOrWhiteSpace(reply))
                return;
            if (!ChatLanguage.MatchesLocale(locale, reply))
                return;

            var w = App.MainWindow;
            if (w == null)
                return;
            // Recorded before display, so it counts toward the hourly and since-input totals in
            // StayQuiet.
            NoteProactive();
            // Marshals to the UI thread, since the code may be running on a pool thread here.
            await w.Dispatcher.InvokeAsync(() => w.ShowFloatingText(reply));
        }
        catch
        {
            /* rule line already shown */
        }
        finally
        {
            // Runs after success, an early return, a timeout or a failure alike, so the flag
            // cannot stay stuck at 1.
            Interlocked.Exchange(ref _inflight, 0);
        }
    }

    /// <summary>Idle observation — needs memory context, still prefer silence otherwise.</summary>
    public static void Echo() => _ = EchoAsync();

    /// <summary>
    /// Same pipeline as TryAiAsync, but never a mention, with TryBegin's default cooldown and the
    /// memory context sent as the user message.
    /// </summary>
    private static async Task EchoAsync()
    {
        var repo = App.Repo;
        if (repo == null)
            return;

        if (!DeskAiReact.WantAi(repo.Settings.Get("ai_server_url"), repo.Settings.GetBool("ai_desk_react"), false))
            return;
        if (StayQuiet())
            return;
        var (mem, summary) = MemoryClips(repo);
        var memCtx = DeskAiReact.MemoryContext(mem, summary);
        // Without portrait or summary there is nothing to remark on, so it stays silent before
        // claiming the flag.
        if (memCtx.Length == 0)
            return;

        var now = DateTime.UtcNow;
        if (Interlocked.CompareExchange(ref _inflight, 1, 0) != 0)
            return;
        if (!DeskAiReact.TryBegin(ref _lastAi, now, false))
        {
            Interlocked.Exchange(ref _inflight, 0);
            return;
        }

        try
        {
            var id = App.Engine.ActiveCharacterId;
            var chat = new ChatController(repo, id);
            var persona = chat.BuildPersonaPrompt() ?? "";

            var url = repo.Settings.Get("ai_server_url") ?? "";
            var key = repo.Settings.GetProtected("ai_api_key");
            var model = repo.Settings.Get("ai_model") ?? "";
            using var cts = new CancellationTokenSource(RequestTimeout);
            var reply = await AiChatService.SendAsync(
                url, key, model,
                new[]
                {
                    new AiChatService.Msg("system", persona + "\n" + DeskAiReact.EchoSystem(I18n.Language)),
                    new AiChatService.Msg("user", memCtx),
                },
                false, cts.Token).ConfigureAwait(false);

            reply = DeskAiReact.TrimReply(reply);
            reply = UserProfile.LockUserAddress(reply, repo.Settings.Get("user_address"));
            if (string.IsNullOrWhiteSpace(reply))
                return;
            if (!ChatLanguage.MatchesLocale(I18n.Language, reply))
                return;

            var w = App.MainWindow;
            if (w == null)
                return;
            NoteProactive();
            await w.Dispatcher.InvokeAsync(() => w.ShowFloatingText(reply));
        }
        catch
        {
        }
        finally
        {
            Interlocked.Exchange(ref _inflight, 0);
        }
    }

    /// <summary>
    /// Gathers the 5-minute activity level, idle time and proactive counts for
    /// DeskAiReact.ShouldStayQuiet; with no tracker the level is 0 and idle is zero.
    /// </summary>
    private static bool StayQuiet()
    {
        var now = DateTime.UtcNow;
        var tracker = App.FocusTracker;
        var recentLevel = tracker?.RecentActivityLevel(TimeSpan.FromMinutes(5)) ?? 0;
        var idle = tracker == null ? TimeSpan.Zero : now - tracker.LastInputUtc;

        int hourCount;
        int proactiveSinceInput;
        lock (ProactiveGate)
        {
            var hourAgo = now.AddHours(-1);
            // Keeps only the last hour; for example, with replies at 10:00, 10:40 and 11:05 and
            // now 11:30, 10:00 is removed and hourCount is 2.
            ProactiveAt.RemoveAll(t => t < hourAgo);
            hourCount = ProactiveAt.Count;
            // With no tracker the cutoff is now, so only entries at or after this moment count.
            var sinceInput = tracker?.LastInputUtc ?? now;
            proactiveSinceInput = 0;
            foreach (var t in ProactiveAt)
                if (t >= sinceInput) proactiveSinceInput++;
        }

        return DeskAiReact.ShouldStayQuiet(recentLevel, idle, hourCount, proactiveSinceInput);
    }

    private static void NoteProactive()
    {
        lock (ProactiveGate)
            ProactiveAt.Add(DateTime.UtcNow);
    }

    /// <summary>
    /// Returns the user portrait and the active character's stored chat summary, with a blank
    /// summary turned into null and an empty id when there is no engine.
    /// </summary>
    private static (string? Portrait, string? Summary) MemoryClips(Database.Repo repo)
    {
        var id = App.Engine?.ActiveCharacterId ?? "";
        var summary = repo.Settings.Get($"chat_summary:{id}");
        return (UserPortrait.Get(repo.Settings),
            string.IsNullOrWhiteSpace(summary) ? null : summary);
    }
}
