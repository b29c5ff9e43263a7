using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>The user's own headshot for the chat surfaces. It lives in the data folder under a
/// fixed name, recorded in settings. The decoded bitmap is cached and invalidated on change.</summary>
public static class ChatAvatars
{
    public const string SettingKey = "user_avatar";
    private const string FileStem = "user-avatar";
    /// <summary>
    /// 5 * 1024 * 1024 = 5,242,880 bytes.
    /// </summary>
    private const long MaxLength = 5 * 1024 * 1024;
    private static readonly HashSet<string> Allowed = new(System.StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".bmp", ".gif" };
    private static BitmapImage? _user;

    /// <summary>Absolute path to the saved headshot, or null if the file is gone.</summary>
    public static string? UserFilePath()
    {
        // GetFileName drops any directory part of the stored value, so only a file inside the data
        // folder is ever resolved.
        string name = Path.GetFileName(App.Repo.Settings.Get(SettingKey) ?? "");
        if (string.IsNullOrWhiteSpace(name)) return null;
        string path = Path.Combine(App.DataDir, name);
        return File.Exists(path) ? path : null;
    }

    /// <summary>The saved headshot, cached. Null when unset.</summary>
    public static BitmapImage? UserImage()
    {
        // Only a successful load is cached; a null result is retried on the next call.
        if (_user != null) return _user;
        string? path = UserFilePath();
        if (path == null) return null;
        _user = Load(path);
        return _user;
    }

    /// <summary>Validate the file (type, size) and copy it into the data folder under a fixed
    /// name, replacing any previous headshot. Storing a COPY means the source can move or vanish
    /// and the headshot survives. On failure, <paramref name="error"/> says why.</summary>
    public static bool TrySaveFrom(string sourcePath, out string error)
    {
        error = "";
        string ext = Path.GetExtension(sourcePath);
        // The check is by extension only, with case ignored; the content is not inspected here.
        if (!Allowed.Contains(ext)) { error = I18n.T("settings.avatar_bad_type"); return false; }
        try
        {
            var info = new FileInfo(sourcePath);
            if (!info.Exists || info.Length == 0) { error = I18n.T("settings.avatar_bad_file"); return false; }
            if (info.Length > MaxLength) { error = I18n.T("settings.avatar_too_big"); return false; }

            Directory.CreateDirectory(App.DataDir);
            // Old copies are removed first because the previous headshot may have had a different
            // extension, for example user-avatar.png being replaced by user-avatar.jpg.
            ClearFiles();
            string storedName = FileStem + ext.ToLowerInvariant();
            string dest = Path.Combine(App.DataDir, storedName);
            File.Copy(sourcePath, dest, overwrite: true);
            // The setting holds only the stored file name, and is written after the copy succeeds.
            App.Repo.Settings.Set(SettingKey, storedName);
            // The cache is dropped so the next UserImage call decodes the new file.
            Invalidate();
            return true;
        }
        catch (System.Exception ex) { error = I18n.T("settings.avatar_save_fail", ("err", ex.Message)); return false; }
    }

    public static void Clear()
    {
        ClearFiles();
        App.Repo.Settings.Set(SettingKey, "");
        Invalidate();
    }

    public static void Invalidate() => _user = null;

    /// <summary>Decode &amp; freeze so it can cross threads and outlive the file handle. Null on
    /// failure.</summary>
    public static BitmapImage? Load(string path)
    {
        try
        {
            var bmp = new BitmapImage();
            bmp.BeginInit();
            bmp.UriSource = new System.Uri(path);
            bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.EndInit();
            bmp.Freeze();
            return bmp;
        }
        catch { return null; }
    }

    /// <summary>
    /// This matches every extension of the fixed stem, and deletion failures are ignored.
    /// </summary>
    private static void ClearFiles()
    {
        try
        {
            foreach (var f in Directory.GetFiles(App.DataDir, FileStem + ".*"))
                File.Delete(f);
        }
        catch { }
    }
}
