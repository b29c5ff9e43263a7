/*
 * Stores character dialogue lines and picks one at random by weight. AddIfNew and AddManyIfNew
 * skip rows whose source_id already exists. The Reconcile methods then push changed time period,
 * type, rank thresholds or text from the same input onto those existing rows. Lookups filter by
 * character, dialogue type, rank and affinity thresholds and time period, and CsvFilter adds a
 * source_id condition when I18n.CsvOnly is set. GetRandom widens its filters step by step before
 * handing the pool to RecentLinePicker.
 */
using Dapper;

namespace ObviZo.Database.Dao;

public class DialogueDao
{
    private readonly Database _db;
    /// <summary>
    /// One Random instance per DAO is reused for every weighted pick.
    /// </summary>
    private readonly Random _rng = new();

    public DialogueDao(Database db) => _db = db;

    public void Add(Dialogue d)
    {
        // Dapper binds the Dialogue's properties by name to the @ parameters.
        _db.Connection.Execute(@"
INSERT INTO dialogues (character_id, dialogue_type, text, min_rank, weight, time_period, min_affinity, source_id)
VALUES (@CharacterId, @DialogueType, @Text, @MinRank, @Weight, @TimePeriod, @MinAffinity, @SourceId)", d);
    }

    /// <summary>
    /// 以來源鍵做冪等匯入：只有 source_id 不重複時才寫入，重複啟動不會產生重複列。
    /// source_id 為空時退回無條件寫入。
    /// </summary>
    public bool AddIfNew(Dialogue d)
    {
        if (string.IsNullOrEmpty(d.SourceId))
        {
            Add(d);
            return true;
        }
        // Any existing row with the same source_id counts as a duplicate, whatever its character.
        var exists = _db.Connection.QueryFirstOrDefault<int>(
            "SELECT COUNT(*) FROM dialogues WHERE source_id = @S", new { S = d.SourceId }) > 0;
        if (exists) return false;
        Add(d);
        return true;
    }

    public void AddMany(IEnumerable<Dialogue> dialogues)
    {
        // Every insert runs inside one transaction opened on the shared Database, which is
        // committed after the loop.
        using var tx = _db.BeginTransaction();
        foreach (var d in dialogues) Add(d);
        tx.Commit();
    }

    /// <summary>批次冪等匯入，回傳實際寫入列數。</summary>
    public int AddManyIfNew(IEnumerable<Dialogue> dialogues)
    {
        // Counts only the rows AddIfNew actually wrote, so a rerun over the same input returns
        // just the number of items without a source_id.
        int added = 0;
        using var tx = _db.BeginTransaction();
        foreach (var d in dialogues)
            if (AddIfNew(d)) added++;
        tx.Commit();
        return added;
    }

    /// <summary>不限時間帶專屬句（time_period 為空）的反應候選台詞。</summary>
    public List<(string Text, int Weight)> GetReactionCandidates(string characterId, string dialogueType,
        int currentRank, int affinityLevel)
    {
        // Uses the same filter as the no-period branch of GetCandidates but returns the whole
        // weighted pool instead of one pick.
        return _db.Connection.Query<(string Text, int Weight)>(@"
SELECT text AS Text, weight AS Weight FROM dialogues
WHERE character_id = @C AND dialogue_type = @T AND min_rank <= @R
  AND time_period IS NULL AND min_affinity <= @A" + CsvFilter,
            new { C = characterId, T = dialogueType, R = currentRank, A = affinityLevel }).AsList();
    }

    /// <summary>
    /// 同一 CSV 行若將台詞改掛另一個時間帶欄位，舊內建庫已存在該列，
    /// AddIfNew 會略過，導致 time_period 無法與 CSV 同步。
    /// 對有 source_id 的列比對常規欄位並一次性 UPDATE。
    /// </summary>
    public int ReconcileTimePeriods(IEnumerable<Dialogue> dialogues)
    {
        int updated = 0;
        using var tx = _db.BeginTransaction();
        foreach (var d in dialogues)
        {
            // Items without a source_id cannot be matched to stored rows and are skipped.
            if (string.IsNullOrEmpty(d.SourceId)) continue;
            // IS NOT treats NULL as an ordinary value, so a period moving from NULL to a value, or
            // back, is updated. Rows that already match are neither changed nor counted.
            updated += _db.Connection.Execute(@"
UPDATE dialogues SET time_period = @TimePeriod
WHERE source_id = @SourceId AND time_period IS NOT @TimePeriod", d);
        }
        tx.Commit();
        return updated;
    }

    /// <summary>
    /// 已存在來源列對齊對話類型，
    /// 與 ReconcileTimePeriods 相同思路。
    /// </summary>
    public int ReconcileDialogueTypes(IEnumerable<Dialogue> dialogues)
    {
        int updated = 0;
        using var tx = _db.BeginTransaction();
        foreach (var d in dialogues)
        {
            if (string.IsNullOrEmpty(d.SourceId)) continue;
            updated += _db.Connection.Execute(@"
UPDATE dialogues SET dialogue_type = @DialogueType
WHERE source_id = @SourceId AND dialogue_type IS NOT @DialogueType", d);
        }
        tx.Commit();
        return updated;
    }

    /// <summary>
    /// 已存在來源列對齊 min_rank / min_affinity。
    /// </summary>
    public int ReconcileMinRanks(IEnumerable<Dialogue> dialogues)
    {
        int updated = 0;
        using var tx = _db.BeginTransaction();
        foreach (var d in dialogues)
        {
            if (string.IsNullOrEmpty(d.SourceId)) continue;
            // A row is updated when either threshold differs, and the return value counts rows
            // changed, not fields.
            updated += _db.Connection.Execute(@"
UPDATE dialogues SET min_rank = @MinRank, min_affinity = @MinAffinity
WHERE source_id = @SourceId AND (min_rank != @MinRank OR min_affinity != @MinAffinity)", d);
        }
        tx.Commit();
        return updated;
    }

    /// <summary>
    /// 已存在來源列比對本文（同一 source_id 的台詞改寫時，AddIfNew 不會更新舊庫）。
    /// </summary>
    public int ReconcileTexts(IEnumerable<Dialogue> dialogues)
    {
        int updated = 0;
        using var tx = _db.BeginTransaction();
        foreach (var d in dialogues)
        {
            if (string.IsNullOrEmpty(d.SourceId)) continue;
            // The return value counts only rows whose text actually differed from the input.
            updated += _db.Connection.Execute(@"
UPDATE dialogues SET text = @Text
WHERE source_id = @SourceId AND text IS NOT @Text", d);
        }
        tx.Commit();
        return updated;
    }

    /// <summary>
    /// 只取 min_rank 正好等於指定 Rank 的台詞，不限時間帶，依權重抽一句。
    /// </summary>
    public string? GetRandomExactRank(string characterId, string dialogueType, int exactRank, int affinityLevel = 0)
    {
        // Ignores time_period entirely, so lines tied to a period and lines with none compete
        // together.
        var rows = _db.Connection.Query<(string Text, int Weight)>(@"
SELECT text AS Text, weight AS Weight FROM dialogues
WHERE character_id = @C AND dialogue_type = @T AND min_rank = @R
  AND min_affinity <= @A" + CsvFilter,
            new { C = characterId, T = dialogueType, R = exactRank, A = affinityLevel }).AsList();
        if (rows.Count == 0) return null;

        // The roll falls in [0, total), and the first row whose running weight sum exceeds it
        // wins. With weights 3, 1, 2 (total 6), rolls 0–2 pick the first row, 3 the second, and
        // 4–5 the third. If every weight is 0, Next(0) yields 0, no row passes, and the last row
        // is returned.
        int total = rows.Sum(r => r.Weight);
        int roll = _rng.Next(total);
        int acc = 0;
        foreach (var r in rows)
        {
            acc += r.Weight;
            if (roll < acc) return r.Text;
        }
        return rows[^1].Text;
    }

    /// <summary>
    /// 不限時間帶：min_rank 不高於當前 Rank 的台詞全部參與抽選。
    /// </summary>
    public string? GetRandomAnyPeriod(string characterId, string dialogueType, int currentRank, int affinityLevel = 0)
    {
        // Uses the same weighted pick as GetRandomExactRank, but any min_rank up to the current
        // rank qualifies, again across all time periods.
        var rows = _db.Connection.Query<(string Text, int Weight)>(@"
SELECT text AS Text, weight AS Weight FROM dialogues
WHERE character_id = @C AND dialogue_type = @T AND min_rank <= @R
  AND min_affinity <= @A" + CsvFilter,
            new { C = characterId, T = dialogueType, R = currentRank, A = affinityLevel }).AsList();
        if (rows.Count == 0) return null;

        int total = rows.Sum(r => r.Weight);
        int roll = _rng.Next(total);
        int acc = 0;
        foreach (var r in rows)
        {
            acc += r.Weight;
            if (roll < acc) return r.Text;
        }
        return rows[^1].Text;
    }

    /// <param name="exclude">排除最近用過的台詞</param>
    /// <param name="fallbackWithoutPeriod">
    /// 專屬時間帶句抽不出時,退到同一句型但不限時間帶的句子,而不是直接回 null。
    /// 想嚴格只要指定時段就傳 false。
    /// </param>
    public string? GetRandom(string characterId, string dialogueType, int currentRank, string? timePeriod = null,
                             int affinityLevel = 0, bool fallbackWithoutPeriod = true,
                             IReadOnlyCollection<string>? exclude = null)
    {
        // Fallback order: the requested period at the given affinity, then no-period lines at that
        // affinity, then the requested period with the affinity threshold at 0, then no-period
        // lines at 0. Each step runs only while the pool is still empty. With
        // fallbackWithoutPeriod false, only the affinity step applies.
        var candidates = GetCandidates(characterId, dialogueType, currentRank, timePeriod, affinityLevel);

        if (candidates.Count == 0 && timePeriod != null && fallbackWithoutPeriod)
            candidates = GetCandidates(characterId, dialogueType, currentRank, null, affinityLevel);

        // 好感度太低篩光候選 → 退回「無好感度門檻」再撈一次
        if (candidates.Count == 0 && affinityLevel > 0)
            candidates = GetCandidates(characterId, dialogueType, currentRank, timePeriod, 0);

        if (candidates.Count == 0 && fallbackWithoutPeriod)
            candidates = GetCandidates(characterId, dialogueType, currentRank, null, 0);

        // 去重:排除近期用過的句子
        if (exclude != null && exclude.Count > 0)
            candidates = Core.RecentLinePicker.WithoutRecent(candidates, exclude);

        return Core.RecentLinePicker.WeightedPick(candidates, _rng);
    }

    private List<(string Text, int Weight)> GetCandidates(string characterId, string dialogueType,
        int currentRank, string? timePeriod, int affinityLevel)
    {
        // A null timePeriod selects only rows whose time_period is NULL, not every period. An =
        // comparison cannot match NULL, which is why there are two queries.
        return timePeriod != null
            ? _db.Connection.Query<(string Text, int Weight)>(@"
SELECT text AS Text, weight AS Weight FROM dialogues
WHERE character_id = @C AND dialogue_type = @T AND min_rank <= @R
  AND time_period = @TP AND min_affinity <= @A" + CsvFilter,
                new { C = characterId, T = dialogueType, R = currentRank, TP = timePeriod, A = affinityLevel }).AsList()
            : _db.Connection.Query<(string Text, int Weight)>(@"
SELECT text AS Text, weight AS Weight FROM dialogues
WHERE character_id = @C AND dialogue_type = @T AND min_rank <= @R
  AND time_period IS NULL AND min_affinity <= @A" + CsvFilter,
                new { C = characterId, T = dialogueType, R = currentRank, A = affinityLevel }).AsList();
    }

    /// <summary>
    /// 僅 CSV 模式時，只讓匯入過的列(source_id 非空)參與 SQL 撈句。
    /// </summary>
    private static string CsvFilter =>
        Core.I18n.CsvOnly ? " AND source_id IS NOT NULL" : "";

    /// <summary>
    /// Counts all of the character's lines, ignoring CsvFilter and every threshold.
    /// </summary>
    public int CountFor(string characterId) => _db.Connection.QueryFirstOrDefault<int>(
        "SELECT COUNT(*) FROM dialogues WHERE character_id = @C", new { C = characterId });

    /// <summary>刪除某角色的全部台詞</summary>
    public void DeleteFor(string characterId) => _db.Connection.Execute(
        "DELETE FROM dialogues WHERE character_id = @C", new { C = characterId });
}
