using System.Collections.Generic;
using System.Data;
using ObviZo.Core;
using Dapper;

namespace ObviZo.Database.Dao;

/// <summary>Milestone storage and unlocking per character.</summary>
public class MilestoneDao
{
    private readonly Database _db;

    public MilestoneDao(Database db)
    {
        _db = db;
    }

    public long Add(Milestone m)
    {
        return Insert(m, null);
    }

    private long Insert(Milestone m, IDbTransaction? tx)
    {
        return _db.Connection.QueryFirstOrDefault<long>(@"
INSERT INTO milestones
  (character_id, threshold, reward_text, reward_category, is_reached, reached_date)
VALUES (@CharacterId, @Threshold, @RewardText, @RewardCategory, @IsReachedInt, @ReachedDate);
SELECT last_insert_rowid();", new
        {
            m.CharacterId,
            m.Threshold,
            m.RewardText,
            m.RewardCategory,
            IsReachedInt = m.IsReached ? 1 : 0,
            m.ReachedDate,
        }, transaction: tx);
    }

    public void AddMany(IEnumerable<Milestone> milestones)
    {
        // The transaction is disposed without commit if any insert throws, so either all
        // milestones are added or none.
        using var tx = _db.BeginTransaction();
        foreach (var m in milestones) Insert(m, tx);
        tx.Commit();
    }

    /// <summary>
    /// Every milestone with threshold <= total, unreached,
    /// for the character; marks reached and grants each an unlocked_quotes row.
    /// Returns the newly unlocked milestones.
    /// </summary>
    public List<Milestone> CheckAndUnlock(string characterId, double totalMerit)
    {
        // The pending list is read outside the transaction, so two concurrent calls for the same
        // character can both see the same unreached milestones; the update below re-checks
        // is_reached, so only one of them grants each.
        var pending = _db.Connection.Query<Milestone>(@"
SELECT id AS Id, character_id AS CharacterId, threshold AS Threshold,
       reward_text AS RewardText, reward_category AS RewardCategory,
       is_reached AS IsReached, reached_date AS ReachedDate
FROM milestones
WHERE character_id = @C AND is_reached = 0 AND threshold <= @T",
            new { C = characterId, T = totalMerit }).AsList();
        // With nothing pending, the empty list is returned and no transaction is opened.
        if (pending.Count == 0) return pending;

        // Unlike AddMany, a failure here disposes the transaction without commit, so no milestone
        // is marked reached without its quote.
        var tx = _db.BeginTransaction();
        try
        {
            // All milestones unlocked by one call share the same reached and unlock timestamp.
            var now = TimeUtils.NowIso();
            var unlocked = new List<Milestone>();
            foreach (var m in pending)
            {
                var changed = _db.Connection.Execute(
                    "UPDATE milestones SET is_reached = 1, reached_date = @D WHERE id = @Id AND is_reached = 0",
                    new { D = now, Id = m.Id }, transaction: tx);
                if (changed == 0) continue;
                unlocked.Add(m);
                _db.Connection.Execute(@"
INSERT INTO unlocked_quotes (quote_text, category, unlock_date, source_milestone_id)
VALUES (@Text, @Cat, @Date, @MId)", new
                {
                    Text = m.RewardText,
                    Cat = m.RewardCategory,
                    Date = now,
                    MId = m.Id,
                }, transaction: tx);
            }
            tx.Commit();
            return unlocked;
        }
        finally { tx.Dispose(); }
    }

    /// <summary>Deletes the character's milestones; the quotes they unlocked stay, no longer linked to one.</summary>
    public void DeleteFor(string characterId) => _db.Connection.Execute(@"
UPDATE unlocked_quotes SET source_milestone_id = NULL
WHERE source_milestone_id IN (SELECT id FROM milestones WHERE character_id = @C);
DELETE FROM milestones WHERE character_id = @C", new { C = characterId });

    public List<Milestone> GetAllFor(string characterId)
    {
        return _db.Connection.Query<Milestone>(@"
SELECT id AS Id, character_id AS CharacterId, threshold AS Threshold,
       reward_text AS RewardText, reward_category AS RewardCategory,
       is_reached AS IsReached, reached_date AS ReachedDate
FROM milestones
WHERE character_id = @C
ORDER BY threshold", new { C = characterId }).AsList();
    }
}
