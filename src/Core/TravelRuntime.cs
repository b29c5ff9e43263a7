using ObviZo.Database;
using ObviZo.Database.Dao;

namespace ObviZo.Core;

public static class TravelRuntime
{
    public const string SettingsKey = "travel_json";
    /// <summary>
    /// Serializes read-modify-write of the saved snapshot across threads.
    /// </summary>
    public static readonly SemaphoreSlim Gate = new(1, 1);

    public static TravelSnapshot Load(Repo repo)
        => TravelPlanner.FromJson(repo.Settings.Get(SettingsKey), TimeUtils.Today());

    public static void Save(Repo repo, TravelSnapshot s)
        => repo.Settings.Set(SettingsKey, TravelPlanner.ToJson(s));

    /// <summary>Pick one curated letter for a destination; not the same text as last time.</summary>
    public static string PickLetter(Repo repo, string dest, string lastText)
    {
        var type = TravelPlanner.DialogueType(dest);
        var pool = repo.Dialogues.GetReactionCandidates("loli", type, 9, 99);
        if (pool.Count == 0) return "小满在路上。信还没写完。";
        // Avoids repeating the previous text; if the pool holds only that text, it is reused.
        var texts = pool.Select(r => r.Text).Where(t => t != lastText).ToList();
        if (texts.Count == 0) texts = pool.Select(r => r.Text).ToList();
        return texts[Random.Shared.Next(texts.Count)];
    }

    public static bool LooksBroken(string text)
    {
        if (string.IsNullOrWhiteSpace(text)) return true;
        if (text.Contains('�') || text.Contains("锟斤拷")) return true;
        // Protocol mojibake often has almost no CJK.
        var cjk = 0;
        foreach (var ch in text)
            if (ch is >= '\u4E00' and <= '\u9FFF') cjk++;
        // Texts of 16 chars or more with fewer than four CJK ideographs count as broken, so a long
        // all-English letter is treated as unreadable here.
        return text.Length >= 16 && cjk < 4;
    }

    public static bool IsAiLetter(string lastId) => lastId != null && lastId.StartsWith("ai:", StringComparison.Ordinal);

    /// <summary>Auto-repair only curated compose templates, not AI letters saved in the card.</summary>
    public static bool IsUnreadable(string letter, string lastId)
    {
        // Curated letters use the CJK-density check; AI letters, which may be in English, are
        // judged broken only on replacement chars or when they contain CJK and still fail it.
        if (!IsAiLetter(lastId)) return LooksBroken(letter);
        if (string.IsNullOrWhiteSpace(letter)) return true;
        if (letter.Contains('�') || letter.Contains("锟斤拷")) return true;
        var cjk = 0;
        foreach (var ch in letter)
            if (ch is >= '\u4E00' and <= '\u9FFF') cjk++;
        return cjk >= 4 && LooksBroken(letter);
    }

    /// <summary>Back home with an unreadable saved line: draw a new one. AI letters keep their text.</summary>
    public static string EnsureReadable(Repo repo, TravelSnapshot snap)
    {
        if (!IsUnreadable(snap.Letter, snap.LastId)) return snap.Letter;
        // Passes the letter id as the text to avoid, so the comparison does not match the old
        // letter text.
        return PickLetter(repo, snap.Dest, snap.LastId);
    }

    /// <summary>
    /// Background AI letter: only while the fox is still on the road or her letter is waiting.
    /// </summary>
    public static bool SetLetterIfUnread(Repo repo, string letter, string letterId)
    {
        // Blocking wait; calling this on a thread that already holds Gate would deadlock.
        Gate.Wait();
        try
        {
            var snap = Load(repo);
            // Once the letter is dismissed or a new day starts, a late AI reply is discarded.
            if (snap.Phase is not (TravelPhase.Away or TravelPhase.Letter))
                return false;
            // Prefix added only once so ids never become "ai:ai:".
            var id = IsAiLetter(letterId) ? letterId : "ai:" + letterId;
            Save(repo, snap with { Letter = letter, LastId = id });
            return true;
        }
        finally
        {
            Gate.Release();
        }
    }
}
