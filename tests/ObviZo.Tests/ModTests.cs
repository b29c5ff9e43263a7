/*
 * Walks one mod through its life: a folder holding mod.json is scanned, applied to the database,
 * disabled, then uninstalled by id. The asserts show that a disabled mod keeps its row in the mods
 * table but drops out of Loaded after a rescan, and that uninstalling removes both the row and the
 * folder.
 */
using ObviZo.Core;

namespace ObviZo.Tests;

public class ModTests
{
    [Fact]
    public void Job18_a_mod_folder_is_scanned_applied_and_enabled_or_uninstalled_by_id()
    {
        using var t = new TestDb();
        var modsRoot = Path.Combine(t.Dir, "mods");
        var folder = Path.Combine(modsRoot, "cat-pack");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "mod.json"), """
            {
              "id": "cat.pack", "name": "猫猫包", "author": "someone", "version": "1.0",
              "characters": [
                { "id": "cat", "name": "小猫", "type": "cat",
                  "ranks": [ { "level": 1, "name": "小猫咪", "required_merit": 10 } ],
                  "dialogues": { "idle": [ "喵~" ] } }
              ]
            }
            """);

        var loader = new ModLoader(t.Repo, modsRoot);
        loader.ScanAndLoad();
        // ApplyToDatabase follows ScanAndLoad so that the mod, its character and its one idle line
        // are in the tables before the asserts run.
        loader.ApplyToDatabase();

        var row = t.Repo.Mods.Get("cat.pack");
        Assert.NotNull(row);
        Assert.Equal("猫猫包", row!.Name);
        Assert.True(row.IsEnabled);
        Assert.Equal("小猫", t.Repo.Characters.Get("cat")!.Name);
        Assert.Equal(1, t.Repo.Dialogues.CountFor("cat"));

        // The manager window hands the mod's id to Enable and Uninstall.
        loader.Enable("cat.pack", false);
        loader.ScanAndLoad();
        Assert.False(t.Repo.Mods.Get("cat.pack")!.IsEnabled);
        Assert.Empty(loader.Loaded);

        loader.Uninstall("cat.pack");
        Assert.Null(t.Repo.Mods.Get("cat.pack"));
        Assert.False(Directory.Exists(folder));
    }
}
