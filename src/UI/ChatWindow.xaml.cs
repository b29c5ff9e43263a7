/*
 * Holds the window's shared state and construction: the flags, counters and cursor that the send
 * and playback flows coordinate through, the image caches and the fixed brushes. The constructor
 * localizes labels and binds a ChatController to one character id. History and title load on
 * Loaded, and Closed cancels _uiCts, which stops playback and typing delays, and asks the
 * controller to cancel any pending request.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>
/// 与单个角色的单聊窗口：按角色打开，关窗时取消进行中的请求。
/// 助手回复按段交错播出为气泡，助手的纯动作行不显示；
/// AI 的贴纸标记渲染为无气泡的图片，PNG 素材缺失则不出气泡。
/// 发送或播放中到达的推送先暂存，空闲后回放。
/// </summary>
public partial class ChatWindow : Window
{
    /// <summary>
    /// This is the number of stored messages LoadHistory requests when it rebuilds the panel.
    /// </summary>
    private const int HistorySize = 100;

    private readonly ChatController _controller;
    private bool _sending;
    private bool _playing;
    private bool _flushPlay;
    /// <summary>
    /// _turn is incremented on each send, and a send compares its captured value against it after
    /// every await.
    /// </summary>
    private int _turn;
    /// <summary>
    /// _playAt and _playLines are meaningful only while _playing is true; FlushPlayback reads both.
    /// </summary>
    private int _playAt;
    private List<string>? _playLines;
    /// <summary>
    /// This source is recreated for each sequence and linked to _uiCts.
    /// </summary>
    private CancellationTokenSource? _playCts;
    private long _shownMaxId;          // 已渲染到气泡的最大收件消息 ID（PlayNudge 去重）
    private List<string>? _pendingNudge;
    private long _pendingNudgeId;      // 暂存推送的消息 ID，空闲后回放
    // 橘座狐 IP 小头像（36×36 容器），各聊天窗共用一份。
    private static BitmapImage? _foxAvatar;
    /// <summary>发送中或正在播放气泡时为真。</summary>
    public bool IsSending => _sending || _playing;
    /// <summary>本窗绑定的角色。</summary>
    public string CharacterId => _controller.CharacterId;
    /// <summary>
    /// _uiCts is cancelled once on close and never recreated, so every later check of it stays
    /// true.
    /// </summary>
    private readonly CancellationTokenSource _uiCts = new();
    private readonly Random _typingRng = new();
    // AI 图片（贴纸）缓存：PNG 透明底，无气泡。
    private readonly Dictionary<string, BitmapImage> _stickers = new();

    // ---- 配色 ----
    private static readonly SolidColorBrush Ink = Brush(0x11, 0x11, 0x11);
    // 助手气泡内 **key** 标注：同色加粗。
    private static readonly SolidColorBrush KeyInk = Brush(0x11, 0x11, 0x11);
    private static readonly SolidColorBrush CiteInk = Brush(0x99, 0x99, 0x99);
    // 气泡：用户绿底；助手白底 + 1px 细边。
    private static readonly SolidColorBrush MeBubble = Brush(0x95, 0xEC, 0x69);
    private static readonly SolidColorBrush PeerBubble = Brushes.White;
    private static readonly SolidColorBrush PeerLine = Brush(0xE6, 0xE6, 0xE6);
    // 用户气泡墨色：绿底白字会发虚晕糊，改深墨提气泡视觉。
    private static readonly SolidColorBrush UserInk = Brush(0x11, 0x11, 0x11);

    public ChatWindow(string characterId)
    {
        InitializeComponent();
        Title = I18n.T("chat.title");
        SettingsBtn.Content = I18n.T("chat.settings");
        ClearBtn.Content = I18n.T("chat.clear");
        SendButton.Content = I18n.T("chat.send");
        InputPlaceholder.Text = I18n.T("chat.placeholder");
        _controller = new ChatController(App.Repo, characterId);

        // A history failure only shows a status message; the title and focus are still set.
        Loaded += (_, _) =>
        {
            try { LoadHistory(); }
            catch (Exception ex) { StatusText.Text = I18n.T("chat.status_history_fail", ("err", ex.Message)); StatusText.Visibility = Visibility.Visible; }
            var c = App.Repo.Characters.Get(characterId);
            // If the character is not found, a localized fallback name is used as the title.
            TitleText.Text = c != null ? I18n.CharacterDisplayName(c.Id, c.Name) : I18n.T("chat.name_fallback");
            UpdateStatus();
            InputBox.Focus();
        };
        Closed += (_, _) =>
        {
            _uiCts.Cancel();               // 停止播放与打字延时
            _controller.CancelPending();   // 关窗时取消进行中的 AI 请求
        };
    }

    private static SolidColorBrush Brush(byte r, byte g, byte b) => new(Color.FromRgb(r, g, b));
}
