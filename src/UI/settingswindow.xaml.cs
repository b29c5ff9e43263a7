/*
 * Shows the app's settings in a WPF window, lets the user edit them with some live previews, and
 * on OK writes them back to App.Repo.Settings and pushes them to the running services. The
 * constructor first fills localized text and the AI provider list, then loads saved values into
 * the controls, then applies the demo lock, and only then subscribes the change handlers. Because
 * of that order, the values assigned during loading do not fire those handlers. Loading therefore
 * fills the dependent labels itself. The two API-key boxes and the _syncingAiProvider flag are the
 * state that is shared across handlers.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using ObviZo.Core;
using ObviZo.Database;
using ObviZo.Database.Dao;

namespace ObviZo.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Set to true only while SyncAiProviderCombo changes the selection in code.
    /// OnAiProviderChanged then returns early, so the preset's URL and model do not overwrite the
    /// saved values.
    /// </summary>
    private bool _syncingAiProvider;

    public SettingsWindow()
    {
        InitializeComponent();
        // ApplyLoc must run before LoadSettings, because it fills AiProviderCombo, and
        // SyncAiProviderCombo later selects by index into those items.
        ApplyLoc();
        LoadSettings();
        ApplyDemoAiLock();
        // Handlers are attached after LoadSettings, so the slider values set while loading do not
        // run them.
        OpacitySlider.ValueChanged += (_, _) =>
        {
            // Applies opacity to the main window as a live preview. OnCancel only closes this
            // window and does not restore the earlier opacity. F2 with the invariant culture turns
            // 0.8 into "0.80", the same format OnOk saves.
            OpacityValueText.Text = OpacitySlider.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
            if (App.MainWindow != null) App.MainWindow.Opacity = OpacitySlider.Value;
        };
        // The slider value is shown as a whole percentage: 0.35 appears as "35%".
        VolumeSlider.ValueChanged += (_, _) => VolumeValueText.Text = $"{VolumeSlider.Value * 100:0}%";
        CharacterCombo.SelectionChanged += OnCharacterChanged;
        AiProviderCombo.SelectionChanged += OnAiProviderChanged;
        UiFontCombo.SelectionChanged += (_, _) =>
        {
            // LoadSettings stores the font family in each item's ToolTip and the theme id in its
            // Tag. This handler only previews the family; OnOk applies the id.
            if (UiFontCombo.SelectedItem is ComboBoxItem pick && pick.ToolTip is string fam)
                UiFontPreview.FontFamily = new System.Windows.Media.FontFamily(fam);
        };
    }

    private void ApplyLoc()
    {
        Title = I18n.T("settings.title");
        HeadingText.Text = I18n.T("settings.heading");
        // Tab headers are assigned by position, so this key order must match the tab order of
        // SettingsTabs.
        string[] tabKeys = { "settings.tab_general", "settings.tab_listen", "settings.tab_sound",
                             "settings.tab_character", "settings.tab_chat", "settings.tab_stats", "settings.tab_about" };
        // The loop stops at the shorter of the key list and the tab count, so an extra tab or an
        // extra key is simply left alone.
        for (int i = 0; i < tabKeys.Length && i < SettingsTabs.Items.Count; i++)
            if (SettingsTabs.Items[i] is TabItem ti) ti.Header = I18n.T(tabKeys[i]);
        AutoStartCheck.Content = I18n.T("settings.autostart");
        AlwaysOnTopCheck.Content = I18n.T("settings.topmost");
        ShowFloatingTextCheck.Content = I18n.T("settings.floating");
        DoudizhuCheck.Content = I18n.T("settings.doudizhu");
        LanguageLabel.Text = I18n.T("settings.language");
        LanguageHint.Text = I18n.T("settings.language_restart");
        UiFontPreview.Text = I18n.T("settings.font_preview");
        AvatarUploadBtn.Content = I18n.T("settings.avatar_upload");
        AvatarClearBtn.Content = I18n.T("settings.avatar_clear");
        HideToTrayBtn.Content = I18n.T("settings.hide");
        QuitBtn.Content = I18n.T("settings.quit");
        ListenMouseCheck.Content = I18n.T("settings.listen_mouse");
        ListenKeyboardCheck.Content = I18n.T("settings.listen_keyboard");
        ListenFilesCheck.Content = I18n.T("settings.listen_files");
        SoundEnabledCheck.Content = I18n.T("settings.sound");
        MouseClickSoundCheck.Content = I18n.T("settings.sound_mouse");
        KeystrokeSoundCheck.Content = I18n.T("settings.sound_key");
        BgmEnabledCheck.Content = I18n.T("settings.bgm");
        AiWebSearchCheck.Content = I18n.T("settings.web_search");
        ChatHotkeyCheck.Content = I18n.T("settings.hotkey");
        AiDeskReactCheck.Content = I18n.T("settings.desk_react");
        AiUserPortraitCheck.Content = I18n.T("settings.portrait");
        PortraitForgetBtn.Content = I18n.T("settings.portrait_forget");
        AiKeyShowToggle.Content = I18n.T("settings.show");
        // Title and body share one TextBlock, separated by a newline.
        PrivacyText.Text = "🔒 " + I18n.T("settings.privacy_title") + "\n" + I18n.T("settings.privacy_body");
        // The version string fills the "v" placeholder of the localized template.
        AboutVersion.Text = I18n.T("settings.about_version", ("v", AppVersion.Informational()));
        AboutTeamTitle.Text = I18n.T("settings.about_team");
        AboutSteleTitle.Text = I18n.T("settings.about_stele");
        AboutSteleLead.Text = I18n.T("settings.about_stele_lead");
        FillAbout();
        FillGuide();
        OkButton.Content = I18n.T("settings.ok");
        CancelButton.Content = I18n.T("settings.cancel");
        // Rebuilds the provider list on every localization pass, so the "custom" entry uses the
        // current language.
        FillAiProviders();
    }

    /// <summary>
    /// Rebuilds the About tab. Both containers are cleared first, so a repeated call does not
    /// duplicate rows.
    /// </summary>
    private void FillAbout()
    {
        // 指定字型确保跟着字型主题走
        var serif = UiTheme.LetterBody();
        AboutVersion.FontFamily = serif;
        AboutTeamTitle.FontFamily = serif;
        AboutSteleTitle.FontFamily = serif;
        AboutSteleLead.FontFamily = serif;

        AboutTeamList.Children.Clear();
        foreach (var (roleKey, name) in Credits.Team)
        {
            // Each team member gets a two-column row. The role column is sized to its text, and
            // the name takes the remaining width.
            var row = new Grid { Margin = new Thickness(0, 4, 0, 4) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            var roleText = new TextBlock
            {
                Text = I18n.T(roleKey),
                FontFamily = serif,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xC4, 0xB4, 0x8A)),
                Margin = new Thickness(0, 0, 16, 0)
            };
            var nameText = new TextBlock
            {
                Text = name,
                FontFamily = serif,
                Foreground = new System.Windows.Media.SolidColorBrush(
                    System.Windows.Media.Color.FromRgb(0xF4, 0xF0, 0xE8))
            };
            // Only the name is moved to column 1; the role stays in the default column 0.
            Grid.SetColumn(nameText, 1);
            row.Children.Add(roleText);
            row.Children.Add(nameText);
            AboutTeamList.Children.Add(row);
        }

        AboutSteleGrid.Children.Clear();
        // One brush is shared by every stele line. How the lines are arranged depends on the
        // AboutSteleGrid container.
        var ink = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(0xF8, 0xF1, 0xE6));
        foreach (var line in Credits.Stele)
        {
            AboutSteleGrid.Children.Add(new TextBlock
            {
                Text = line,
                FontFamily = serif,
                Foreground = ink,
                Margin = new Thickness(0, 3, 12, 3)
            });
        }
    }

    private void FillGuide()
    {
        AiGuideExpander.Header = I18n.T("settings.guide_title");
        // Cleared first so that a repeated call does not append a second copy of the guide.
        AiGuidePanel.Children.Clear();
        // 篇首说明
        AiGuidePanel.Children.Add(GuideBody(I18n.T("settings.guide_intro"), bold: false));
        var pairs = new[]
        {
            ("settings.guide.ds", "settings.guide.ds.body"),
            ("settings.guide.kimi", "settings.guide.kimi.body"),
            ("settings.guide.qwen", "settings.guide.qwen.body"),
            ("settings.guide.glm", "settings.guide.glm.body"),
            ("settings.guide.other", "settings.guide.other.body"),
        };
        // Each provider adds a bold heading followed by its body text, after the single intro
        // paragraph.
        foreach (var (headKey, descKey) in pairs)
        {
            AiGuidePanel.Children.Add(GuideBody(I18n.T(headKey), bold: true));
            AiGuidePanel.Children.Add(GuideBody(I18n.T(descKey), bold: false));
        }
    }

    /// <summary>
    /// bold marks a heading: white, size 12, SemiBold, with 8 above and 2 below. Body text is light
    /// grey, size 11, with 2 above. All text wraps.
    /// </summary>
    private static TextBlock GuideBody(string text, bool bold) => new()
    {
        Text = text,
        Foreground = bold ? System.Windows.Media.Brushes.White
            : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0xCC, 0xCC, 0xCC)),
        FontSize = bold ? 12 : 11,
        FontWeight = bold ? FontWeights.SemiBold : FontWeights.Normal,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, bold ? 8 : 2, 0, bold ? 2 : 0)
    };

    /// <summary>展示版：隐藏 AI 设定区并显示锁定说明。</summary>
    private void ApplyDemoAiLock()
    {
        // When AI is enabled the panel is left as the XAML defines it.
        if (FeatureFlags.AiEnabled) return;
        ChatSettingsPanel.Visibility = Visibility.Collapsed;
        DemoChatLockText.Visibility = Visibility.Visible;
        DemoChatLockText.Text = I18n.T("demo.settings.chat_locked");
    }

    /// <summary>
    /// Index 0 is the "custom" placeholder, and preset i sits at index i + 1. OnAiProviderChanged
    /// and SyncAiProviderCombo both rely on this offset. The placeholder starts out selected.
    /// </summary>
    private void FillAiProviders()
    {
        AiProviderCombo.Items.Clear();
        AiProviderCombo.Items.Add(new ComboBoxItem { Content = I18n.T("settings.custom"), IsSelected = true });
        foreach (var p in AiProviderPresets.All)
            AiProviderCombo.Items.Add(new ComboBoxItem { Content = p.Name });
    }

    private void FillLanguageCombo()
    {
        LanguageCombo.Items.Clear();
        // Both the saved value and each tag are normalized before comparing, so a saved form that
        // normalizes to the same tag still selects its item.
        var cur = I18n.Normalize(App.Repo.Settings.Get("language"));
        foreach (var (tag, key) in new[] { ("zh-CN", "settings.lang_hans"), ("zh-Hant", "settings.lang_hant"),
                                           ("en", "settings.lang_en") })
        {
            // The Tag keeps the raw tag string, which OnOk saves as the language.
            var item = new ComboBoxItem { Content = I18n.T(key), Tag = tag };
            LanguageCombo.Items.Add(item);
            if (I18n.Normalize(tag) == cur) item.IsSelected = true;
        }
        // If no tag matches, including when nothing is saved, the first item (zh-CN) is selected.
        if (LanguageCombo.SelectedItem == null && LanguageCombo.Items.Count > 0)
            LanguageCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// The key is copied into whichever box becomes visible, so both boxes agree at the moment of
    /// the switch. While typing, only the visible box is current, which is why CurrentAiKey reads
    /// by toggle state.
    /// </summary>
    private void OnAiKeyShowChanged(object sender, RoutedEventArgs e)
    {
        if (AiKeyShowToggle.IsChecked == true)
        {
            AiApiKeyVisibleBox.Text = AiApiKeyBox.Password;
            AiApiKeyBox.Visibility = Visibility.Collapsed;
            AiApiKeyVisibleBox.Visibility = Visibility.Visible;
            AiKeyShowToggle.Content = I18n.T("settings.hide_key");
        }
        else
        {
            AiApiKeyBox.Password = AiApiKeyVisibleBox.Text;
            AiApiKeyVisibleBox.Visibility = Visibility.Collapsed;
            AiApiKeyBox.Visibility = Visibility.Visible;
            AiKeyShowToggle.Content = I18n.T("settings.show");
        }
    }

    /// <summary>
    /// Reads from the box that is visible and removes every whitespace character, not just the
    /// ends: " sk-ab c\n" becomes "sk-abc".
    /// </summary>
    private string CurrentAiKey() =>
        new string((AiKeyShowToggle.IsChecked == true
            ? AiApiKeyVisibleBox.Text
            : AiApiKeyBox.Password).Where(c => !char.IsWhiteSpace(c)).ToArray());

    private void RefreshAvatarPreview()
    {
        // The rounded 48×48 clip with 4-pixel corners is created once and reused on later
        // refreshes.
        if (UserAvatarFrame.Clip == null)
            UserAvatarFrame.Clip = new System.Windows.Media.RectangleGeometry(
                new Rect(0, 0, 48, 48), 4, 4);
        // Invalidate runs before UserImage on every refresh, which includes the refreshes after
        // TrySaveFrom and after Clear.
        ChatAvatars.Invalidate();
        var img = ChatAvatars.UserImage();
        UserAvatarPreview.Source = img;
        // 无图时衬出镜框所用的暗面底
        UserAvatarFrame.Background = img == null
            ? new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x3A, 0x3A, 0x52))
            : System.Windows.Media.Brushes.Transparent;
    }

    private void OnPickAvatar(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = I18n.T("settings.pick_avatar"),
            Filter = I18n.T("settings.filter_images") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif|" + I18n.T("settings.filter_all") + "|*.*"
        };
        // If the dialog is cancelled, nothing is saved and the preview is left unchanged.
        if (dlg.ShowDialog() != true) return;
        // On failure, the message from TrySaveFrom is shown and the preview is not refreshed.
        if (!ChatAvatars.TrySaveFrom(dlg.FileName, out string? error))
        {
            MessageBox.Show(error, I18n.T("app.title"),
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        RefreshAvatarPreview();
    }

    private void OnClearAvatar(object sender, RoutedEventArgs e)
    {
        ChatAvatars.Clear();
        RefreshAvatarPreview();
    }

    /// <summary>快捷预设只负责引导——选中即把服务地址与模型名称代入输入框；首项「自订」不改动输入框。</summary>
    private void OnAiProviderChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_syncingAiProvider) return;
        // Maps the combo index to a preset index. SelectedIndex 2 gives preset 1. The "custom"
        // entry (0) gives −1, and no selection (−1) gives −2, so both return at the next check.
        var idx = AiProviderCombo.SelectedIndex - 1;   // 0 是「自订」占位
        // The upper bound guards against the combo holding more items than there are presets.
        if (idx < 0 || idx >= AiProviderPresets.All.Length) return;
        AiServerUrlBox.Text = AiProviderPresets.All[idx].Url;
        AiModelBox.Text = AiProviderPresets.All[idx].Model;
    }

    /// <summary>开启时按已存的服务地址选中对应预设。
    /// <c>_syncingAiProvider</c> 防止 <see cref="OnAiProviderChanged"/> 借此改写已存的模型名称。</summary>
    private void SyncAiProviderCombo()
    {
        // Matches the trimmed URL against each preset URL, ignoring case. The first match wins.
        // With no match, the combo keeps the "custom" item that FillAiProviders selected.
        var server = AiServerUrlBox.Text.Trim();
        for (int i = 0; i < AiProviderPresets.All.Length; i++)
        {
            if (string.Equals(server, AiProviderPresets.All[i].Url, StringComparison.OrdinalIgnoreCase))
            {
                _syncingAiProvider = true;
                // Only the selection changes; the URL and model text boxes keep their saved
                // values.
                AiProviderCombo.SelectedIndex = i + 1;   // +1 跳过顶端的「自订」
                _syncingAiProvider = false;
                return;
            }
        }
    }

    /// <summary>
    /// Runs from the constructor before any change handler is subscribed. So it also sets the
    /// opacity text, the volume text and the character description that those handlers would
    /// otherwise keep in step.
    /// </summary>
    private void LoadSettings()
    {
        var s = App.Repo.Settings;
        FillLanguageCombo();
        AutoStartCheck.IsChecked = s.GetBool("auto_start");
        AlwaysOnTopCheck.IsChecked = s.GetBool("always_on_top");
        ShowFloatingTextCheck.IsChecked = s.GetBool("show_floating_text");
        DoudizhuCheck.IsChecked = s.GetBool("doudizhu_enabled");
        OpacitySlider.Value = s.GetFloat("opacity");
        OpacityValueText.Text = OpacitySlider.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture);
        ListenMouseCheck.IsChecked = s.GetBool("listen_mouse");
        ListenKeyboardCheck.IsChecked = s.GetBool("listen_keyboard");
        ListenFilesCheck.IsChecked = s.GetBool("listen_files");
        SoundEnabledCheck.IsChecked = s.GetBool("sound_enabled");
        MouseClickSoundCheck.IsChecked = s.GetBool("mouse_click_sound");
        KeystrokeSoundCheck.IsChecked = s.GetBool("keystroke_sound");
        BgmEnabledCheck.IsChecked = s.GetBool("bgm_enabled");
        VolumeSlider.Value = s.GetFloat("sound_volume");
        VolumeValueText.Text = $"{VolumeSlider.Value * 100:0}%";
        // A missing setting shows as an empty box instead of null.
        AiServerUrlBox.Text = s.Get("ai_server_url") ?? "";
        // The API key is read through the protected accessor, matching SetProtected in OnOk.
        AiApiKeyBox.Password = s.GetProtected("ai_api_key");
        AiModelBox.Text = s.Get("ai_model") ?? "";
        AiWebSearchCheck.IsChecked = s.GetBool("ai_web_search");
        ChatHotkeyCheck.IsChecked = s.GetBool("chat_hotkey_enabled");
        AiDeskReactCheck.IsChecked = s.GetBool("ai_desk_react");
        AiUserPortraitCheck.IsChecked = UserPortrait.IsEnabled(s);
        RefreshPortraitBody();
        // Must follow the assignment to AiServerUrlBox, because the sync reads that box's text.
        SyncAiProviderCombo();
        RefreshAvatarPreview();

        // 字型主题：列出已安装的字型；未存设定时选当前所用
        UiFontCombo.Items.Clear();
        // If no font is saved, the theme currently in use is preselected.
        var savedFont = s.Get("ui_font") ?? UiTheme.CurrentId;
        foreach (var (id, fam, name) in UiTheme.Installed())
        {
            var item = new ComboBoxItem { Content = name, Tag = id, ToolTip = fam };
            UiFontCombo.Items.Add(item);
            if (id == savedFont) item.IsSelected = true;
        }
        // Falls back to the first installed font when the saved id is not installed.
        if (UiFontCombo.SelectedItem == null && UiFontCombo.Items.Count > 0)
            UiFontCombo.SelectedIndex = 0;

        foreach (var c in App.Repo.Characters.GetAll())
        {
            // The label wording differs for unlocked and locked characters, but both stay
            // selectable.
            var label = c.IsUnlocked
                ? I18n.T("settings.unlocked", ("name", CharName(c)))
                : I18n.T("settings.locked", ("name", CharName(c)));
            CharacterCombo.Items.Add(new ComboBoxItem
            {
                Content = label,
                Tag = c.Id,
                IsEnabled = true,   // 可选中以预览；未解锁者确认时只打开预览窗
                IsSelected = c.Id == App.Engine.ActiveCharacterId
            });
        }
        // Set here because OnCharacterChanged is not yet subscribed when the item above is marked
        // selected.
        if (CharacterCombo.SelectedItem is ComboBoxItem cur && cur.Tag is string curId
            && App.Repo.Characters.Get(curId) is { } curCh)
            CharacterDescText.Text = CharDesc(curCh);

        UpdateStats();
    }

    private void OnCharacterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (CharacterCombo.SelectedItem is ComboBoxItem item && item.Tag is string id
            && App.Repo.Characters.Get(id) is { } ch)
            CharacterDescText.Text = CharDesc(ch);
    }

    /// <summary>角色展示名：内建角色经 I18n 语系化；玩家自创角色保留自己取的名。</summary>
    private static string CharName(Character c) => I18n.CharacterDisplayName(c.Id, c.Name);

    /// <summary>角色资料描述：内建读文案键，玩家自订写在库里。</summary>
    private static string CharDesc(Character c) => I18n.CharacterDisplayDesc(c.Id, c.Description);

    private void UpdateStats()
    {
        var sb = new System.Text.StringBuilder();
        var stats = App.Repo.GlobalStats.Get();
        // "0.###" keeps at most three decimals and drops trailing zeros: 12.34567 shows as
        // "12.346" and 5 as "5".
        sb.AppendLine(I18n.T("settings.stats_merit", ("n", stats.TotalMerit.ToString("0.###"))));
        sb.AppendLine(I18n.T("settings.stats_runtime", ("n", (stats.TotalRuntimeSeconds / 60).ToString())));
        // A missing install date shows as empty text.
        sb.AppendLine(I18n.T("settings.stats_install", ("date", stats.InstallDate ?? "")));
        sb.AppendLine();
        sb.AppendLine(I18n.T("settings.stats_chars"));
        foreach (var c in App.Repo.Characters.GetAll())
            sb.AppendLine(I18n.T("settings.stats_char_row",
                ("name", CharName(c)), ("merit", c.TotalMerit.ToString("0.###")),
                ("rank", I18n.RankName(c.CurrentRank))));
        sb.AppendLine();
        sb.AppendLine(I18n.T("settings.stats_quotes", ("n", App.Repo.Quotes.Count().ToString())));
        StatsText.Text = sb.ToString();
    }

    /// <summary>
    /// Booleans are saved as lowercase "true"/"false", and sliders as F2 invariant strings.
    /// Settings are saved first, then applied to the live hook, window and sound objects, then the
    /// character is handled. The window closes, and a relaunch follows only if the language
    /// changed.
    /// </summary>
    private void OnOk(object sender, RoutedEventArgs e)
    {
        var s = App.Repo.Settings;
        s.Set("auto_start", (AutoStartCheck.IsChecked == true).ToString().ToLower());
        s.Set("always_on_top", (AlwaysOnTopCheck.IsChecked == true).ToString().ToLower());
        s.Set("show_floating_text", (ShowFloatingTextCheck.IsChecked == true).ToString().ToLower());
        s.Set("doudizhu_enabled", (DoudizhuCheck.IsChecked == true).ToString().ToLower());
        // Applied immediately as well as saved.
        DoudizhuGame.Enabled = DoudizhuCheck.IsChecked == true;
        s.Set("opacity", OpacitySlider.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        s.Set("listen_mouse", (ListenMouseCheck.IsChecked == true).ToString().ToLower());
        s.Set("listen_keyboard", (ListenKeyboardCheck.IsChecked == true).ToString().ToLower());
        s.Set("listen_files", (ListenFilesCheck.IsChecked == true).ToString().ToLower());
        s.Set("sound_enabled", (SoundEnabledCheck.IsChecked == true).ToString().ToLower());
        s.Set("mouse_click_sound", (MouseClickSoundCheck.IsChecked == true).ToString().ToLower());
        s.Set("keystroke_sound", (KeystrokeSoundCheck.IsChecked == true).ToString().ToLower());
        s.Set("bgm_enabled", (BgmEnabledCheck.IsChecked == true).ToString().ToLower());
        s.Set("sound_volume", VolumeSlider.Value.ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
        // 展示版：不写入 AI 与互动开关，亦不采纳对话快捷键（恒为关）
        if (FeatureFlags.AiEnabled)
        {
            s.Set("ai_server_url", AiServerUrlBox.Text.Trim());
            s.SetProtected("ai_api_key", CurrentAiKey());
            s.Set("ai_model", AiModelBox.Text.Trim());
            s.Set("ai_web_search", (AiWebSearchCheck.IsChecked == true).ToString().ToLower());
            s.Set("chat_hotkey_enabled", (ChatHotkeyCheck.IsChecked == true).ToString().ToLower());
            s.Set("ai_desk_react", (AiDeskReactCheck.IsChecked == true).ToString().ToLower());
            s.Set("ai_user_portrait", (AiUserPortraitCheck.IsChecked == true).ToString().ToLower());
            ((App)System.Windows.Application.Current).ApplyChatHotkey(
                ChatHotkeyCheck.IsChecked == true);
        }
        else ((App)System.Windows.Application.Current).ApplyChatHotkey(false);

        // Applies the theme by its Tag id only when an item is selected; otherwise the font
        // setting is left as it was.
        if (UiFontCombo.SelectedItem is ComboBoxItem fsel && fsel.Tag is string fid)
            ((App)System.Windows.Application.Current).ApplyUiFont(fid);

        // Read before the language is overwritten below, so that the old and new values can be
        // compared. Both are normalized, so two spellings of the same language do not trigger a
        // relaunch.
        var prevLang = s.Get("language") ?? "zh-CN";
        var selectedLang = (LanguageCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? prevLang;
        s.Set("language", selectedLang);
        bool langChanged = I18n.Normalize(selectedLang) != I18n.Normalize(prevLang);

        // The hook may be absent; in that case only the saved settings change.
        if (App.Hook is { } hk)
        {
            hk.ListenMouse = ListenMouseCheck.IsChecked == true;
            hk.ListenKeyboard = ListenKeyboardCheck.IsChecked == true;
        }
        ((App)System.Windows.Application.Current).ApplyListenFiles(
            ListenFilesCheck.IsChecked == true);
        if (App.MainWindow != null)
        {
            App.MainWindow.Opacity = OpacitySlider.Value;
            App.MainWindow.Topmost = AlwaysOnTopCheck.IsChecked == true;
        }
        if (App.Sound is { } so)
        {
            so.Enabled = SoundEnabledCheck.IsChecked == true;
            so.MouseClickSoundEnabled = MouseClickSoundCheck.IsChecked == true;
            so.KeystrokeSoundEnabled = KeystrokeSoundCheck.IsChecked == true;
            so.Volume = (float)VolumeSlider.Value;
            so.BgmEnabled = BgmEnabledCheck.IsChecked == true;
        }
        // 已解锁的角色即切换并记录；未解锁的只打开预览窗
        if (CharacterCombo.SelectedItem is ComboBoxItem item && item.Tag is string id
            && id != App.Engine.ActiveCharacterId
            && App.Repo.Characters.Get(id) is { } ch)
        {
            if (ch.IsUnlocked)
            {
                App.Engine.SwitchCharacter(id);
                s.Set("active_character", id);
                try { App.CharacterManager.LoadCharacter(id); } catch { }
            }
            else
            {
                new CharacterPreviewWindow(ch).Show();
            }
        }
        // The window closes before App.Relaunch, so the new language takes effect only after the
        // restart.
        Close();
        if (langChanged) App.Relaunch();
    }

    // 隐藏至系统托盘，或退出程序
    private void OnHideToTray(object sender, RoutedEventArgs e) { Close(); App.MainWindow?.Hide(); }
    /// <summary>
    /// Closes settings, then asks the main window to exit the application.
    /// </summary>
    private void OnQuit(object sender, RoutedEventArgs e) { Close(); App.MainWindow?.RequestAppExit(); }
    private void OnCancel(object sender, RoutedEventArgs e) { Close(); }

    private void RefreshPortraitBody()
    {
        var body = UserPortrait.Get(App.Repo.Settings);
        // A body that is empty or only whitespace shows the placeholder text and disables the
        // forget button.
        PortraitBodyText.Text = string.IsNullOrWhiteSpace(body)
            ? I18n.T("settings.portrait_empty") : body;
        PortraitForgetBtn.IsEnabled = !string.IsNullOrWhiteSpace(body);
    }

    private void OnForgetPortrait(object sender, RoutedEventArgs e)
    {
        // Anything other than Yes cancels, and the portrait is left as it is.
        if (MessageBox.Show(I18n.T("settings.portrait_forget_q"),
                I18n.T("settings.portrait_forget"), MessageBoxButton.YesNo,
                MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Core.UnderstandingForget.Apply(App.Repo);
        // Refreshed after UnderstandingForget.Apply so the text and the forget button reflect the
        // portrait as it is now stored.
        RefreshPortraitBody();
    }
}
