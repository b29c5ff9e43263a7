/*
 * Wraps the Steamworks client for startup, callback pumping, Workshop upload, subscription and
 * listing, and achievement and stat updates. Initialize sets IsAvailable, and every method checks
 * it first. Without a running client, each call therefore returns null, false or an empty list, or
 * does nothing. Exceptions are caught inside each method and logged or dropped, so callers only
 * ever see these fallback values.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using Steamworks;
using Steamworks.Data;
using Steamworks.Ugc;

namespace ObviZo.Steam;

/// <summary>
/// 赛博功德 Steam SDK 集成
/// - 初始化/关闭
/// - 上传/订阅 MOD
/// - 查看已订阅 MOD
/// - 打开创意工坊页面
/// </summary>
public class SteamIntegration : IDisposable
{
    public bool IsAvailable { get; private set; }
    public uint AppId { get; }
    public string? UserName { get; private set; }
    public ulong UserId { get; private set; }

    public SteamIntegration(uint appId) => AppId = appId;

    /// <summary>
    /// 初始化 Steam SDK。失败时静默降级（运行在非 Steam 环境也能跑）
    /// </summary>
    public void Initialize()
    {
        try
        {
            // If Init throws, IsAvailable stays false and UserName and UserId keep their defaults.
            SteamClient.Init(AppId, true);
            IsAvailable = true;
            UserName = SteamClient.Name;
            UserId = SteamClient.SteamId.Value;
            try { SteamUserStats.RequestCurrentStats(); } catch { /* 异步拉取，失败忽略 */ }
            Console.WriteLine($"[Steam] Initialized as {UserName} ({UserId})");
        }
        catch (Exception ex)
        {
            IsAvailable = false;
            Console.Error.WriteLine($"[Steam] init failed: {ex.Message}");
        }
    }

    /// <summary>
    /// 定时调用，处理 Steam 回调
    /// </summary>
    public void RunCallbacks()
    {
        if (!IsAvailable) return;
        try { SteamClient.RunCallbacks(); } catch { }
    }

    // ---- 创意工坊 ----

    /// <summary>
    /// 上传一个 MOD 到创意工坊。
    /// </summary>
    public async Task<PublishedFileId?> UploadModAsync(string modFolder, string title, string description, string previewImagePath)
    {
        if (!IsAvailable) return null;
        try
        {
            // The folder becomes the item's content and the item is made public in the same
            // submission; an unsuccessful result returns null instead of throwing.
            var result = await Editor.NewCommunityFile
                .WithTitle(title)
                .WithDescription(description)
                .WithContent(modFolder)
                .WithPreviewFile(previewImagePath)
                .WithPublicVisibility()
                .SubmitAsync();

            if (result.Success)
            {
                Console.WriteLine($"[Steam] Uploaded MOD: {result.FileId}");
                return result.FileId;
            }
            else
            {
                Console.Error.WriteLine($"[Steam] Upload failed: {result.Result}");
                return null;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Steam] Upload exception: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// 订阅并下载一个 MOD
    /// </summary>
    public async Task<bool> SubscribeAsync(PublishedFileId id)
    {
        if (!IsAvailable) return false;
        try
        {
            // A null item means nothing is subscribed and the method returns false.
            var item = await Item.GetAsync(id);
            if (item != null)
            {
                await item.Value.Subscribe();
                // The download is awaited after the subscription, so true means both steps
                // finished without throwing.
                await item.Value.DownloadAsync();
                return true;
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Steam] Subscribe failed: {ex.Message}");
        }
        return false;
    }

    /// <summary>
    /// 获取已订阅且已安装的 MOD 文件夹列表
    /// </summary>
    public async Task<List<string>> GetSubscribedModFoldersAsync()
    {
        var result = new List<string>();
        if (!IsAvailable) return result;

        try
        {
            // Only the first result page is read, so subscriptions beyond it are not listed.
            var page = await Query.All.WhereUserSubscribed().GetPageAsync(1);
        if (page is not null)
            {
                foreach (var entry in page.Value.Entries)
                {
                    // Items that are not installed or have no directory are skipped.
                    if (entry.IsInstalled && !string.IsNullOrEmpty(entry.Directory))
                        result.Add(entry.Directory);
                }
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[Steam] List subscribed failed: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// 在 Steam 覆盖层中打开创意工坊页面
    /// </summary>
    public void OpenWorkshopOverlay()
    {
        if (!IsAvailable) return;
        try
        {
            // The page address is built from AppId, so different IDs open different Workshop
            // pages.
            SteamFriends.OpenWebOverlay($"steam://url/SteamWorkshopPage/{AppId}", false);
        }
        catch { }
    }

    // ---- 成就与统计 ----

    /// <summary>
    /// 解锁成就。已解锁则不重复提交，避免无谓的 Steam 调用。
    /// </summary>
    public void UnlockAchievement(string apiName)
    {
        if (!IsAvailable || string.IsNullOrWhiteSpace(apiName)) return;
        try
        {
            var a = new Achievement(apiName);
            // Checking State first avoids a second Trigger and StoreStats for an achievement that
            // is already unlocked.
            if (!a.State)
            {
                a.Trigger();
                // StoreStats sends the trigger to Steam, along with any values set earlier through
                // SetStat.
                SteamUserStats.StoreStats();
            }
        }
        catch { }
    }

    /// <summary>写入 Steam 统计值。</summary>
    public void SetStat(string name, int value)
    {
        if (!IsAvailable || string.IsNullOrWhiteSpace(name)) return;
        // This only sets the value locally; it reaches Steam on the next StoreStats, such as the
        // one in UnlockAchievement.
        try { SteamUserStats.SetStat(name, value); } catch { }
    }

    /// <summary>成就进度提示（"当前 / 总需"）。</summary>
    public void IndicateAchievementProgress(string apiName, int current, int max)
    {
        if (!IsAvailable || string.IsNullOrWhiteSpace(apiName)) return;
        try { SteamUserStats.IndicateAchievementProgress(apiName, current, max); } catch { }
    }

    public void Dispose()
    {
        // Shutdown runs only after a successful Initialize.
        if (IsAvailable)
        {
            try { SteamClient.Shutdown(); } catch { }
        }
    }
}
