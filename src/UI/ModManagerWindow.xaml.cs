/*
 * Lists installed mods from the repository and lets the user rescan, open the mods folder, enable
 * or disable a mod, uninstall it, open the Steam Workshop overlay, or upload the selected mod.
 * Actions go through App.ModLoader or App.Steam, then reload the list or update StatusText. The
 * upload requires a preview.png in the mod's folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using ObviZo.Core;
using ObviZo.Database;

namespace ObviZo.UI
{
    public partial class ModManagerWindow : Window
    {
        public ModManagerWindow()
        {
            InitializeComponent();
            Refresh();
        }

        private void Refresh()
        {
            // The list and the count in the status line come from the same fetched collection.
            var mods = App.Repo.Mods.GetAll(false);
            ModList.ItemsSource = mods;
            StatusText.Text = $"共 {mods.Count} 个 MOD";
        }

        private void OnRefresh(object sender, RoutedEventArgs e)
        {
            // Rescan failures are ignored, and the list is reloaded either way.
            try { App.ModLoader?.ScanAndLoad(); } catch { }
            Refresh();
        }

        private void OnOpenFolder(object sender, RoutedEventArgs e)
        {
            // Opens the folder only when it is set and exists; a failure to launch Explorer is
            // ignored.
            if (App.ModsRoot != null && Directory.Exists(App.ModsRoot))
                try { Process.Start("explorer.exe", App.ModsRoot); } catch { }
        }

        private async void OnBrowseWorkshop(object sender, RoutedEventArgs e)
        {
            if (App.Steam == null || !App.Steam.IsAvailable)
            {
                MessageBox.Show("Steam 未运行或未初始化。请先启动 Steam 客户端。",
                    "MOD 管理", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            App.Steam.OpenWorkshopOverlay();

            // Optionally show subscribed MODs
            try
            {
                // Reports how many Workshop mods are subscribed; on failure the previous status
                // text stays.
                var subscribed = await App.Steam.GetSubscribedModFoldersAsync();
                StatusText.Text = $"已订阅 {subscribed.Count} 个工坊 MOD";
            }
            catch { }
        }

        private async void OnUpload(object sender, RoutedEventArgs e)
        {
            // Does nothing unless a mod is selected in the list.
            if (ModList.SelectedItem is not Mod mod) return;
            if (App.Steam == null || !App.Steam.IsAvailable)
            {
                MessageBox.Show("Steam 未运行。", "MOD 管理");
                return;
            }
            StatusText.Text = "正在上传，请稍候...";
            // Steam needs preview.png in the mod's root folder as the Workshop cover; without it
            // the upload stops and the status line is cleared.
            var preview = Path.Combine(mod.InstallPath, "preview.png");
            if (!File.Exists(preview))
            {
                MessageBox.Show("MOD 根目录需要 preview.png 作为创意工坊封面。", "MOD 管理");
                StatusText.Text = "";
                return;
            }
            var id = await App.Steam.UploadModAsync(mod.InstallPath, mod.Name,
                mod.Description ?? "", preview);
            // A null id means the upload failed.
            if (id != null)
            {
                MessageBox.Show($"上传成功！PublishedFileId = {id.Value}", "MOD 管理");
                StatusText.Text = $"已上传到工坊：{id.Value}";
            }
            else
            {
                MessageBox.Show("上传失败，查看控制台日志。", "MOD 管理");
                StatusText.Text = "";
            }
        }

        private void OnToggleEnabled(object sender, RoutedEventArgs e)
        {
            if (sender is CheckBox cb && cb.Tag is string modId)
            {
                // Uses the checkbox state after the click. The Tag holds the mod id bound in the
                // template.
                App.ModLoader?.Enable(modId, cb.IsChecked == true);
                // The status line reports the new state even when ModLoader is null and nothing
                // was changed.
                StatusText.Text = $"{modId}: {(cb.IsChecked == true ? "启用" : "禁用")}";
            }
        }

        private void OnUninstall(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is string modId)
            {
                // Uninstalls and reloads the list only when the user confirms with Yes.
                if (MessageBox.Show($"确定要卸载 {modId} 吗？", "MOD 管理",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                {
                    App.ModLoader?.Uninstall(modId);
                    Refresh();
                }
            }
        }

        private void OnClose(object sender, RoutedEventArgs e) => Close();
    }
}
