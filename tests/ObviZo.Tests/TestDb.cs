using ObviZo.Database;

namespace ObviZo.Tests;

/// <summary>A fresh database in a temp file, opened, migrated and seeded as the program's start does.</summary>
public sealed class TestDb : IDisposable
{
    public string Dir { get; } = Path.Combine(Path.GetTempPath(), "obvizo-test-" + Guid.NewGuid().ToString("N"));
    public Database.Database Db { get; }
    public Repo Repo { get; }

    public TestDb()
    {
        Directory.CreateDirectory(Dir);
        Db = new Database.Database(Path.Combine(Dir, "obvizo.db"));
        Db.InitSchema();
        Repo = new Repo(Db);
        Seed.SeedAll(Repo, force: false);
    }

    /// <summary>The folder that holds ObviZo.slnx, found by walking up from the test build.</summary>
    public static string RepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ObviZo.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>The repository's src/Assets.</summary>
    public static string ShippedAssets() => Path.Combine(RepoRoot(), "src", "Assets");

    public void Dispose()
    {
        Db.Dispose();
        try { Directory.Delete(Dir, true); } catch { }
    }
}
