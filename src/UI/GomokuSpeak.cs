/*
 * Decides what the fox says during a gomoku game. Each event maps to a beat, and Speak picks a
 * local line for it. When a model URL is ready and the beat is chosen for asking, Speak starts
 * TryAiAsync in the background and returns the local line to the caller. Stale replies are dropped
 * through a generation number that every model request, forced local line and Reset advances; each
 * request checks the value it started with after the await and again on the UI thread. Multi-line
 * replies are shown one at a time from a queue pumped by a DispatcherTimer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using ObviZo.Core;
using ObviZo.Database;

namespace ObviZo.UI;

/// <summary>
/// 桌宠下五子棋时的那一两句：本地字库一句；模型在时请模型说。
/// </summary>
public static class GomokuSpeak
{
    /// <summary>
    /// Holds the flight number of the newest request, or 0 once that request has finished.
    /// </summary>
    private static int _inflight;          // interlocked: 防 AI 并发闪现
    private static int _flight;            // interlocked: 飞行号，只认最后发起的那次 AI 请求
    private static int _gen;               // 小窗世代：快发/乱序/再来一局时旧请求的结果不冒头
    private static int _queueGen;          // 排队闪现所在的世代
    /// <summary>
    /// Counts stones of either side placed since the last mood line.
    /// </summary>
    private static int _quiet;             // 连续安静的手数
    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(8);
    private static CancellationTokenSource? _cts;
    private static Queue<string>? _pendingLines; // AI 多行：先顶掉当前说的，再闪下一行
    private static DispatcherTimer? _lineTimer;

    /// <summary>主人催桌宠落子时的那一句。</summary>
    public static void OnHurry(int stones)
        => Speak(GomokuBeat.Hurry, GomokuSide.Player, stones);

    /// <summary>新局/关窗：把在飞的闪现掐掉，世代号推进。</summary>
    public static void Reset()
    {
        // Advancing the generation makes in-flight requests and queued lines fail their generation
        // checks.
        _gen++;
        _quiet = 0;
        StopQueue();

        // Cancelling makes the pending SendAsync throw; its catch then sees a changed generation
        // and shows no fallback.
        try { _cts?.Cancel(); } catch { }
    }

    public static void OnStart() => Speak(GomokuBeat.Start, GomokuSide.Fox, 0, localAlways: true);

    public static void OnPlayer(GomokuBoard board, int x, int y)
        => OnStone(board, x, y, GomokuSide.Player);

    public static void OnFox(GomokuBoard board, int x, int y, int opponentRunBefore)
        => OnStone(board, x, y, GomokuSide.Fox);

    /// <summary>
    /// 落下的那颗看盘说句话；狐狸连续 6 手安静时轻念一句。
    /// </summary>
    private static void OnStone(GomokuBoard board, int x, int y, GomokuSide who)
    {
        var mood = GomokuLook.Feel(board, x, y, who);
        if (mood != GomokuLook.Mood.None) { _quiet = 0; Speak(BeatFor(mood), who, board.Stones); return; }

        _quiet++;
        // Player stones count too, but only a fox stone can trigger the lull. For example, player,
        // fox, player, fox, player, fox with no mood brings the count to 6 on the sixth stone, a
        // fox stone, so Lull plays and the count restarts.
        if (who == GomokuSide.Fox && _quiet >= 6)
        {
            _quiet = 0;
            Speak(GomokuBeat.Lull, GomokuSide.Fox, board.Stones);
        }
    }

    private static GomokuBeat BeatFor(GomokuLook.Mood mood) => mood switch
    {
        GomokuLook.Mood.SheThreat    => GomokuBeat.Urge,  // 她赛点
        GomokuLook.Mood.YouThreat    => GomokuBeat.PlayerFour,
        GomokuLook.Mood.SheBlocked   => GomokuBeat.FoxBlockedFour,
        GomokuLook.Mood.YouBlocked   => GomokuBeat.Sore,
        _                        => GomokuBeat.Lull,
    };

    /// <summary>终局那一两句：模型不在时本地那句必显，模型在时请模型说。</summary>
    public static string OnOver(GomokuBeat beat, int stones)
    {
        try
        {
            MemoryRuntime.Note(App.Repo, "play", "gomoku");
        }
        catch
        {
        }

        // Only PlayerWin is attributed to the player; every other ending beat is spoken as the
        // fox.
        return Speak(beat, beat == GomokuBeat.PlayerWin ? GomokuSide.Player : GomokuSide.Fox, stones, localAlways: true);
    }

    /// <summary>认输：模型不在时本地一句，模型在时请模型说。</summary>
    public static void OnResign()
    {
        try
        {
            MemoryRuntime.Note(App.Repo, "play", "gomoku");
        }
        catch
        {
        }

        Speak(GomokuBeat.Resign, GomokuSide.Fox, 0, localAlways: true);
    }

    private static string Speak(GomokuBeat beat, GomokuSide who, int stones, bool localAlways = false)
    {
        var rng = Random.Shared;
        var repo = App.Repo;
        // The local line is drawn every time because it is both the return value and the fallback
        // for a failed model request.
        var local = GomokuTalk.PickLocal(beat, rng);
        var ready = repo != null && GomokuTalk.ModelReady(repo.Settings.Get("ai_server_url"));

        if (localAlways)
        {
            // A forced line starts a new generation and drops queued lines, so older replies
            // cannot talk over it.
            _gen++;
            StopQueue();
        }

        if (!ready)
        {
            if (localAlways || GomokuTalk.ShouldSpeakOffline(beat, rng))
            {
                // Offline, forced beats always show; other beats show only when ShouldSpeakOffline
                // allows it. Either way the line interrupts the current text.
                Show(local, interrupt: true);
            }

            return local;
        }

        var ask = localAlways || GomokuTalk.ShouldAskModel(beat, rng);
        if (!ask)
        {
            // With the model ready but not asked, nothing is shown here; the local line is only
            // returned.
            return local;
        }

        // The request takes this new generation, and the previous request's token is cancelled, so
        // only the latest request can land.
        _gen++;

        try { _cts?.Cancel(); } catch { }

        // Fire-and-forget: the result reaches the screen through ShowOnUi, not through the return
        // value.
        _ = TryAiAsync(beat, who, stones, local, _gen);
        return local;
    }

    private static void Show(string text, bool interrupt = false)
    {
        // Blank text and text still starting with "gomoku." are never shown.
        if (string.IsNullOrWhiteSpace(text) || text.StartsWith("gomoku.", StringComparison.Ordinal)) return;
        App.MainWindow?.ShowFloatingText(text, isQuote: true, delayMs: 0, interrupt: interrupt);
    }

    /// <param name="fallback">
    /// 出错或回空白时退回的本地话；为 null 时静默。
    /// </param>
    private static async Task TryAiAsync(GomokuBeat beat, GomokuSide who, int stones, string? fallback, int gen)
    {
        var mine = Interlocked.Increment(ref _flight);
        Interlocked.Exchange(ref _inflight, mine);

        try
        {
            // The flight check fails only if another request began between these lines; the
            // generation check catches a newer Speak or Reset.
            if (mine != Volatile.Read(ref _inflight) || gen != _gen) return;

            var repo = App.Repo;
            if (repo == null) return;

            var url = repo.Settings.Get("ai_server_url") ?? "";
            if (!GomokuTalk.ModelReady(url)) return;

            var key = repo.Settings.GetProtected("ai_api_key");
            var model = repo.Settings.Get("ai_model") ?? "";
            var vocative = UserProfile.Vocative;
            var locale = I18n.Language;

            _cts?.Dispose();
            // Each request gets a fresh 8-second token. A timeout leaves the generation unchanged,
            // so the catch shows the fallback.
            _cts = new CancellationTokenSource(RequestTimeout);
            var cue = GomokuTalk.LiveCue(beat, locale);

            var reply = await AiChatService.SendAsync(url, key, model, new[]
            {
                new AiChatService.Msg("system", GomokuTalk.SystemExtra(locale, vocative) + "\n\n" + ChatLanguage.LockRule(locale)),
                new AiChatService.Msg("user", cue),
            }, webSearch: false, _cts.Token, thinking: false).ConfigureAwait(false);

            // Checked after the await: a reply for an older generation is discarded without any
            // fallback.
            if (gen != _gen) return;
            reply = UserProfile.LockUserAddress(reply, repo.Settings.Get("user_address"));
            // Lines that don't match the request's locale are dropped; if none remain, the local
            // fallback is shown instead.
            var spoken = GomokuTalk.SpokenLines(reply)
                .Where(line => ChatLanguage.MatchesLocale(locale, line))
                .ToList();
            if (spoken.Count == 0)
            {
                if (fallback != null) await ShowOnUi(fallback, gen).ConfigureAwait(false);
                return;
            }

            await ShowOnUi(spoken, gen).ConfigureAwait(false);
        }
        catch
        {
            if (gen == _gen && fallback != null)
            {
                try { await ShowOnUi(fallback, gen).ConfigureAwait(false); } catch { }
            }
        }
        finally
        {
            // Clears the in-flight marker only if no newer request has replaced it.
            Interlocked.CompareExchange(ref _inflight, 0, mine);
        }
    }

    /// <summary>清掉排队中的后续台词（换局/新请求都会清）。</summary>
    private static void StopQueue()
    {
        _pendingLines = null;
        try { _lineTimer?.Stop(); } catch { }
    }

    /// <summary>首句立刻闪出,余下按读速错峰——主人不再干等一段凑齐才一次蹦出来。</summary>
    private static void ShowMany(IReadOnlyList<string> lines, int gen)
    {
        // Checked again on the UI thread because the generation can change while the dispatch
        // waits in the queue.
        if (gen != _gen) return;
        StopQueue();
        _queueGen = gen;
        _pendingLines = new Queue<string>(lines);
        PumpLine();
    }

    private static void PumpLine()
    {
        // A queue from an older generation stops pumping even if lines remain.
        if (_queueGen != _gen || _pendingLines is not { Count: > 0 }) return;
        var line = _pendingLines.Dequeue();
        Show(line);
        if (_pendingLines.Count == 0) return;

        _lineTimer ??= new DispatcherTimer();
        _lineTimer.Stop();
        _lineTimer.Interval = TimeSpan.FromMilliseconds(
            Math.Clamp(900 + line.Length * 80, 1400, 2600));
        // Removing and then adding the handler keeps exactly one subscription on the reused timer.
        _lineTimer.Tick -= PumpTick;
        _lineTimer.Tick += PumpTick;
        _lineTimer.Start();
    }

    private static void PumpTick(object? sender, EventArgs e)
    {
        // The timer stops on every tick; PumpLine restarts it only while lines remain.
        try { _lineTimer?.Stop(); } catch { }
        PumpLine();
    }

    private static async Task ShowOnUi(string text, int gen)
        => await ShowOnUi(new[] { text }, gen).ConfigureAwait(false);

    private static async Task ShowOnUi(IReadOnlyList<string> lines, int gen)
    {
        var main = App.MainWindow;
        if (main == null) return;
        // ShowMany touches the timer and the floating text, so it runs on the main window's
        // dispatcher.
        await main.Dispatcher.InvokeAsync(() => ShowMany(lines, gen));
    }
}
