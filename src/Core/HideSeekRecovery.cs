/*
 * Removes files left behind by the hide-and-seek game from two sources: the entries recorded in a
 * manifest, and the shortcut files in a residue directory that were last written on a given day.
 * CleanManifest reads the manifest and probes each recorded path. It deletes an entry only after
 * the supplied ownership check accepts it, then rewrites the manifest with the entries it kept, or
 * clears the manifest if none are left. CleanKnownResidue filters the .lnk files by date, reads
 * each one through the supplied reader, and deletes only those that HideSeekOwnership accepts.
 * BuildRecoveryReport runs both steps in that order and joins their result lines. Deleting,
 * ownership checks and shortcut reading are all passed in as delegates.
 */
using System.IO;

namespace ObviZo.Core;

/// <summary>
/// Recovery for the hide-and-seek desktop props.
/// </summary>
public static class HideSeekRecovery
{
    public const string KnownResidueDirectory = @"D:\player\Documents\xwechat_files\Backup";
    public static readonly DateTime KnownResidueDay = new(2026, 8, 21);

    /// <summary>
    /// A blank path counts as Missing. Only not-found errors mean Missing; any other failure, such
    /// as denied access, gives Unreadable, so the caller keeps the entry instead of forgetting it.
    /// </summary>
    public static HideSeekPathState ProbePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return HideSeekPathState.Missing;
        }
        try
        {
            File.GetAttributes(path);
            return HideSeekPathState.Present;
        }
        catch (Exception exception) when (exception is FileNotFoundException or DirectoryNotFoundException)
        {
            return HideSeekPathState.Missing;
        }
        catch
        {
            return HideSeekPathState.Unreadable;
        }
    }

    public static List<string> CleanManifest(
        string manifestPath,
        Func<HideSeekPlantedFile, bool> owns,
        Action<string> delete,
        Func<string, HideSeekPathState>? probe = null)
    {
        var lines = new List<string>();
        var load = HideSeekManifest.Read(manifestPath);
        // Both early returns leave the manifest file untouched.
        if (load.Unavailable is not null)
        {
            lines.Add("清单暂时不可读 " + load.Unavailable);
            return lines;
        }
        if (load.Quarantine is not null)
        {
            lines.Add("清单损坏，已隔离 " + load.Quarantine);
            return lines;
        }

        var files = load.Files;
        if (files.Count == 0)
        {
            lines.Add("清单为空");
            return lines;
        }

        // Callers can inject a probe; otherwise the real file system is checked.
        probe ??= ProbePath;
        var kept = new List<HideSeekPlantedFile>();
        foreach (var file in files)
        {
            var state = probe(file.Path);
            // A missing entry goes into neither deletion nor kept, so the rewrite at the end drops
            // it from the manifest.
            if (state == HideSeekPathState.Missing)
            {
                lines.Add("缺失，跳过 " + file.Path);
                continue;
            }
            if (state == HideSeekPathState.Unreadable)
            {
                file.Error = "无法访问";
                kept.Add(file);
                lines.Add("无法访问，保留 " + file.Path);
                continue;
            }

            bool ours;
            try
            {
                ours = owns(file);
            }
            catch (Exception exception)
            {
                file.Error = exception.Message;
                kept.Add(file);
                lines.Add("读取失败，保留 " + file.Path + " " + exception.Message);
                continue;
            }
            if (!ours)
            {
                // A rejected entry is not added to kept either, so after the save only the
                // remembered rejection records it.
                HideSeekManifest.RememberRejection(manifestPath, file.Path, "所有权不匹配");
                lines.Add("校验失败，保留 " + file.Path);
                continue;
            }

            try
            {
                delete(file.Path);
                lines.Add("已删除 " + file.Path);
            }
            catch (Exception exception)
            {
                file.Error = exception.Message;
                kept.Add(file);
                lines.Add("删除失败，保留 " + file.Path + " " + exception.Message);
            }
        }

        // For example, three entries where two are deleted and one is missing leave kept empty, so
        // the manifest is cleared rather than saved empty.
        if (kept.Count == 0)
        {
            HideSeekManifest.Clear(manifestPath);
        }
        else
        {
            HideSeekManifest.Save(kept, manifestPath);
        }

        return lines;
    }

    public static List<string> BuildRecoveryReport(
        string manifestPath,
        string residueDirectory,
        DateTime residueDay,
        Func<HideSeekPlantedFile, bool> owns,
        Func<string, (string? TargetPath, string? Arguments)> readShortcut,
        Action<string> delete)
    {
        var lines = new List<string>();
        // The manifest step runs first and uses the default probe.
        lines.AddRange(CleanManifest(manifestPath, owns, delete));
        lines.AddRange(CleanKnownResidue(residueDirectory, residueDay, readShortcut, delete));
        return lines;
    }

    public static List<string> CleanKnownResidue(
        string directory,
        DateTime day,
        Func<string, (string? TargetPath, string? Arguments)> readShortcut,
        Action<string> delete)
    {
        var lines = new List<string>();
        if (!Directory.Exists(directory))
        {
            lines.Add("残留目录不存在");
            return lines;
        }

        // Only the top level of the directory is searched, not subfolders.
        foreach (var path in Directory.EnumerateFiles(directory, "*.lnk"))
        {
            DateTime written;
            try
            {
                // A file whose timestamp cannot be read is skipped without adding a line.
                written = File.GetLastWriteTime(path);
            }
            catch
            {
                continue;
            }
            // Both sides are compared as date parts of local time, so a shortcut written late in
            // the evening of that day matches, and one written just after midnight the next day
            // does not.
            if (written.Date != day.Date)
            {
                continue;
            }

            (string? target, string? arguments) shortcut;
            try
            {
                shortcut = readShortcut(path);
            }
            catch (Exception exception)
            {
                lines.Add("读快捷方式失败，保留 " + path + " " + exception.Message);
                continue;
            }
            if (!HideSeekOwnership.IsOurShortcut(shortcut.target, shortcut.arguments))
            {
                lines.Add("不是本程序道具，保留 " + path);
                continue;
            }
            try
            {
                delete(path);
                lines.Add("已删除历史残留 " + path);
            }
            catch (Exception exception)
            {
                lines.Add("删除失败，保留 " + path + " " + exception.Message);
            }
        }

        // The list is still empty only when every shortcut was skipped by date or timestamp, or
        // none exist.
        if (lines.Count == 0)
        {
            lines.Add("该日没有待核验的快捷方式");
        }
        return lines;
    }
}
