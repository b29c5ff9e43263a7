/*
 * Works out which Steam app ID this process runs under, and builds per-ID names for the
 * single-instance mutex and the wake event. Candidates are tried in order: SteamAppId, then
 * SteamGameId, then the text of steam_appid.txt. The first one that parses wins, and Official is
 * the fallback.
 */
using System;

namespace ObviZo.Steam;

/// <summary>
/// Steam 应用 ID 的解析与实例标识；都解析不出时回退正式版 ID。
/// </summary>
public static class SteamAppIds
{
    public const uint Official = 4996120;
    public const uint Demo = 5143010;

    public static uint Resolve(string? steamAppIdEnv, string? steamGameIdEnv, string? steamAppIdFileText)
    {
        if (TryParseAppId(steamAppIdEnv, out uint env)) return env;
        if (TryParseAppId(steamGameIdEnv, out uint gameId)) return gameId;
        if (TryParseAppId(steamAppIdFileText, out uint file)) return file;
        return Official;
    }

    public static uint ResolveFromEnvironment(string? appDirectory = null)
    {
        string? fileText = null;
        if (!string.IsNullOrEmpty(appDirectory))
        {
            string path = System.IO.Path.Combine(appDirectory, "steam_appid.txt");
            if (System.IO.File.Exists(path))
            {
                try { fileText = System.IO.File.ReadAllText(path); }
                catch { /* 坏文件回退下一候选 */ }
            }
        }

        return Resolve(
            Environment.GetEnvironmentVariable("SteamAppId"),
            Environment.GetEnvironmentVariable("SteamGameId"),
            fileText);
    }

    /// <summary>
    /// Local\ scopes the name to the Windows session, and the ID suffix lets builds with different
    /// IDs run side by side.
    /// </summary>
    public static string SingleInstanceMutexName(uint appId) => $@"Local\ObviZo.SingleInstance.{appId}";
    public static string WakeEventName(uint appId) => $@"Local\ObviZo.Wake.{appId}";

    /// <summary>
    /// 兼容 GameID 的低 24 bit 编码：非零原值优先，否则低 24 位必须非零。
    /// </summary>
    private static bool TryParseAppId(string? raw, out uint id)
    {
        id = 0;
        if (string.IsNullOrWhiteSpace(raw)) return false;
        raw = raw.Trim();
        // A plain non-zero 32-bit number is used as is; zero falls through and fails both checks.
        if (uint.TryParse(raw, out id) && id != 0) return true;
        if (ulong.TryParse(raw, out ulong g) && g != 0)
        {
            // Otherwise the text is read as 64-bit and only the low 24 bits are kept; a value
            // whose low 24 bits are all zero is rejected.
            id = (uint)(g & 0xFFFFFFUL);
            return id != 0;
        }
        return false;
    }
}
