/*
 * Owns a system-tray icon whose context menu and double-click drive the app. Most menu items only
 * raise the matching On...Requested event, leaving subscribers to act. Showing the main window is
 * the exception: it is done directly through App.MainWindow. While HideSeekGame.IsPlaying, both
 * the Show item and a double-click call GiveUpFromTray instead of touching the main window.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ObviZo.Core;
using DrawingIcon = System.Drawing.Icon;

namespace ObviZo.UI;

public class TrayIcon : IDisposable
{
    private readonly H.NotifyIcon.TaskbarIcon _icon;

    /// <summary>
    /// Each event is raised by the matching menu item's Click on the UI thread; with no subscriber,
    /// a click does nothing.
    /// </summary>
    public event Action? OnExitRequested;
    public event Action? OnSettingsRequested;
    public event Action? OnChatRequested;
    public event Action? OnJournalRequested;
    public event Action? OnNotesRequested;
    public event Action? OnTodayRequested;

    public TrayIcon()
    {
        _icon = new H.NotifyIcon.TaskbarIcon
        {
            ToolTipText = I18n.T("tray.tip"),
            Icon = LoadAppIcon(),
        };
        var menu = new ContextMenu();

        var showItem = new MenuItem { Header = I18n.T("tray.show"), };
        showItem.Click += (_, _) =>
        {
            // 正在捉迷藏则放弃之，否则显示主窗
            if (HideSeekGame.IsPlaying)
                HideSeekGame.GiveUpFromTray();
            else if (App.MainWindow != null)
            {
                App.MainWindow.Show();
                App.MainWindow.Activate();
            }
        };
        menu.Items.Add(showItem);

        var chatItem = new MenuItem { Header = I18n.T("menu.chat"), IsEnabled = FeatureFlags.AiEnabled };
        // AI 开关收在 FeatureFlags：关闭时菜单项置灰且不接通
        if (FeatureFlags.AiEnabled)
            chatItem.Click += (_, _) => OnChatRequested?.Invoke();
        menu.Items.Add(chatItem);

        var journalItem = new MenuItem { Header = I18n.T("menu.journal") };
        journalItem.Click += (_, _) => OnJournalRequested?.Invoke();
        menu.Items.Add(journalItem);

        var notesItem = new MenuItem { Header = I18n.T("menu.notes") };
        notesItem.Click += (_, _) => OnNotesRequested?.Invoke();
        menu.Items.Add(notesItem);

        var todayItem = new MenuItem { Header = I18n.T("menu.today") };
        todayItem.Click += (_, _) => OnTodayRequested?.Invoke();
        menu.Items.Add(todayItem);

        var settingsItem = new MenuItem { Header = I18n.T("menu.settings") };
        settingsItem.Click += (_, _) => OnSettingsRequested?.Invoke();
        menu.Items.Add(settingsItem);

        menu.Items.Add(new Separator());

        var exitItem = new MenuItem { Header = I18n.T("menu.exit") };
        exitItem.Click += (_, _) => OnExitRequested?.Invoke();
        menu.Items.Add(exitItem);

        _icon.ContextMenu = menu;
        // Double-click toggles the main window: a visible one is hidden, and a hidden one is shown
        // and activated. The Show menu item only ever shows it.
        _icon.TrayMouseDoubleClick += (_, _) =>
        {
            if (HideSeekGame.IsPlaying)
                HideSeekGame.GiveUpFromTray();
            else if (App.MainWindow != null)
            {
                if (App.MainWindow.IsVisible) App.MainWindow.Hide();
                else { App.MainWindow.Show(); App.MainWindow.Activate(); }
            }
        };
        // The TaskbarIcon is not placed in any window's visual tree, so ForceCreate is called to
        // register it with the tray during construction.
        _icon.ForceCreate();
    }

    // 托盘就用应用图标；缺失或读取失败时回退系统默认图标
    private static DrawingIcon LoadAppIcon()
    {
        try
        {
            var p = Path.Combine(App.AssetsRoot, "app.ico");
            if (File.Exists(p))
                return new DrawingIcon(p);
        }
        catch { }
        return SystemIcons.Application;
    }

    /// <summary>
    /// Disposing the owned TaskbarIcon removes it from the notification area; the menu and its
    /// events go with it.
    /// </summary>
    public void Dispose() => _icon.Dispose();
}
