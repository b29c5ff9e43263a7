/*
 * Builds the visual rows of the chat. A message becomes a grid holding an avatar and either a
 * bordered bubble with a small pointed tail or, for a sticker marker, a bare image. AddBubble
 * routes content: sticker markers go to MakeStickerRow, assistant action lines are dropped, user
 * text becomes a plain TextBlock, and assistant text is rendered through ChatMarkup blocks and
 * inline runs. An exception while building a bubble falls back to AddPlainBubble. LoadHistory
 * rebuilds the panel from stored messages and records the highest message id, which PlayNudge uses
 * to skip duplicates, and images are loaded once, frozen and cached.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>
/// 聊天窗口布局侧（partial）：气泡行排布、头像与贴纸资源、标记内联渲染。
/// 发送与播放见 ChatWindow.xaml.Chat.cs。
/// </summary>
public partial class ChatWindow
{
    // 气泡最大宽度随对话区宽度变化；无测量宽度时按窗口宽度估算。
    private double BubbleMaxWidth()
    {
        var w = Scroller.ActualWidth;                  // 对话区实际宽度（随窗口拉伸）
        if (w < 80) w = Math.Max(320, Width - 24);     // 布局未就绪时兜底
        // The result is clamped to 160..360. Examples: a width of 500 gives 432, clamped to 360; a
        // width of 200 gives 132, raised to 160; a fallback window width of 400 gives 376, then
        // 308.
        return Math.Clamp(w - 36 - 8 - 24, 160, 360);
    }

    /// <summary>展示态状态行；发送中/播放中由流式流程直接占用。</summary>
    private void UpdateStatus()
    {
        // While a send or playback is running, those flows set the status text themselves.
        if (_sending || _playing) return;
        StatusText.Text = _controller.IsConfigured ? "" : I18n.T("chat.status_unconfigured");
        StatusText.Visibility = string.IsNullOrEmpty(StatusText.Text) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>加载最近 N 条历史。</summary>
    private void LoadHistory()
    {
        MessagesPanel.Children.Clear();
        _pendingNudge = null;          // 历史重载：暂存的推送由重载接管
        long maxId = 0;
        // Up to HistorySize (100) stored messages are requested.
        foreach (var m in _controller.GetHistory(HistorySize))
        {
            if (m.Id > maxId) maxId = m.Id;
            // User messages are always one bubble, and a failed bubble falls back to plain text
            // for that message only.
            if (m.Role == "user") { try { AddBubble(m.Role, m.Content, scroll: false); } catch { AddPlainBubble(m.Role, m.Content, scroll: false); } continue; }
            // Assistant messages are split into prose lines, and each line becomes its own bubble,
            // as in live playback.
            var prose = ChatBubble.SplitProse(m.Content);
            // With no prose lines, the raw content is shown as one bubble unless it consists only
            // of action lines.
            if (prose.Count == 0) { if (!ChatBubble.IsOnlyActions(m.Content)) try { AddBubble(m.Role, m.Content, scroll: false); } catch { AddPlainBubble(m.Role, m.Content, scroll: false); } continue; }
            foreach (var line in prose)
                try { AddBubble(m.Role, line, scroll: false); }
                catch { AddPlainBubble(m.Role, line, scroll: false); }
        }
        // This is replaced with the maximum loaded id, even if that is lower than before, so
        // deduplication follows exactly what is on screen.
        _shownMaxId = maxId;
        ScrollToEnd();
    }

    public void ReloadAppearance()
    {
        FontFamily = UiTheme.Current;
        // Bubbles copy UiTheme.Current into their FontFamily when they are created, so existing
        // bubbles must be rebuilt to show a new font.
        LoadHistory();
    }

    /// <summary>加一条气泡（双侧）；助手的纯动作行不显示。</summary>
    private void AddBubble(string role, string content, bool scroll = true)
    {
        try
        {
            bool isUser = role == "user";
            // Only assistant content is checked for a sticker marker; a user message containing
            // one is shown as text.
            if (!isUser && XiaomanStickers.TryParse(content, out var stickerId))
            {
                if (MakeStickerRow(stickerId) is { } row)
                {
                    MessagesPanel.Children.Add(row);
                    if (scroll) ScrollToEnd();
                }
                return;                      // 只含贴纸标记：库里照存原文，图缺失时不出气泡
            }
            // LockUserAddress is applied only to assistant text, both here and in the plain
            // fallback.
            var shown = isUser ? content : UserProfile.LockUserAddress(content);
            if (!isUser && ChatBubble.IsActionLine(shown)) return;
            var body = isUser ? UserBody(shown) : AssistantBody(shown);
            if (body is Panel p && p.Children.Count == 0) return;    // 纯装饰标记剥空——不出空壳气泡
            MessagesPanel.Children.Add(MakeRow(isUser, body));
            if (scroll) ScrollToEnd();
        }
        catch
        {
            AddPlainBubble(role, content, scroll);                   // 标记解析/构造异常（极端）：纯文本兜底气泡
        }
    }

    /// <summary>AddBubble 内部异常兜底：不走贴纸/标记/占位过滤的纯文本气泡。</summary>
    private void AddPlainBubble(string role, string content, bool scroll)
    {
        bool isUser = role == "user";
        // The plain fallback skips sticker, markup and action-line filtering but still applies
        // LockUserAddress to assistant text.
        var body = isUser ? PlainBody(content, true) : PlainBody(UserProfile.LockUserAddress(content), false);
        MessagesPanel.Children.Add(MakeRow(isUser, body));
        if (scroll) ScrollToEnd();
    }

    /// <summary>气泡内容 + 头像的整行排布。</summary>
    private FrameworkElement MakeRow(bool isUser, UIElement body)
    {
        if (body is FrameworkElement fe) fe.HorizontalAlignment = HorizontalAlignment.Left;
        var bubble = new Border
        {
            Background = isUser ? MeBubble : PeerBubble,
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(12, 8, 12, 8),
            MaxWidth = BubbleMaxWidth(),
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = body,
            BorderBrush = isUser ? Brushes.Transparent : PeerLine,
            BorderThickness = isUser ? new Thickness(0) : new Thickness(1)
        };
        // 小尾巴朝头像、顶对齐气泡上缘。
        var column = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = isUser ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top
        };
        // The order of children puts the tail between the bubble and the avatar on both sides.
        if (isUser) { column.Children.Add(bubble); column.Children.Add(Tail(true)); }
        else { column.Children.Add(Tail(false)); column.Children.Add(bubble); }

        var avatar = MakeAvatar(isUser);
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // There are three columns: auto, star and auto. The user row uses columns 1 and 2, and the
        // assistant row uses 0 and 1; the inner panel's alignment pushes the bubble toward the
        // avatar.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        if (isUser)
        {
            Grid.SetColumn(column, 1); Grid.SetColumn(avatar, 2);
            avatar.Margin = new Thickness(8, 0, 0, 0);
        }
        else
        {
            Grid.SetColumn(avatar, 0); Grid.SetColumn(column, 1);
            avatar.Margin = new Thickness(0, 0, 8, 0);
        }
        grid.Children.Add(avatar); grid.Children.Add(column);
        return grid;
    }

    /// <summary>AI 图片（贴纸）消息行：无背景、无气泡壳，PNG 透明底直接叠在列表底色上。
    /// 图缺了返 null——调用方不出气泡。</summary>
    private FrameworkElement? MakeStickerRow(string id)
    {
        var file = XiaomanStickers.FileName(id);
        // An unknown sticker id yields no file name, so no row is shown at all.
        if (file == null) return null;
        if (!_stickers.TryGetValue(id, out var bmp))
        {
            try
            {
                var path = System.IO.Path.Combine(App.AssetsRoot, "characters", "loli", "stickers", file);
                // A missing file returns null without caching, so later calls check the disk
                // again.
                if (!System.IO.File.Exists(path)) return null;
                bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.UriSource = new Uri(path);
                // OnLoad reads the file fully during EndInit, and Freeze makes the bitmap
                // immutable before it is stored in the per-window cache.
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.EndInit();
                bmp.Freeze();
                _stickers[id] = bmp;
            }
            catch { return null; }
        }
        // Stickers are drawn at a fixed 120×120 with uniform scaling.
        var img = new Image
        {
            Source = bmp,
            Width = 120,
            Height = 120,
            Stretch = Stretch.Uniform,
            SnapsToDevicePixels = true
        };
        var avatar = MakeAvatar(false);
        avatar.Margin = new Thickness(0, 0, 8, 0);
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        Grid.SetColumn(avatar, 0); Grid.SetColumn(img, 1);
        img.HorizontalAlignment = HorizontalAlignment.Left;
        grid.Children.Add(avatar); grid.Children.Add(img);
        return grid;
    }

    private static FrameworkElement Tail(bool isUser)
    {
        // 实心小三角指向头像（中文社交风格）
        var path = new System.Windows.Shapes.Path
        {
            Width = 6, Height = 10, Stretch = Stretch.Fill,
            Fill = isUser ? MeBubble : PeerBubble,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 12, 0, 0)
        };
        // The user path has its apex at the right (6,5) and points toward the right-hand avatar;
        // the assistant path mirrors it.
        path.Data = Geometry.Parse(isUser ? "M0,0 L6,5 L0,10 Z" : "M6,0 L0,5 L6,10 Z");
        path.SnapsToDevicePixels = true;
        return path;
    }

    private Border MakeAvatar(bool isUser)
    {
        var avatar = new Border
        {
            Width = 36, Height = 36, CornerRadius = new CornerRadius(4),
            VerticalAlignment = VerticalAlignment.Top,
            // 微信式方角头像：四角裁掉 4px，源图不用特地画圆角。
            Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 36, 36), 4, 4)
        };
        // The assistant uses the shared fox image when it loads; otherwise it falls through to the
        // text avatar below.
        if (!isUser && FoxAvatar() is { } avatarImg)
        {
            avatar.Child = new Image { Source = avatarImg, Stretch = Stretch.UniformToFill, SnapsToDevicePixels = true };
            return avatar;
        }
        // 用户头像：素材缺失走文字兜底。
        if (isUser && ChatAvatars.UserImage() is { } userImg)
        {
            avatar.Child = new Image { Source = userImg, Stretch = Stretch.UniformToFill, SnapsToDevicePixels = true };
            return avatar;
        }
        // Without an image, the avatar is a one-character label on a filled square.
        var name = isUser ? "我" : "狐";
        avatar.Background = new SolidColorBrush(isUser
            ? Color.FromRgb(0x07, 0xC1, 0x60)
            : Color.FromRgb(0xF0, 0xC4, 0xA8));       // 聊天消息小狐：橘座稀释的米橘小头像
        avatar.Child = new TextBlock
        {
            Text = name, FontSize = 13, FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(isUser ? Colors.White : Color.FromRgb(0x6A, 0x3A, 0x28)),
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            FontFamily = UiTheme.Current
        };
        return avatar;
    }

    /// <summary>橘座狐 IP 小头像；PNG 缺失返 null 走文字兜底。</summary>
    private static BitmapImage? FoxAvatar()
    {
        // The static cache is shared by every chat window; a failed load is not cached, so the
        // next call tries again.
        if (_foxAvatar != null) return _foxAvatar;
        try
        {
            var path = System.IO.Path.Combine(App.AssetsRoot, "characters", "loli", "chat-avatar.png");
            if (!System.IO.File.Exists(path)) return null;
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new Uri(path);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            _foxAvatar = bmp;
            return _foxAvatar;
        }
        catch { return null; }
    }

    /// <summary>纯文本气泡体（用户气泡与各类兜底共用）。</summary>
    private static TextBlock PlainBody(string content, bool isUser) => new TextBlock
    {
        Text = content,
        Foreground = isUser ? UserInk : Ink,
        FontSize = 15,
        FontFamily = UiTheme.Current,
        TextWrapping = TextWrapping.Wrap
    };

    private static TextBlock UserBody(string content) => PlainBody(content, true);

    // ---- 标记内联渲染 ----

    /// <summary>助手正文：按块拆分，逐行渲染行内标记，块间按类型留白；
    /// 拆分异常或无块时退回纯文本。</summary>
    private static UIElement AssistantBody(string content)
    {
        List<(ChatMarkup.BlockKind Kind, string Line)> blocks;
        try { blocks = ChatMarkup.SplitBlocks(content); }
        catch { return PlainBody(content, false); }
        if (blocks.Count == 0) return PlainBody(content, false);
        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Left };
        ChatMarkup.BlockKind? prev = null;
        foreach (var (kind, line) in blocks)
        {
            // Gap 出一段空白；舞台提示中的动作行整行不显示
            if (kind == ChatMarkup.BlockKind.Gap) { panel.Children.Add(new Border { Height = 6 }); prev = kind; continue; }
            // Skipped action lines do not update prev, so spacing is computed against the last
            // line actually shown.
            if (kind == ChatMarkup.BlockKind.StageLine && ChatBubble.IsActionLine(line)) continue;
            var gap = 0d;
            // Top margins by transition: Text to ListItem 6, ListItem to ListItem 4, ListItem to
            // Text 8, anything after a StageLine 2, otherwise 0. Example: Text, ListItem,
            // ListItem, Text gives 0, 6, 4, 8.
            if (prev == ChatMarkup.BlockKind.Text && kind == ChatMarkup.BlockKind.ListItem) gap = 6;
            else if (prev == ChatMarkup.BlockKind.ListItem && kind == ChatMarkup.BlockKind.ListItem) gap = 4;
            else if (prev == ChatMarkup.BlockKind.ListItem && kind == ChatMarkup.BlockKind.Text) gap = 8;
            else if (prev == ChatMarkup.BlockKind.StageLine) gap = 2;
            var tb = FillLine(line);
            tb.Margin = new Thickness(0, gap, 0, 0);
            panel.Children.Add(tb);
            prev = kind;
        }
        return panel;
    }

    /// <summary>块内容行构造：Gap 由调用方用 Border 处理，此处只渲染行内标记（Run 子集，零 UIElementCollection 风险）。</summary>
    private static TextBlock FillLine(string line)
    {
        // 标记解析包进 try：解析异常不崩渲染，退回纯文本整行兜底。
        var tb = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 15, FontFamily = UiTheme.Current, Foreground = Ink };
        List<ChatMarkup.Run> runs;
        // If parsing fails, the whole line is shown as unformatted text.
        try { runs = ChatMarkup.Parse(line); } catch { tb.Text = line; return tb; }
        foreach (var run in runs)
        {
            switch (run.Kind)
            {
                case ChatMarkup.Kind.Break:
                    tb.Inlines.Add(new LineBreak());
                    break;
                case ChatMarkup.Kind.Key:
                    tb.Inlines.Add(new Run(run.Text) { Foreground = KeyInk, FontFamily = UiTheme.Current, FontWeight = FontWeights.SemiBold, FontSize = 15 });
                    break;
                case ChatMarkup.Kind.Label:
                    tb.Inlines.Add(new Run(run.Text) { Foreground = Ink, FontFamily = UiTheme.Current, FontSize = 15 });
                    break;
                case ChatMarkup.Kind.Cite:
                    // Citations get two leading spaces and a smaller grey font so they trail the
                    // text they follow.
                    tb.Inlines.Add(new Run("  " + run.Text) { Foreground = CiteInk, FontFamily = UiTheme.Current, FontSize = 12 });
                    break;
                case ChatMarkup.Kind.Stage:
                    break;   // SplitBlocks 已抽走；防御性占位
                default:
                    // Plain text and any unlisted kind are rendered in the default ink and size.
                    tb.Inlines.Add(new Run(run.Text) { Foreground = Ink, FontFamily = UiTheme.Current, FontSize = 15 });
                    break;
            }
        }
        return tb;
    }

    /// <summary>布局更新后滚到底部。</summary>
    private void ScrollToEnd()
    {
        // The scroll is queued on the dispatcher rather than run inline, so it runs after the
        // current handler has added all its rows.
        Dispatcher.BeginInvoke(new Action(() => Scroller.ScrollToEnd()));
    }
}
