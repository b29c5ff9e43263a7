using System.Text;
using ObviZo.Database;

namespace ObviZo.Core;

/// <summary>
/// Compact summary of what's on her desk, for one provider send. Titles and
/// note first lines only — enough to know what she was looking at, small
/// enough that it doesn't compete with the actual letter.
/// </summary>
public static class LocalDesk
{
    /// <summary>
    /// Caps keep the desk summary small: at most 8 tasks and 5 notes of 60 characters each.
    /// </summary>
    public const int MaxNotes = 5;
    public const int MaxTasks = 8;
    public const int Clip = 60;

    public static string Format(Repo repo)
    {
        var tasks = new List<string>();
        foreach (var t in repo.Tasks.ListAll())
        {
            // Done and blank tasks never count toward MaxTasks.
            if (t.IsDone || string.IsNullOrWhiteSpace(t.Title)) continue;
            // Secret-looking titles are skipped before clipping, so a clip can't cut a secret into
            // something that passes.
            if (MemoryPlanner.LooksSecret(t.Title)) continue;
            tasks.Add(ClipTo(t.Title.Trim()));
            if (tasks.Count >= MaxTasks) break;
        }

        var notes = new List<string>();
        foreach (var n in repo.Notes.ListVisible())
        {
            var first = FirstLine(n.Body);
            // A note whose first line is blank or secret is dropped whole; later lines are never
            // considered in its place.
            if (first.Length == 0 || MemoryPlanner.LooksSecret(first)) continue;
            notes.Add(ClipTo(first));
            if (notes.Count >= MaxNotes) break;
        }

        var sb = new StringBuilder();
        sb.Append("【桌面上写过的】");
        // The header is always sent, with an explicit empty line so the prompt still states the
        // desk is empty.
        if (tasks.Count == 0 && notes.Count == 0)
        {
            sb.Append("\n便签和今日这次是空的。");
            return sb.ToString();
        }
        if (tasks.Count > 0)
            sb.Append("\n今日未完成：").Append(string.Join("、", tasks));
        if (notes.Count > 0)
            sb.Append("\n便签：").Append(string.Join("、", notes));
        return sb.ToString();
    }

    private static string FirstLine(string body)
    {
        // First line only, trimmed. Lists past the first line
        // stay on the desk and don't go in the prompt.
        var t = (body ?? "").Replace("\r", "").Trim();
        var nl = t.IndexOf('\n');
        if (nl >= 0) t = t[..nl].Trim();
        return t;
    }

    /// <summary>
    /// A 61-character title becomes its first 60 characters plus "…".
    /// </summary>
    private static string ClipTo(string text) =>
        text.Length > Clip ? text[..Clip] + "…" : text;
}
