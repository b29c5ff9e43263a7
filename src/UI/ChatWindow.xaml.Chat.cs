/*
 * Runs the sending and playback side of the chat window. A send clears the input, shows the user
 * bubble, awaits the controller, then plays the reply bubbles one at a time with typing delays.
 * Each send takes a new turn number, and the steps after an await check it, so results from a
 * superseded turn or a closed window leave the UI alone. Nudges pushed while sending or playing
 * wait in one slot, where a later one replaces an earlier one. DrainNudge replays that slot once
 * both _sending and _playing are false, and FlushPlayback lets a new send put every unplayed
 * bubble on screen at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>
/// 聊天窗口流式侧（partial）：发送、排队推送播放、
/// 输入与动作（发送/设置/清空）。布局侧见 ChatWindow.xaml.Layout.cs。
/// </summary>
public partial class ChatWindow
{
    // ---- Chat + 输入 ----

    private void OnInputTextChanged(object sender, TextChangedEventArgs e)
    {
        // Only a truly empty box shows the placeholder; whitespace counts as text.
        InputPlaceholder.Visibility = InputBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnInputKeyDown(object sender, KeyEventArgs e)
    {
        // Enter with either Shift key held is not intercepted, so the text box handles it itself.
        if (e.Key == Key.Enter && !Keyboard.IsKeyDown(Key.LeftShift) && !Keyboard.IsKeyDown(Key.RightShift))
        {
            // The key is marked handled so the text box does not also act on this Enter.
            e.Handled = true;
            OnSend(sender, e);
        }
    }

    private async void OnSend(object sender, RoutedEventArgs e)
    {
        // This blocks re-entry only while a request is in flight; during playback _sending is
        // already false, so a new send is allowed and flushes playback below.
        if (_sending) return;
        var text = InputBox.Text.Trim();
        if (text.Length == 0) return;
        // The typed text stays in the box, and UpdateStatus shows the unconfigured message because
        // _sending is still false here.
        if (!_controller.IsConfigured) { UpdateStatus(); return; }
        // 打断排队播放：剩余未出的段立即上屏，以用户这条开启新回合
        if (_playing) FlushPlayback();
        InputBox.Clear();
        AddBubble("user", text);                       // 用户气泡先上屏
        var turn = ++_turn;                            // 回合号：过期回合的结果不再上屏
        _sending = true;
        SendButton.IsEnabled = false;
        // All three conditions must hold for the searching label; this only picks the status text
        // and does not change the request.
        var searching = AiChatService.SupportsServerSearch(App.Repo.Settings.Get("ai_server_url"))
                        && App.Repo.Settings.GetBool("ai_web_search")
                        && LiveLookup.Needs(text);
        StatusText.Text = searching ? I18n.T("chat.status_searching") : I18n.T("chat.status_thinking");
        StatusText.Visibility = Visibility.Visible;
        try
        {
            var reply = await _controller.SendAsync(text);
            if (turn != _turn || _uiCts.IsCancellationRequested) return;   // 已过期或已关窗
            // _sending is cleared before playback, so a send made during playback is accepted and
            // interrupts it through FlushPlayback.
            _sending = false;   // 请求结束，进入播放
            SendButton.IsEnabled = true;
            if (reply != null)
            {
                // This plays the controller's LastBubbles list, not the reply string, and awaits
                // the whole sequence, so the finally block runs only after playback ends, is
                // flushed or the window closes.
                await AddBubbleSequence(_controller.LastBubbles);
                if (turn != _turn || _uiCts.IsCancellationRequested) return;
                UpdateStatus();
            }
            else
            {
                StatusText.Text = "";       // 网络失败已静默
                StatusText.Visibility = Visibility.Collapsed;
            }
        }
        catch (OperationCanceledException)   // 请求被取消：提示已取消
        {
            // A newer turn already owns the status line and flags, so a stale cancellation changes
            // nothing.
            if (turn != _turn) return;       // 过期回合不动状态
            _sending = false;
            StatusText.Text = I18n.T("chat.status_cancelled");
            StatusText.Visibility = Visibility.Visible;
        }
        catch (Exception ex)
        {
            if (turn != _turn) return;
            _sending = false;
            StatusText.Text = I18n.T("chat.status_send_fail", ("err", ex.Message));
            StatusText.Visibility = Visibility.Visible;
        }
        finally
        {
            // The finally block also runs after the early returns for a stale turn; this check
            // keeps an old turn from re-enabling the button or replaying a nudge the current turn
            // should handle.
            if (turn == _turn)
            {
                _sending = false;
                SendButton.IsEnabled = true;
                if (!_uiCts.IsCancellationRequested) InputBox.Focus();
                DrainNudge();       // 发送期间到达的动态推送：这一段收尾后补播
            }
        }
    }

    /// <summary>动态推送气泡：发送/播放中暂存（后到覆盖先到——一个问候进行中不叠播），空闲后自动回放。</summary>
    public void PlayNudge(long messageId, IReadOnlyList<string> bubbles)
    {
        if (_uiCts.IsCancellationRequested) return;
        // 库里已有比推送更新的消息：历史重载即可覆盖该条，不单独插气泡。
        long last = 0;
        // Any failure leaves last at 0, which turns off the history-reload check below.
        try { last = _controller.GetHistory(1).LastOrDefault()?.Id ?? 0; } catch { }
        // Example: a nudge with id 40 while the newest stored message is 42 reloads the whole
        // history instead of adding bubbles, and LoadHistory also drops any parked nudge.
        if (messageId > 0 && last > messageId) { LoadHistory(); return; }   // 历史重载已含该条
        // Only positive ids are deduplicated; an id of 0 always plays.
        if (messageId > 0 && messageId <= _shownMaxId) return;              // 已渲染过，不重复上屏
        var lines = new List<string>();
        foreach (var b in bubbles) if (!string.IsNullOrWhiteSpace(b)) lines.Add(b);
        if (lines.Count == 0) return;
        if (_sending || _playing)
        {
            _pendingNudge = lines;                     // 覆盖暂存：最后一条优先
            _pendingNudgeId = messageId;
            return;
        }
        // The shown id is raised before playback starts, so the same id pushed again during
        // playback is dropped by the check above.
        if (messageId > _shownMaxId) _shownMaxId = messageId;
        // The task is not awaited; PlayNudgeAsync handles its own cancellation and drains the next
        // parked nudge itself.
        _ = PlayNudgeAsync(lines);
    }

    private void DrainNudge()
    {
        if (_pendingNudge == null || _sending || _playing || _uiCts.IsCancellationRequested) return;
        // The slot is emptied before replay so a nudge cannot be drained twice; PlayNudge repeats
        // its dedupe checks, so a parked nudge already covered by history is dropped.
        var nudge = _pendingNudge; var nudgeId = _pendingNudgeId;
        _pendingNudge = null;
        PlayNudge(nudgeId, nudge);
    }

    private async Task PlayNudgeAsync(List<string> lines)
    {
        // The first bubble of a sequence appears with no delay, so this label covers the gaps
        // before the later bubbles.
        StatusText.Text = I18n.T("chat.status_typing");
        StatusText.Visibility = Visibility.Visible;
        try { await AddBubbleSequence(lines); }
        catch (OperationCanceledException) { } // 关窗：静默收场，本段已落库
        finally
        {
            // If a send started during playback, the status line belongs to it and is left alone.
            if (!_sending && !_uiCts.IsCancellationRequested) UpdateStatus();
            DrainNudge();                           // 播放中到达的较新推送——继续回放
        }
    }

    /// <summary>多气泡交错播出：一段一个气泡，非首气泡前显示打字状态，延时随句长。
    /// 播放可打断（发送时立即补齐，关窗即停）。</summary>
    private async Task AddBubbleSequence(IReadOnlyList<string> bubbles)
    {
        var lines = new List<string>();
        foreach (var b in bubbles) if (!string.IsNullOrWhiteSpace(b)) lines.Add(b);
        if (lines.Count == 0) return;
        // _playLines and _playAt are shared with FlushPlayback, which needs them to know where to
        // resume if a send interrupts.
        _playLines = lines; _playAt = 0; _flushPlay = false; _playing = true;
        _playCts?.Dispose();
        // Because the source is linked to _uiCts, closing the window also cancels the current
        // delay.
        _playCts = CancellationTokenSource.CreateLinkedTokenSource(_uiCts.Token);   // 中断靠取消 token（发送覆盖链路）
        try
        {
            for (; _playAt < lines.Count; _playAt++)
            {
                if (_uiCts.IsCancellationRequested) return;
                // The first bubble is never delayed, and after a flush no further delays happen.
                if (_playAt > 0 && !_flushPlay)
                {
                    StatusText.Text = I18n.T("chat.status_typing");
                    StatusText.Visibility = Visibility.Visible;
                    var chunk = lines[_playAt];
                    // Next(0, 320) gives a jitter from 0 to 319 ms. Sticker example: a previous
                    // line of 10 characters with jitter 100 gives 10*20+400+100 = 700 ms, while a
                    // 50-character line gives 1400, which is clamped to 1200.
                    var jitter = _typingRng.Next(0, 320);
                    // 贴纸：按上一句长度等 0.4~1.2 秒
                    var delay = XiaomanStickers.IsMarker(chunk)
                        ? Math.Clamp(lines[_playAt - 1].Length * 20 + 400 + jitter, 400, 1200)
                        : ChatBubble.TypingDelay(lines[_playAt - 1], chunk, jitter);
                    // A cancellation from FlushPlayback is swallowed and the loop goes on; only a
                    // window close ends playback here.
                    try { await Task.Delay(delay, _playCts.Token); }
                    catch (OperationCanceledException) { if (_uiCts.IsCancellationRequested) return; }
                }
                if (_playAt >= lines.Count) break;     // flush 已播完——不补气泡
                AddBubble("assistant", lines[_playAt]);
            }
        }
        finally { _playing = false; _flushPlay = false; _playLines = null; _playCts?.Dispose(); _playCts = null; }
    }

    /// <summary>打断排队播放：剩余段立即一次性气泡化。</summary>
    private void FlushPlayback()
    {
        if (!_playing || _playLines == null) return;
        // _flushPlay is set before the cancel so the resumed loop skips any remaining delays.
        _flushPlay = true;
        var lines = _playLines;
        // A source that has already been disposed is ignored, because the flush must still add the
        // remaining bubbles.
        try { _playCts?.Cancel(); } catch (ObjectDisposedException) { }
        for (int i = _playAt; i < lines.Count; i++)
            if (!string.IsNullOrWhiteSpace(lines[i])) AddBubble("assistant", lines[i]);
        // Moving the cursor to the end makes the suspended loop break instead of adding these
        // lines a second time.
        _playAt = lines.Count;
    }

    private void OnOpenSettings(object sender, RoutedEventArgs e)
    {
        ((App)Application.Current).OpenSettings();
        // The avatar cache is cleared before ReloadAppearance so the rebuilt rows pick up new
        // images.
        ChatAvatars.Invalidate();      // 头像素材可能已换：清缓存，重载时生效
        ReloadAppearance();            // 重载字体与历史
        UpdateStatus();                // 若配置改变，状态区恢复
    }

    private void OnClearHistory(object sender, RoutedEventArgs e)
    {
        var result = MessageBox.Show(I18n.T("chat.clear_q"),
            I18n.T("chat.title"), MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;
        _controller.ClearHistory(true);
        // The panel is cleared directly rather than through LoadHistory, and the status line is
        // hidden.
        MessagesPanel.Children.Clear();
        StatusText.Text = "";
        StatusText.Visibility = Visibility.Collapsed;
    }
}
