/*
 * Builds and shows a borderless, topmost popup menu beside the owner window, with at most one menu
 * open at a time through the shared _open field. Show stacks rows made by CellRow and FolderRow
 * into a framed panel, measures it while it is invisible, then positions it with Place and reveals
 * it. Every row's action goes through Run, which dismisses the menu before queuing the action on
 * the dispatcher. The menu also closes on Escape or when it loses activation, and editing quick
 * links reopens it through Show so the new list appears.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using ObviZo.Core;
using ObviZo.Database;

namespace ObviZo.UI;

// デスクトップの玩家のすぐ右に、ほのぼのした白玉の小板として開くメニュー。
// 第一層は毎日使う項目だけ、遊戯は折りたたんで第二層に畳む。面の主色は落ち着いた翠に保つ。
public static class PlayerMenu
{
    // パネルの論理幅。
    private const double PanelWidth = 164;

    /// <summary>
    /// Palette shared by the frame, the rows and the icons; brushes are built from these per
    /// element rather than shared.
    /// </summary>
    static readonly Color Jade = Color.FromRgb(0x6F, 0xC4, 0x9A);      // 主色（光の当たるところ）
    static readonly Color JadeDeep = Color.FromRgb(0x4A, 0xA8, 0x7C);  // 影
    static readonly Color JadeLine = Color.FromRgb(0xC2, 0xE0, 0xD0);  // 象嵌ライン
    static readonly Color Ink = Color.FromRgb(0x2A, 0x42, 0x38);       // 玉の地・文字
    static readonly Color Vermilion = Color.FromRgb(0xE0, 0x5C, 0x4C);    // 口紅の朱
    static readonly Color Ivory = Color.FromRgb(0xFF, 0xFF, 0xFE);      // 奶白

    /// <summary>
    /// Menu currently on screen, or null. Show closes it before building a new one.
    /// </summary>
    static Window? _open;

    public static void Show(Window owner)
    {
        _open?.Close();

        var win = NewShell();
        _open = win;
        // The identity check matters: when Show replaces a menu, the old window's Closed fires
        // after _open already points at the new one, and must not clear it.
        win.Closed += (_, _) => { if (_open == win) _open = null; };

        // Hard cast: the Open* actions below live on the concrete App, so this throws
        // InvalidCastException if the running application is another type.
        var app = (App)Application.Current;
        var root = new StackPanel { Margin = new Thickness(10, 16, 10, 16) };
        // With AiEnabled false the row is dimmed, shows a tooltip and gets no click handler, so
        // the action can never run.
        root.Children.Add(CellRow("chat", I18n.T("menu.chat"), () => Run(win, app.OpenChat), nested: false, enabled: FeatureFlags.AiEnabled));
        root.Children.Add(CellRow("journal", I18n.T("menu.journal"), () => Run(win, app.OpenJournal)));
        root.Children.Add(SectionLabel("menu.section.desk"));
        root.Children.Add(CellRow("note", I18n.T("menu.notes"), () => Run(win, app.OpenNotes)));
        root.Children.Add(CellRow("today", I18n.T("menu.today"), () => Run(win, app.OpenToday)));

        // クイックリンクは折りたたみ式の板。見出しの右に編集ボタンを置く。
        var links = new StackPanel();
        // Each parsed slot becomes a nested row; the lambda captures the per-iteration foreach
        // variable, so every row opens its own URL.
        foreach (var slot in QuickLinks.Parse(App.Repo.Settings.Get("quick_links")))
        {
            links.Children.Add(CellRow("link", QuickLinks.Label(slot, 8), () => Run(win, () => QuickLinks.Open(slot.Url)), nested: true));
        }
        // The edit link sits in the folder header's right-hand slot, before the chevron.
        root.Children.Add(FolderRow("link", I18n.T("menu.quick"), links, extra: EditTrail(win, owner)));
        var play = new StackPanel();
        play.Children.Add(CellRow("seek", I18n.T("menu.hide_seek"), () => Run(win, HideSeekGame.Start), nested: true));
        play.Children.Add(CellRow("journal", I18n.T("menu.seek_record"), () => Run(win, () => new HideSeekRecordWindow(App.Repo.HideSeek.Ledger()).Show()), nested: true));
        play.Children.Add(CellRow("gomoku", I18n.T("menu.gomoku"), () => Run(win, GomokuGame.Start), nested: true));
        // The doudizhu row is added only when the game reports itself enabled; otherwise the play
        // folder simply has one fewer row.
        if (DoudizhuGame.Enabled) play.Children.Add(CellRow("note", I18n.T("menu.doudizhu"), () => Run(win, DoudizhuGame.Start), nested: true));
        play.Children.Add(CellRow("chat", I18n.T("menu.feihua"), () => Run(win, FeihuaGame.Start), nested: true));
        root.Children.Add(SectionLabel("menu.section.play"));
        root.Children.Add(FolderRow("spark", I18n.T("menu.fate"), play));
        root.Children.Add(CellRow("coin", I18n.T("menu.fortune"), () => Run(win, () => FortuneCardWindow.Open(owner))));
        root.Children.Add(Hair());
        root.Children.Add(CellRow("fox", I18n.T("menu.detail"), () => Run(win, OpenDetail)));
        root.Children.Add(CellRow("gear", I18n.T("menu.settings"), () => Run(win, app.OpenSettings)));

        // Order matters: shown at zero opacity so SizeToContent can measure the height,
        // UpdateLayout forces that pass so ActualHeight is real (it is 0 before layout), Place
        // then uses it, and only then is the menu revealed, so it never flashes at the default
        // position.
        win.Content = Frame(root);
        win.Opacity = 0;
        win.Show();
        win.UpdateLayout();              // 測り終えた高さで位置を決める
        Place(win, owner);
        win.Opacity = 1;
        win.Activate();
    }

    /// <summary>
    /// Closes the menu first, then queues the action at Input priority so it runs after the current
    /// mouse handler returns and after the menu is gone.
    /// </summary>
    static void Run(Window win, Action action)
    {
        Dismiss(win);
        win.Dispatcher.BeginInvoke(action, System.Windows.Threading.DispatcherPriority.Input);
    }

    static void Dismiss(Window win)
    {
        // Unhooked before closing so CloseOnDeactivate no longer reacts to this window once it is
        // being dismissed; the IsVisible check makes a repeated Dismiss harmless.
        win.Deactivated -= CloseOnDeactivate;
        // 子ウィンドウが手前へ来た瞬間に、このメニューがもう消えている方が自然。
        if (win.IsVisible) win.Close();
    }

    // メニューを出した瞬間は本体が一時的に非アクティブになり得るので、ディスパッチ後に判定する。
    static void CloseOnDeactivate(object? sender, EventArgs e)
    {
        // Ignores senders that are not windows and windows already hidden.
        if (sender is not Window win || !win.IsVisible) return;
        // Deferred to Background priority and visibility re-checked, because by the time it runs
        // the window may already have been closed by Run or Escape.
        win.Dispatcher.BeginInvoke(() => { if (win.IsVisible) win.Close(); },
            System.Windows.Threading.DispatcherPriority.Background);
    }

    static void OpenDetail()
    {
        // When no character matches the active id, nothing opens and the menu stays dismissed.
        var ch = App.Repo.Characters.Get(App.Engine.ActiveCharacterId);
        if (ch is not null) new CharacterDetailWindow(ch).Show();  // 非モーダル；選んでも閉じない
    }

    // 編集はモーダルなので、閉じ終えてから開き直していま選んだ並びを反映する。
    static void EditLinks(Window owner)
    {
        // ShowDialog blocks until the editor closes, so Show then re-reads the saved quick_links
        // setting and the new menu reflects the edit.
        new QuickLinksWindow().ShowDialog();
        Show(owner);
    }

    // ---- window shell ----

    static Window NewShell()
    {
        // Width is PanelWidth + 20 = 184, exactly the frame's 164 + 8 grid width plus 4 + 8 side
        // margins; only the height follows the content.
        var win = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,      // 図形の外側だけ透かす
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            Topmost = true,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.Height,
            Width = PanelWidth + 20,
            WindowStartupLocation = WindowStartupLocation.Manual,
            FontFamily = UiTheme.Current,
        };

        // Pinning MaxWidth to Width keeps the window from growing sideways.
        win.MaxWidth = win.Width;
        // Closes on losing activation and on Escape, besides the close that Run performs.
        win.Deactivated += CloseOnDeactivate;
        win.PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) win.Close(); };
        return win;
    }

    // 上段は効く機能、下段は遊び、の境目に引く細い線。
    static UIElement Hair() => new Border
    {
        Height = 1,
        Margin = new Thickness(16, 10, 16, 8),
        Background = new SolidColorBrush(JadeLine),
        Opacity = 0.55,
    };

    // ほのぼのした白玉の小板：本文の札の背後に一回り淡い尾の層を置き、全体へ柔らかな影を落とす。
    static UIElement Frame(UIElement child)
    {
        // Vertical fill from top (0) through the middle (0.5) to the bottom (1).
        var cloud = new LinearGradientBrush(        // 白でなく温かい象牙。緑はごく淡く足すだけ
            new GradientStopCollection(new[]
            {
                new GradientStop(Ivory, 0),
                new GradientStop(Color.FromRgb(0xEE, 0xF6, 0xF1), 0.5),
                new GradientStop(Color.FromRgb(0xE0, 0xEE, 0xE6), 1),
            }),
            new Point(0.5, 0), new Point(0.5, 1));

        // Fades from partly opaque at the top to fully transparent at 38% of the height, so only
        // the upper band glows.
        var tipRim = new LinearGradientBrush(       // 上端に、ほのかな額光
            new GradientStopCollection(new[]
            {
                new GradientStop(Color.FromArgb(0x88, 0xFF, 0xFF, 0xFC), 0),
                new GradientStop(Color.FromArgb(0, 0xFF, 0xFF, 0xFC), 0.38),
            }),
            new Point(0.5, 0), new Point(0.5, 1));

        // 上端にほのかな額光だけ残す。
        var headlight = new Border
        {
            Height = 18,
            VerticalAlignment = VerticalAlignment.Top,
            CornerRadius = new CornerRadius(16, 16, 0, 0),
            Background = tipRim,
            IsHitTestVisible = false,
        };

        // Grid children overlap in insertion order; ClipToBounds trims the clouds whose negative
        // margins push them past the edge.
        var panel = new Grid { Width = PanelWidth, ClipToBounds = true };
        panel.Children.Add(headlight);
        // 左上と右下に雲の絵（透過 PNG）を薄く重ねる。
        panel.Children.Add(YunCorner("yun-tl.png", HorizontalAlignment.Left, VerticalAlignment.Top, 148,
            new Thickness(-4, 2, 0, 0), 0));
        // Bottom-right cloud uses a 180° rotation about its centre, unlike the unrotated top-left
        // one.
        panel.Children.Add(YunCorner("yun-br.png", HorizontalAlignment.Right, VerticalAlignment.Bottom, 118,
            new Thickness(0, 0, -2, 0), 180));
        // 右上の小さな朱の標。
        panel.Children.Add(new Ellipse
        {
            Width = 8,
            Height = 8,
            Fill = new LinearGradientBrush(Color.FromRgb(0xFF, 0x8A, 0x78), Vermilion, 90),
            Stroke = new SolidColorBrush(Color.FromRgb(0xFF, 0xD4, 0xCC)),
            StrokeThickness = 0.8,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 12, 0),
            IsHitTestVisible = false,
        });
        // The content goes in last so it draws above the decorations; those are all
        // non-hit-testable, so clicks reach the rows.
        panel.Children.Add(child);

        // Card with rounded border; it sits on top of the tail in the stack.
        var card = new Border
        {
            Width = PanelWidth,
            Background = cloud,
            CornerRadius = new CornerRadius(16),
            BorderBrush = new SolidColorBrush(JadeLine),
            BorderThickness = new Thickness(1.2),
            ClipToBounds = true,
            Child = panel
        };

        // 背中の尾：札の後ろから少しずれて覗く、淡い緑の層。
        var tail = new Border
        {
            Width = PanelWidth,
            Background = new SolidColorBrush(Color.FromRgb(0xC4, 0xDC, 0xD0)),
            CornerRadius = new CornerRadius(16),
            Margin = new Thickness(2, 3, 0, 0),        // 背面の空気
        };

        // Two units wider than the card so the tail, shifted right by its left margin of 2 and
        // down by 3, can peek out past the card's right and bottom edges.
        var stack = new Grid { Width = PanelWidth + 2 };
        stack.Children.Add(tail);
        stack.Children.Add(card);
        // One shadow on the whole stack, so the tail and the card cast a single shadow.
        stack.Effect = new DropShadowEffect
        {
            Color = Color.FromRgb(0x7A, 0x9A, 0x8C),
            BlurRadius = 14,
            ShadowDepth = 3,
            Direction = 270,
            Opacity = 0.16
        };

        // Left-aligned inside the 184-wide window: 4 + 172 + 8 = 184; the extra 8 gives the shadow
        // room on the right.
        return new Grid { Width = PanelWidth + 8, Margin = new Thickness(4, 0, 8, 4), HorizontalAlignment = HorizontalAlignment.Left, Children = { stack } };
    }

    // 隅に寄り添う雲の絵。ファイルが無ければ空の枠を返す。
    static UIElement YunCorner(string file, HorizontalAlignment h, VerticalAlignment v,
        double width, Thickness margin, double rotate)
    {
        // Looks the image up under the assets root's ui folder.
        var path = System.IO.Path.Combine(App.AssetsRoot, "ui", file);
        // A missing image yields an empty, non-hit-testable Border, so the frame still lays out
        // without it.
        if (!System.IO.File.Exists(path)) return new Border { IsHitTestVisible = false };
        var img = new Image
        {
            Source = LoadPng(path),
            Width = width,
            Stretch = Stretch.Uniform,
            HorizontalAlignment = h,
            VerticalAlignment = v,
            Margin = margin,
            Opacity = 0.42,
            IsHitTestVisible = false,
            RenderTransformOrigin = new Point(0.5, 0.5),
        };
        // A rotation is only attached when one is asked for; RenderTransform does not affect
        // layout, so the margins still apply to the unrotated box.
        if (rotate != 0) img.RenderTransform = new RotateTransform(rotate);
        return img;
    }

    /// <summary>
    /// Decodes a PNG from an absolute path into an image usable by any thread.
    /// </summary>
    static BitmapImage LoadPng(string path)
    {
        var bi = new BitmapImage();
        bi.BeginInit();
        bi.UriSource = new Uri(path, UriKind.Absolute);
        // OnLoad reads the whole file during EndInit, so the file is not held open afterwards.
        bi.CacheOption = BitmapCacheOption.OnLoad;
        bi.EndInit();
        // Freezing makes the bitmap immutable so it can be shared across threads.
        bi.Freeze();
        return bi;
    }

    /// <summary>
    /// Small dimmed caption placed between groups of rows.
    /// </summary>
    static UIElement SectionLabel(string key) => new TextBlock
    {
        Text = I18n.T(key),
        FontSize = 11,
        Foreground = new SolidColorBrush(Ink),
        Opacity = 0.55,
        Margin = new Thickness(8, 8, 8, 2),
    };

    // ---- cells ----

    static FrameworkElement EditTrail(Window win, Window owner)
    {
        // The edit link shown in the quick-link folder header.
        var edit = new TextBlock
        {
            Text = I18n.T("menu.edit"),
            FontSize = 11,
            Foreground = new SolidColorBrush(JadeDeep),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 4, 0),
            Cursor = Cursors.Hand,
            Opacity = 0.85,
        };
        // BindClick marks the mouse events handled, so the header row underneath does not also
        // toggle the folder when this link is clicked.
        BindClick(edit, () => Run(win, () => EditLinks(owner)),
            () => edit.Opacity = 1, () => edit.Opacity = 0.85);
        return edit;
    }

    // 行ごと押す折りたたみ列。
    static FrameworkElement FolderRow(string mark, string title, Panel kids, FrameworkElement? extra = null)
    {
        // Folders start expanded, which is why the chevron starts rotated 90° (pointing down).
        kids.Visibility = Visibility.Visible;   // 既定は開いた状態
        var chevron = StrokePath("M5,4 L11,8 L5,12", new SolidColorBrush(JadeDeep));
        chevron.StrokeThickness = 1.6;           // 開閉の先端なので少し太く
        chevron.RenderTransformOrigin = new Point(0.5, 0.5);
        chevron.RenderTransform = new RotateTransform(90);    // 開いた状態では刃先を下へ
        var chevronBox = new Viewbox
        {
            Width = 8,
            Height = 8,
            VerticalAlignment = VerticalAlignment.Center,
            Child = chevron,
        };

        var trail = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        if (extra is not null) trail.Children.Add(extra);
        trail.Children.Add(chevronBox);

        // Toggle reads the current state: a visible panel gives open = false, so it collapses and
        // the chevron returns to 0°; a collapsed one expands and turns to 90°.
        var head = CellRow(mark, title, () =>
        {
            var open = kids.Visibility != Visibility.Visible;
            kids.Visibility = open ? Visibility.Visible : Visibility.Collapsed;
            chevron.RenderTransform = new RotateTransform(open ? 90 : 0);
        }, extra: trail);

        var folder = new StackPanel();
        folder.Children.Add(head);
        folder.Children.Add(kids);
        return folder;
    }

    // 翠の小絵の札、見出し、右端の付け足しを並べた一行。使えない行は薄くしてクリックを受けない。
    static FrameworkElement CellRow(string mark, string title, Action click,
        bool nested = false, FrameworkElement? extra = null, bool enabled = true)
    {
        // Brushes for the resting and hovered states; BindClick swaps between them on enter and
        // leave.
        var rest = BrushCell(Colors.White);
        var hot = BrushCell(Color.FromRgb(0xF3, 0xFA, 0xF6));
        // Nested rows use a smaller tile (15 vs 18), smaller text, tighter margins and a 14-unit
        // indent.
        double badge = nested ? 15 : 18;

        // Three columns: the icon tile (auto), the label taking the remaining width with ellipsis
        // trimming, and an optional trailing element (auto).
        var grid = new Grid { Margin = new Thickness(7, nested ? 3 : 4, 8, nested ? 3 : 4) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var tile = new Border
        {
            Width = badge,
            Height = badge,
            CornerRadius = new CornerRadius(nested ? 4 : 5),
            Background = new LinearGradientBrush(Color.FromRgb(0x8E, 0xD8, 0xB4), Jade, 90),
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xD8, 0xF2, 0xE4)),
            BorderThickness = new Thickness(0.8),
            VerticalAlignment = VerticalAlignment.Center,
            Child = Icon(mark, Brushes.White),
            Opacity = enabled ? 1 : 0.45,
        };
        grid.Children.Add(tile);

        var label = new TextBlock
        {
            Text = title,
            FontSize = nested ? 12 : 13,
            FontWeight = FontWeights.SemiBold,
            Foreground = new SolidColorBrush(enabled ? Ink : Color.FromRgb(0x9A, 0xB0, 0xA4)),
            Opacity = enabled ? 1 : 0.7,
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(7, 0, 4, 0),
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        Grid.SetColumn(label, 1);
        grid.Children.Add(label);

        // The caller's element is re-aligned and put in the last column; it must not already have
        // a parent.
        if (extra is not null)
        {
            extra.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(extra, 2);
            grid.Children.Add(extra);
        }

        // The whole rounded well is the click target, not only the label.
        var well = new Border
        {
            Background = rest,
            BorderBrush = new SolidColorBrush(Color.FromRgb(0xB0, 0xCC, 0xBC)),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Cursor = enabled ? Cursors.Hand : Cursors.Arrow,
            Opacity = enabled ? 1 : 0.55,
            Margin = nested ? new Thickness(14, 0, 0, 3) : new Thickness(0, 0, 0, 3),
            Child = grid,
            Effect = ModuleShadow(),
            ToolTip = enabled ? null : I18n.T("demo.chat.disabled"),
        };

        // Disabled rows get no handlers at all, so clicks and hover do nothing.
        if (enabled)
            BindClick(well, click, () => well.Background = hot, () => well.Background = rest);
        return well;
    }

    // mark: chat | journal | note | today | fox | spark | seek | gomoku | link | coin | gear
    // 翠の札に白い線で描く小絵。
    static UIElement Icon(string kind, Brush stroke)
    {
        // Each kind is a 16-unit path stroked in white; an unknown kind falls back to a plain
        // square.
        var data = kind switch
        {
            // 吹き出し
            "chat" => StrokePath("M2.5,3.5 H13.2 C14.1,3.5 14.8,4.2 14.8,5.1 V10 C14.8,10.9 14.1,11.6 13.2,11.6 H7.2 L3.6,14.6 V11.6 H2.5 C1.6,11.6 0.9,10.9 0.9,10 V5.1 C0.9,4.2 1.6,3.5 2.5,3.5 Z", stroke),
            // 手帳
            "journal" => StrokePath("M3.2,2.6 H11.4 C12.3,2.6 13,3.3 13,4.2 V13.4 H4.8 C3.9,13.4 3.2,12.7 3.2,11.8 Z M6,5.2 H10.4 M6,7.4 H10.4 M6,9.6 H9", stroke),
            // 便箋
            "note" => StrokePath("M4,2.2 H10.2 L13.6,5.6 V13.8 H4 Z M10.2,2.2 V5.6 H13.6 M6.2,8.2 H11.4 M6.2,10.6 H10.2", stroke),
            // 太陽
            "today" => StrokePath("M8,2.2 V4.2 M8,11.8 V13.8 M2.2,8 H4.2 M11.8,8 H13.8 M3.6,3.6 L5,5 M11,11 L12.4,12.4 M12.4,3.6 L11,5 M5,11 L3.6,12.4 M8,8 m-2.4,0 a2.4,2.4 0 1,0 4.8,0 a2.4,2.4 0 1,0 -4.8,0", stroke),
            // キツネ耳
            "fox" => StrokePath("M3.6,8 L6.2,2.4 L8,7.2 L9.8,2.4 L12.4,8 M4.4,9.2 C4.4,12.2 11.6,12.2 11.6,9.2", stroke),
            // チェーンリンク
            "link" => StrokePath("M6.2,9.8 L5.2,10.8 C4.3,11.7 4.3,13.1 5.2,14 C6.1,14.9 7.5,14.9 8.4,14 L10,12.4 C10.9,11.5 10.9,10.1 10,9.2 M9.8,6.2 L10.8,5.2 C11.7,4.3 13.1,4.3 14,5.2 C14.9,6.1 14.9,7.5 14,8.4 L12.4,10 C11.5,10.9 10.1,10.9 9.2,10", stroke),
            // きらめき
            "spark" => StrokePath("M8,1.8 L9.1,6.2 L13.6,6.4 L10.2,9.1 L11.4,13.4 L8,11.1 L4.6,13.4 L5.8,9.1 L2.4,6.4 L6.9,6.2 Z", stroke),
            // 虫眼鏡（かくれんぼ）
            "seek" => StrokePath("M7.2,7.2 m-3.4,0 a3.4,3.4 0 1,0 6.8,0 a3.4,3.4 0 1,0 -6.8,0 M9.8,9.8 L13.4,13.4", stroke),
            // 盤（五目並べ）
            "gomoku" => StrokePath("M3.2,3.2 H12.8 V12.8 H3.2 Z M8,3.2 V12.8 M3.2,8 H12.8", stroke),
            // コイン
            "coin" => StrokePath("M8,2.2 a5.8,5.8 0 1,0 0,11.6 a5.8,5.8 0 1,0 0,-11.6 M6.3,6.3 H9.7 V9.7 H6.3 Z", stroke),
            // 歯車
            "gear" => StrokePath("M8,2.2 L8.7,4.4 C9.35,4.55 9.95,4.85 10.45,5.25 L12.6,4.35 L13.45,5.85 L11.7,7.05 C11.85,7.55 11.95,8.1 11.95,8.65 C11.95,9.2 11.85,9.75 11.7,10.25 L13.45,11.45 L12.6,12.95 L10.45,12.05 C9.95,12.45 9.35,12.75 8.7,12.9 L8,15.1 L7.3,12.9 C6.65,12.75 6.05,12.45 5.55,12.05 L3.4,12.95 L2.55,11.45 L4.3,10.25 C4.15,9.75 4.05,9.2 4.05,8.65 C4.05,8.1 4.15,7.55 4.3,7.05 L2.55,5.85 L3.4,4.35 L5.55,5.25 C6.05,4.85 6.65,4.55 7.3,4.4 Z M8,8.65 m-1.7,0 a1.7,1.7 0 1,0 3.4,0 a1.7,1.7 0 1,0 -3.4,0", stroke),
            _ => StrokePath("M4,4 H12 V12 H4 Z", stroke),
        };
        // The Viewbox scales the 16×16 path down to 12×12 so it fits inside the 15 or 18 unit
        // tile.
        return new Viewbox { Width = 12, Height = 12, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Child = data };
    }

    /// <summary>
    /// Geometry.Parse throws FormatException on malformed path data; Uniform stretch keeps the
    /// drawing's aspect ratio inside the 16×16 box.
    /// </summary>
    static Path StrokePath(string data, Brush stroke) => new()
    {
        Data = Geometry.Parse(data),
        Stroke = stroke,
        StrokeThickness = 1.3,
        StrokeStartLineCap = PenLineCap.Round,
        StrokeEndLineCap = PenLineCap.Round,
        StrokeLineJoin = PenLineJoin.Round,
        Fill = Brushes.Transparent,
        Stretch = Stretch.Uniform,
        Width = 16,
        Height = 16,
    };

    // 札の下に落とす柔らかな影。
    static DropShadowEffect ModuleShadow() => new()
    {
        Color = Color.FromRgb(0x5A, 0x72, 0x64),     // 翠の影ではなく淡い墨
        BlurRadius = 5,
        ShadowDepth = 1.4,
        Direction = 270,
        Opacity = 0.22,
    };

    // 薄い縦グラデーションの札地。
    static Brush BrushCell(Color c) =>
        new LinearGradientBrush(
            Color.FromRgb((byte)Math.Min(255, c.R + 8), (byte)Math.Min(255, c.G + 6), (byte)Math.Min(255, c.B + 4)), c, 90);

    // 行全体が反応する：MouseEnter/Leave で見た目を切り替え、
    // クリックは左ボタンを離したときに出す。
    static void BindClick(FrameworkElement el, Action click,
        Action? enter = null, Action? leave = null)
    {
        // Hover callbacks are optional; without them hovering changes nothing.
        el.MouseEnter += (_, _) => enter?.Invoke();
        el.MouseLeave += (_, _) => leave?.Invoke();
        // Handling the press stops it from reaching parent elements; the action fires on release.
        el.MouseLeftButtonDown += (_, e) => e.Handled = true;
        el.MouseLeftButtonUp += (_, e) =>
        {
            // Marking the release handled keeps enclosing rows from also reacting, as with the
            // edit link inside the folder header.
            e.Handled = true;
            click();
        };
    }

    // ---- placement ----

    // 玩家の右どなりへ置く。入り切らなければ左へ逃がし、上下は作業領域の内側へ丸める。
    static void Place(Window win, Window owner)
    {
        // Both sizes come from the layout pass forced in Show.
        var w = win.ActualWidth;
        var h = win.ActualHeight;
        // WorkArea is the primary screen's area excluding the taskbar.
        var work = SystemParameters.WorkArea;
        const double Overlap = 36;            // 玩家と軽く重ねる分

        // Worked example: owner.Left = 1000 and w = 184 give x = 1000 + 165 − 36 = 1129.
        var x = owner.Left + 165 - Overlap;
        // 窓の下端を玩家の下端近くへ揃える
        var y = owner.Top + 165 - h + 4;
        // Continuing the example with work.Right = 1200: 1129 + 184 = 1313 > 1196, so x = 1000 −
        // 184 + 36 = 852, on the owner's left.
        if (x + w > work.Right - 4) x = owner.Left - w + Overlap;   // 入り切らなければ左どなり
        // If even the left side falls off-screen, x is clamped to the left edge plus 4, or to the
        // right edge minus width minus 4 when that is larger.
        if (x < work.Left + 4) x = Math.Max(work.Left + 4, work.Right - w - 4);
        // Vertical clamping keeps a 4-unit gap inside the work area; the top check runs last, so a
        // menu taller than the work area stays pinned to the top.
        if (y + h > work.Bottom - 4) y = work.Bottom - h - 4;
        if (y < work.Top + 4) y = work.Top + 4;
        win.Left = x;
        win.Top = y;
    }
}
