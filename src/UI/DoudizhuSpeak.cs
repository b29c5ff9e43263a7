using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>
/// Doudizhu's only voice: the landlord floats a little talk now and then so
/// the player isn't playing against a quiet table.
///
/// Each beat picks a local line from the built-in line-bank. When an AI
/// server is configured, the model is asked for a batch of talk instead,
/// spaced out one line after another; if the model can't be reached, the
/// local line speaks as the fallback: never stuck, never silent.
/// </summary>
public static class DoudizhuSpeak
{
    /// <summary>
    /// Holds the flight number of the newest TryAiAsync call; an older call that sees a different
    /// value here returns before sending anything, and its finally block clears this only if it
    /// still owns it.
    /// </summary>
    private static int _inflight;
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);
    /// <summary>Bumped on Reset so a background batch can't pop its lines up
    /// over the next hand (or after the window was closed).</summary>
    private static int _gen;
    /// <summary>
    /// The generation a queued batch belongs to; PumpLine stops feeding lines once _gen moves past
    /// it.
    /// </summary>
    private static int _queueGen;

    private static CancellationTokenSource _cts;
    private static readonly TimeSpan EventCooldown = TimeSpan.FromSeconds(8);
    /// <summary>
    /// Keyed by event kind (1 to 4 from EnterCooldown), so a bomb within 8 s of another bomb stays
    /// quiet, but a bomb right after a fox call still speaks.
    /// </summary>
    private static readonly Dictionary<int, DateTime> _lastEvent = new();
    private static int _flight;
    private static Queue<string> _pendingLines;
    private static System.Windows.Threading.DispatcherTimer _lineTimer;

    public static void Reset()
    {
        // Any batch already sent or queued now carries an older gen and drops itself on its next
        // check.
        _gen++;
        _lastEvent.Clear();
        StopQueue();
        // Cancels an open model call; the catch covers a source that another flight has already
        // disposed.
        try { _cts?.Cancel(); } catch { /* nothing in flight */ }
    }

    public static void OnStart() => Speak(DoudizhuBeat.Start, true);

    public static void OnAgain() => Speak(DoudizhuBeat.Again, true);

    public static void OnFoxCall(bool call) =>
        Speak(call ? DoudizhuBeat.FoxCall : DoudizhuBeat.FoxDecline, false);
    public static void OnIdentity(bool ally, bool foxIsLandlord) =>
        Speak(ally ? DoudizhuBeat.Ally : DoudizhuBeat.Opponent, true);

    public static void OnBomb(int seat, bool isRocket) =>
        Speak(DoudizhuTalk.BombBeat(seat, isRocket), false);

    public static void OnFoxYield() => Speak(DoudizhuBeat.FoxYield, false);
    public static void OnFoxSave() => Speak(DoudizhuBeat.FoxSave, false);
    public static void OnFoxMisplay() => Speak(DoudizhuBeat.FoxMisplay, false);

    public static void OnEndgame(int seat) =>
        Speak(DoudizhuTalk.EndgameBeat(seat), false);

    /// <summary>Talk for the end of the hand. <paramref name="ally"/> is the
    /// identity reveal, if any. Falls back to the line-bank when the model
    /// can't be reached.</summary>
    public static string OnFinish(bool playerWon, bool foxWon, bool ally) =>
        Speak(DoudizhuTalk.FinishBeat(playerWon, foxWon, ally), true);

    /// <summary>Say a line for an event. Card events are rate-limited per
    /// kind by a short cooldown. Without a ready model the local line shows
    /// at once; otherwise the model is tried in the background with a hard
    /// 8 s timeout, and the local line is its fallback.</summary>
    private static string Speak(DoudizhuBeat beat, bool localAlways)
    {
        string local = DoudizhuTalk.PickLocal(beat, Random.Shared);
        // Card events that land inside their cooldown only hand back the local line; nothing is
        // shown.
        if (!localAlways && !EnterCooldown(beat))
            return local;
        if (localAlways)
        {
            // A start, finish or identity beat replaces whatever an earlier batch is still
            // playing.
            _gen++;           // new hand / new beat, drop stale pending lines
            StopQueue();
        }
        var repo = App.Repo;
        // Without a repository or a usable server URL, the local line shows at once and interrupts
        // the current text.
        if (repo == null || !DoudizhuTalk.ModelReady(repo.Settings.Get("ai_server_url", null)))
        {
            Show(local, true);      // local mode
            return local;
        }

        // Bumped again so a request already awaiting returns on its gen check and doesn't speak
        // over this one.
        _gen++;               // newest flight wins: older tasks check _gen and bail
        try { _cts?.Cancel(); } catch { /* nothing in flight */ }
        // Fire and forget: the caller gets the local line right away, and the model reply or the
        // fallback shows later.
        _ = TryAiAsync(beat, fallback: local, _gen);
        return local;
    }

    private static bool EnterCooldown(DoudizhuBeat beat)
    {
        // Beats that map to 0 (start, again, identity, finish) are never rate-limited.
        int eventKey = beat switch
        {
            DoudizhuBeat.FoxCall or DoudizhuBeat.FoxDecline => 1,
            DoudizhuBeat.PlayerBomb or DoudizhuBeat.PlayerRocket
                or DoudizhuBeat.FoxBomb or DoudizhuBeat.FoxRocket
                or DoudizhuBeat.PuppetBomb or DoudizhuBeat.PuppetRocket => 2,
            DoudizhuBeat.FoxYield or DoudizhuBeat.FoxSave or DoudizhuBeat.FoxMisplay => 3,
            DoudizhuBeat.EndgamePlayer or DoudizhuBeat.EndgameFox or DoudizhuBeat.EndgamePuppet => 4,
            _ => 0
        };
        if (eventKey == 0)
            return true;
        var now = DateTime.UtcNow;
        if (_lastEvent.TryGetValue(eventKey, out var at) && now - at < EventCooldown)
            return false;
        _lastEvent[eventKey] = now;
        return true;
    }

    private static void Show(string text, bool interrupt = false)
    {
        // A text that still begins with "doudizhu." is a raw resource key, so it is never shown.
        if (string.IsNullOrWhiteSpace(text) || text.StartsWith("doudizhu.", StringComparison.Ordinal))
            return;
        App.MainWindow?.ShowFloatingText(text, true, 0, interrupt: interrupt);
    }

    /// <summary>Hand talk via the model with a hard 8 s cap. Plain text only;
    /// if the call fails or times out the built-in line-bank speaks instead,
    /// so the player never waits on silence.</summary>
    private static async Task TryAiAsync(DoudizhuBeat beat, string fallback, int gen)
    {
        int mine = Interlocked.Increment(ref _flight);
        // Marks this flight as the newest; the check just below lets an overtaken flight return
        // early.
        Interlocked.Exchange(ref _inflight, mine);
        try
        {
            try
            {
                if (mine != Volatile.Read(ref _inflight) || gen != _gen) return;
                var repo = App.Repo;
                if (repo == null) return;
                var baseUrl = repo.Settings.Get("ai_server_url") ?? "";
                if (!DoudizhuTalk.ModelReady(baseUrl)) return;

                var key = repo.Settings.GetProtected("ai_api_key");
                var model = repo.Settings.Get("ai_model") ?? "";
                string vocative = UserProfile.Vocative;
                string locale = I18n.Language;

                // The previous source is disposed before a new one replaces it; the new one
                // cancels itself after RequestTimeout (8 s).
                _cts?.Dispose();
                _cts = new CancellationTokenSource(RequestTimeout);

                string text = await AiChatService.SendAsync(baseUrl, key, model, new[]
                {
                    new AiChatService.Msg("system",
                        $"{DoudizhuTalk.SystemExtra(locale, vocative)}\n\n{ChatLanguage.LockRule(locale)}"),
                    new AiChatService.Msg("user", DoudizhuTalk.LiveCue(beat, locale))
                }, false, _cts.Token, false).ConfigureAwait(false);
                // Checked after the await, since a Reset or a newer beat may have started during
                // the request.
                if (gen != _gen) return;
                text = UserProfile.LockUserAddress(text, repo.Settings.Get("user_address"));

                // Keep only the spoken lines that match the current locale.
                var lines = DoudizhuTalk.SpokenLines(text)
                    .Where(line => ChatLanguage.MatchesLocale(locale, line))
                    .ToList();
                // If no line survives the locale filter, the local line speaks instead of silence.
                if (lines.Count == 0)
                {
                    if (fallback != null) await ShowOnUi(fallback, gen).ConfigureAwait(false);
                    return;
                }
                await ShowOnUi(lines, gen).ConfigureAwait(false);
            }
            catch
            {
                // Never let the table go silent over a call failure.
                if (fallback == null || gen != _gen) return;
                try { await ShowOnUi(fallback, gen).ConfigureAwait(false); }
                catch { /* window gone: play on */ }
            }
        }
        finally
        {
            // Cleared only when no newer flight has taken the slot since this one started.
            Interlocked.CompareExchange(ref _inflight, 0, mine);
        }
    }

    /// <summary>Stop whatever lines a model batch has queued, so earlier
    /// lines can't keep popping up over fresher ones.</summary>
    private static void StopQueue()
    {
        // Dropping the queue alone stops PumpLine on its next tick; stopping the timer keeps a
        // pending tick from firing.
        _pendingLines = null;
        try { _lineTimer?.Stop(); } catch { /* invalid context / shutdown */ }
    }

    /// <summary>Begin playing a batch of AI lines one beat apart.
    ///
    /// The first line shows immediately; the rest follow on a timer
    /// (length-aware, 1.4–2.6 s apart). Runs on the UI thread and is checked
    /// against <see cref="_gen"/> at every step, so a new hand / window close
    /// can truncate the batch without leaving queued lines speaking later.
    /// A single line behaves exactly as before.</summary>
    private static void ShowMany(IReadOnlyList<string> lines, int gen)
    {
        // Checked again on the UI thread, because a Reset can run between the dispatch and this
        // call.
        if (gen != _gen) return;
        StopQueue();
        _queueGen = gen;
        _pendingLines = new Queue<string>(lines);
        PumpLine();
    }

    private static void PumpLine()
    {
        // Returns once the batch has been overtaken by a Reset or a newer beat, or has run out of
        // lines.
        if (_queueGen != _gen || _pendingLines == null || _pendingLines.Count == 0) return;
        string next = _pendingLines.Dequeue();
        Show(next);
        if (_pendingLines.Count == 0) return;
        // Length-aware spacing: longer lines need more time to be read before
        // the next one paints over them.
        if (_lineTimer == null) _lineTimer = new System.Windows.Threading.DispatcherTimer();
        _lineTimer.Stop();
        // 900 ms plus 80 ms per character, kept between 1.4 s and 2.6 s: 10 characters give 1700
        // ms, 30 give 3300, which becomes 2600.
        _lineTimer.Interval = TimeSpan.FromMilliseconds(Math.Clamp(900 + next.Length * 80, 1400, 2600));
        // Removing before adding keeps exactly one PumpTick handler on the shared timer, however
        // many batches run.
        _lineTimer.Tick -= PumpTick;
        _lineTimer.Tick += PumpTick;
        _lineTimer.Start();
    }

    private static void PumpTick(object sender, EventArgs e)
    {
        // One-shot spacing: PumpLine restarts the timer only while lines remain.
        try { _lineTimer?.Stop(); }
        catch { /* invalid context / shutdown */ }
        PumpLine();
    }

    private static Task ShowOnUi(string text, int gen) => ShowOnUi(new[] { text }, gen);

    private static async Task ShowOnUi(IReadOnlyList<string> lines, int gen)
    {
        var win = App.MainWindow;
        if (win == null) return;
        // ShowMany touches the queue and the timer, so it must run on the window's dispatcher
        // thread.
        await win.Dispatcher.InvokeAsync(() => ShowMany(lines, gen));
    }
}
