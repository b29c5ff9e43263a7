/*
 * Discovers mod folders under a root directory, records each in the mods table and merges enabled
 * mods' characters, ranks and dialogue lines into the database. ScanAndLoad must run before
 * ApplyToDatabase, because ApplyToDatabase walks only the Loaded list that the scan fills. The
 * scan keeps a stored mod's enabled flag, install date and workshop id, so a rescan refreshes the
 * manifest fields without resetting what the user chose. ResolveModFile turns a mod-relative path
 * into a full path under the mod's root, and Enable and Uninstall act on the stored mod row by id.
 */
using System.IO;
using System.Text.Json;
using ObviZo.Database;
using DbChar = ObviZo.Database.Character;
using DbMod = ObviZo.Database.Mod;

namespace ObviZo.Core;

public record LoadedMod(ModManifest Manifest, string RootPath);

public class ModLoader
{
    private readonly Repo _repo;
    private readonly string _modsRoot;

    /// <summary>
    /// Rebuilt on each ScanAndLoad; it holds only mods whose stored row is enabled, each paired
    /// with the folder it was read from.
    /// </summary>
    public List<LoadedMod> Loaded { get; } = new();

    public ModLoader(Repo repo, string modsRoot)
    {
        _repo = repo;
        _modsRoot = modsRoot;
        // Creating the folder here lets ScanAndLoad enumerate it without first checking that it
        // exists.
        if (!Directory.Exists(_modsRoot)) Directory.CreateDirectory(_modsRoot);
    }

    public void ScanAndLoad()
    {
        // Clearing first means a mod that has been disabled or removed since the last scan drops
        // out of the list.
        Loaded.Clear();

        foreach (var dir in Directory.GetDirectories(_modsRoot))
        {
            try
            {
                var manifestPath = Path.Combine(dir, "mod.json");
                // A folder without a mod.json, or whose manifest has no Id, is skipped quietly.
                // Parse and database errors fall to the catch below, so one bad folder does not
                // stop the rest.
                if (!File.Exists(manifestPath)) continue;
                var json = File.ReadAllText(manifestPath);
                var m = JsonSerializer.Deserialize<ModManifest>(json);
                if (m is null || string.IsNullOrWhiteSpace(m.Id)) continue;

                var existing = _repo.Mods.Get(m.Id);
                // A new mod starts enabled, with the current time as its install date. An existing
                // row keeps its enabled flag, install date and workshop id.
                var row = new DbMod
                {
                    Id = m.Id,
                    Name = m.Name,
                    Author = m.Author,
                    Version = m.Version,
                    Description = m.Description,
                    InstallPath = dir,
                    IsEnabled = existing?.IsEnabled ?? true,
                    InstallDate = existing?.InstallDate ?? TimeUtils.NowIso(),
                    WorkshopId = existing?.WorkshopId,
                };
                _repo.Mods.Install(row);
                if (row.IsEnabled) Loaded.Add(new LoadedMod(m, dir));
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[ModLoader] failed to load {dir}: {ex.Message}");
            }
        }
    }

    /// <summary>Merge loaded mods into the built-in character system.</summary>
    public void ApplyToDatabase()
    {
        foreach (var mod in Loaded)
        {
            foreach (var c in mod.Manifest.Characters)
            {
                if (string.IsNullOrWhiteSpace(c.Id)) continue;
                var existing = _repo.Characters.Get(c.Id);
                // A character id already in the database is left alone unless the manifest sets
                // ReplaceBuiltin. On replace, unlock state, rank, merit and creation time carry
                // over from the stored row.
                if (existing is not null && !c.ReplaceBuiltin) continue; // 不覆盖已有内建角色

                _repo.Characters.Upsert(new DbChar
                {
                    Id = c.Id,
                    Name = c.Name,
                    Type = c.Type,
                    Description = c.Description,
                    IsUnlocked = existing?.IsUnlocked ?? true,
                    CurrentRank = existing?.CurrentRank ?? 0,
                    TotalMerit = existing?.TotalMerit ?? 0,
                    CreatedAt = existing?.CreatedAt ?? TimeUtils.NowIso(),
                });

                // A rank with an empty name is stored under a fixed placeholder name, and its
                // appearance text is always empty.
                foreach (var r in c.Ranks)
                    _repo.Ranks.Upsert(new CharacterRank
                    {
                        CharacterId = c.Id,
                        RankLevel = r.Level,
                        RankName = string.IsNullOrEmpty(r.Name) ? "未命名" : r.Name,
                        RequiredMerit = r.RequiredMerit,
                        AppearanceDesc = "",
                    });

                // Each line of each dialogue type becomes its own row. For example, two types with
                // three lines each give six rows in one AddMany call, and a manifest with no lines
                // gives no call.
                var ds = new List<Dialogue>();
                foreach (var (type, lines) in c.Dialogues)
                    foreach (var line in lines) ds.Add(new Dialogue { CharacterId = c.Id, DialogueType = type, Text = line });
                if (ds.Count > 0) _repo.Dialogues.AddMany(ds);
            }
        }
    }

    /// <summary>
    /// Resolve a relative path against a mod's root directory.
    /// Returns full path or null if not found. Security: only paths within
    /// the mod directory are accepted.
    /// </summary>
    public static string? ResolveModFile(LoadedMod mod, string relativePath)
    {
        if (string.IsNullOrEmpty(relativePath)) return null;
        try
        {
            if (Path.IsPathRooted(relativePath)) return null;              // absolute path = not a mod file
            // Any path containing two dots is refused, even a file name such as a..b.png. The
            // prefix check below compares the normalized full path with the normalized root,
            // ignoring case.
            if (relativePath.Contains("..")) return null;                   // path traversal attempt
            var candidate = Path.GetFullPath(Path.Combine(mod.RootPath, relativePath));
            var root = Path.GetFullPath(mod.RootPath);
            if (!candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
            return File.Exists(candidate) ? candidate : null;
        }
        catch { return null; }
    }

    public void Enable(string modId, bool enabled) => _repo.Mods.SetEnabled(modId, enabled);

    public void Uninstall(string modId)
    {
        var m = _repo.Mods.Get(modId);
        if (m is null) return;
        // Errors while deleting the folder are ignored, so the stored row is removed even if files
        // remain on disk.
        try { if (Directory.Exists(m.InstallPath)) Directory.Delete(m.InstallPath, recursive: true); } catch { }
        _repo.Mods.Uninstall(modId);
    }
}
