/*
 * Manages per-character story nodes in story_nodes. Upsert merges in content, alone or inside a
 * transaction via UpsertMany, without touching unlock state. CheckAndUnlock finds the first locked
 * node whose day and affinity thresholds are met, in act then node_index order, marks it unlocked
 * with the current time and returns it. UnlockAllDue repeats that until nothing qualifies or 40
 * nodes have been unlocked. GetUnlocked and CountFor read the results.
 */
using System.Collections.Generic;
using ObviZo.Database;
using Dapper;

namespace ObviZo.Database.Dao;

public class StoryDao
{
    private readonly Database _db;
    public StoryDao(Database db) => _db = db;

    /// <summary>
    /// 合并剧情节点: 已有 (character_id, act, node_index) 时只更新内容字段,
    /// 解锁状态不动 —— 防止已解锁的进度被刷掉.
    /// </summary>
    public void Upsert(StoryNode node)
        => _db.Connection.Execute(@"
INSERT INTO story_nodes
  (character_id, act, node_index, title, content, min_day, min_affinity, is_unlocked, unlocked_date)
VALUES
  (@CharacterId, @Act, @NodeIndex, @Title, @Content, @MinDay, @MinAffinity, @IsUnlockedInt, @UnlockedDate)
ON CONFLICT(character_id, act, node_index) DO UPDATE SET
  title=excluded.title, content=excluded.content,
  min_day=excluded.min_day, min_affinity=excluded.min_affinity",
            new{ node.CharacterId, node.Act, node.NodeIndex, node.Title, node.Content,
                 node.MinDay, node.MinAffinity, IsUnlockedInt = node.IsUnlocked==true?1:0,
                 node.UnlockedDate });

    public void UpsertMany(IEnumerable<StoryNode> nodes)
    {
        // The transaction is committed only after every node is written. If an Upsert throws,
        // disposal ends the transaction without Commit.
        using var tx = _db.BeginTransaction();
        foreach (var n in nodes) Upsert(n);
        tx.Commit();
    }

    /// <summary>
    /// 检查是否有未解锁的、已满足条件的节点; 解锁并返回首个(单条列表), 没有就空列表.
    /// </summary>
    public List<StoryNode> CheckAndUnlock(
        string characterId, int daysSinceInstall, int affinityLevel)
    {
        var rows = _db.Connection.Query<StoryNode>(@"
SELECT id AS Id, character_id AS CharacterId, act AS Act, node_index AS NodeIndex,
       title AS Title, content AS Content, min_day AS MinDay, min_affinity AS MinAffinity,
       is_unlocked AS IsUnlocked, unlocked_date AS UnlockedDate
FROM story_nodes
WHERE character_id = @C AND is_unlocked = 0
  AND min_day <= @D AND min_affinity <= @A
ORDER BY act, node_index
LIMIT 1",
            new { C = characterId, D = daysSinceInstall, A = affinityLevel }).AsList();

        // Returns the empty list itself, so callers can test Count without a null check.
        if (rows.Count == 0) return rows;

        var now = TimeUtils.NowIso();
        // The query's LIMIT 1 means this loop updates at most one node. The returned object is
        // patched to match the row instead of being re-read.
        foreach (var n in rows)
        {
            _db.Connection.Execute(
                "UPDATE story_nodes SET is_unlocked = 1, unlocked_date = @D WHERE id = @Id",
                new { D = now, Id = n.Id });
            n.IsUnlocked = true;
            n.UnlockedDate = now;
        }
        return rows;
    }

    /// <summary>
    /// 逐条解锁所有已满足条件的节点, 最多循环 40 次.
    /// </summary>
    public List<StoryNode> UnlockAllDue(string characterId, int daysSinceInstall, int affinityLevel)
    {
        var all = new List<StoryNode>();
        const int hardCap = 40;
        // Each pass unlocks one node: three due nodes take three passes, and the fourth pass finds
        // none and breaks. The cap limits the result to 40 nodes per call.
        for (int i = 0; i < hardCap; i++)
        {
            var u = CheckAndUnlock(characterId, daysSinceInstall, affinityLevel);
            if (u.Count == 0) break;
            all.AddRange(u);
        }
        return all;
    }

    public List<StoryNode> GetUnlocked(string characterId)
        => _db.Connection.Query<StoryNode>(@"
SELECT id AS Id, character_id AS CharacterId, act AS Act, node_index AS NodeIndex,
       title AS Title, content AS Content, min_day AS MinDay, min_affinity AS MinAffinity,
       is_unlocked AS IsUnlocked, unlocked_date AS UnlockedDate
FROM story_nodes
WHERE character_id = @C AND is_unlocked = 1
ORDER BY act, node_index",
            new { C = characterId }).AsList();

    public int CountFor(string characterId)
        => _db.Connection.QueryFirstOrDefault<int>(
            "SELECT COUNT(*) FROM story_nodes WHERE character_id = @C", new { C = characterId });
}
