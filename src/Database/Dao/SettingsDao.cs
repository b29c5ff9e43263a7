/*
 * Key-value settings store over the settings table, layered over the in-code Defaults. Reads fall
 * back to a default and then to the caller's fallback, and writes upsert with a timestamp.
 * Changing user_address through Set also clears every relationship row. Sensitive values are
 * stored as a prefixed Base64 DPAPI blob, and plaintext found by GetProtected is re-saved in that
 * form. InitDefaults writes any missing defaults and then runs a flagged one-time reset of the
 * sound options.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Dapper;

namespace ObviZo.Database.Dao;

public class SettingsDao
{
    private readonly Database _db;
    public SettingsDao(Database db) => _db = db;

    public static readonly Dictionary<string, string> Defaults = new()
    {
        ["auto_start"]       = "false",
        ["always_on_top"]    = "true",
        ["opacity"]          = "0.95",
        ["active_character"] = "loli",
        // 音频输出与桌面状态事件提示：默认关闭
        ["sound_enabled"]        = "false",
        ["keystroke_sound"]      = "false",
        ["mouse_click_sound"]    = "false",
        ["sound_volume"]         = "0.5",
        ["bgm_enabled"]      = "false",
        ["listen_mouse"]     = "true",
        ["listen_keyboard"]  = "true",
        ["listen_files"]     = "true",
        ["show_floating_text"] = "true",
        ["doudizhu_enabled"] = "false",
        ["language"]         = "zh-CN",
        ["onboarded"]        = "false",
        ["user_gender"]      = "",
        ["user_address"]     = "",

        // ---- AI 对话 ----
        ["ai_server_url"]      = "",
        ["ai_api_key"]         = "",
        ["ai_model"]           = "",
        ["ai_web_search"]      = "true",
        ["ai_desk_react"]      = "false",
        ["ai_user_portrait"]    = "true",
        ["chat_hotkey_enabled"] = "true",

        // ---- 个性化 ----
        ["ui_font"]          = "harmony",
        ["user_avatar"]      = "",
    };

    /// <summary>
    /// A stored row wins, even an empty string. Otherwise the Defaults entry is used, and otherwise
    /// fallback, which is null when omitted.
    /// </summary>
    public string Get(string key, string? fallback = null)
    {
        var v = _db.Connection.QueryFirstOrDefault<string>(
            "SELECT value FROM settings WHERE key = @K", new { K = key });
        if (v != null) return v;
        if (Defaults.TryGetValue(key, out var d)) return d;
        return fallback!;
    }

    public void Set(string key, string value)
    {
        // The previous value is read only for user_address. Get falls back to that key's empty
        // default, so a first save of an empty address triggers no reset.
        string prev = key == "user_address" ? Get(key) ?? "" : "";
        _db.Connection.Execute(@"
INSERT INTO settings (key, value, updated_at)
VALUES (@K, @V, @T)
ON CONFLICT(key) DO UPDATE SET value=excluded.value, updated_at=excluded.updated_at",
            new { K = key, V = value, T = TimeUtils.NowIso() });

        // 当用户改变了"叫我"的值时, 将所有好感度记录清零
        if (key == "user_address" && !string.Equals(prev.Trim(), value.Trim(), StringComparison.Ordinal))
        {
            new RelationshipDao(_db).ResetAll();
        }
    }

    public bool GetBool(string key)
    {
        // Case-insensitive: "True", "1" and "yes" give true. Anything else, including a missing
        // key with no default, gives false.
        var v = (Get(key, "false") ?? "false").ToLowerInvariant();
        return v is "true" or "1" or "yes";
    }

    public double GetFloat(string key)
    {
        var v = Get(key, "0") ?? "0";
        // Parsed with the invariant culture, so "0.95" reads as 0.95 whatever the system locale.
        // Unparsable text yields 0.
        return double.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? d : 0;
    }

    // ---- 敏感字段加密 (DPAPI) ----
    private const string EncPrefix = "enc:v1:";

    public void SetProtected(string key, string value)
    {
        if (string.IsNullOrEmpty(value)) { Set(key, ""); return; }
        // CurrentUser scope ties the blob to the Windows user account, so it can only be decrypted
        // under that same account.
        var blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser);
        Set(key, EncPrefix + Convert.ToBase64String(blob));
    }

    public string GetProtected(string key)
    {
        var raw = Get(key) ?? "";
        if (raw.Length == 0) return "";
        // A value without the prefix is treated as older plaintext: it is encrypted in place and
        // returned as-is.
        if (!raw.StartsWith(EncPrefix, StringComparison.Ordinal))
        {
            SetProtected(key, raw);   // 旧明文 -> 迁移
            return raw;
        }
        try
        {
            var blob = Convert.FromBase64String(raw[EncPrefix.Length..]);
            var bytes = ProtectedData.Unprotect(blob, null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(bytes);
        }
        catch { return ""; }   // 换机器 / 密钥丢失
    }

    public Dictionary<string, string> GetAll()
    {
        // Starts from a copy of Defaults, so stored rows override them and unset keys still
        // appear.
        var dict = new Dictionary<string, string>(Defaults);
        foreach (var (k, v) in _db.Connection.Query<(string Key, string Value)>(
            "SELECT key AS Key, value AS Value FROM settings"))
        {
            dict[k] = v;
        }
        return dict;
    }

    public void InitDefaults()
    {
        foreach (var (k, v) in Defaults)
        {
            var exists = _db.Connection.QueryFirstOrDefault<int?>(
                "SELECT 1 FROM settings WHERE key = @K", new { K = k });
            // Only absent keys are written, so values the user has chosen survive.
            if (exists == null) Set(k, v);
        }
        // 升级迁移: 一次性将声音相关设置重置为关闭
        if (Get("prefs_sound_quiet_v1") != "true")
        {
            // Runs once. The prefs_sound_quiet_v1 flag is stored last, so later calls skip this
            // block and the user can turn sound back on.
            Set("sound_enabled",   "false");
            Set("keystroke_sound", "false");
            Set("mouse_click_sound", "false");
            Set("prefs_sound_quiet_v1", "true");
        }
    }
}
