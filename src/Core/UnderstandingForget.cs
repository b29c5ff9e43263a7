using ObviZo.Database;

namespace ObviZo.Core;

/// <summary>Product of the Forget action: the assistant stops being who the user had it be.</summary>
public static class UnderstandingForget
{
    /// <summary>
    /// Wipes the portrait, memory, care state and relationships, leaving journal pages intact.
    /// </summary>
    public static void Apply(Repo repo)
    {
        UserPortrait.Clear(repo.Settings);
        MemoryRuntime.Clear(repo);
        JournalCareStore.Clear(repo.Settings);
        repo.Relationships.ClearAll();
    }
}
