/*
 * Tracks one relationship_state row per character. Get supplies a blank default when no row
 * exists, Reject and Accept upsert the stage, rejection count and confession fields, and ResetAll
 * deletes every row.
 */
using Dapper;

namespace ObviZo.Database.Dao;

public sealed class RelationshipRow
{
    public string CharacterId { get; set; } = "";
    public int Stage { get; set; }
    public int RejectCount { get; set; }
    public string? LastConfession { get; set; }
    public string? CommittedAt { get; set; }
    public string UpdatedAt { get; set; } = "";
}

public class RelationshipDao
{
    private readonly Database _db;
    public RelationshipDao(Database db) => _db = db;

    /// <summary>
    /// Never returns null. A character with no stored row gets a fresh object with Stage and
    /// RejectCount at 0 and an empty UpdatedAt, and that object is not written back.
    /// </summary>
    public RelationshipRow Get(string characterId)
    {
        var r = _db.Connection.QueryFirstOrDefault<RelationshipRow>(@"
SELECT character_id AS CharacterId, stage AS Stage, reject_count AS RejectCount,
       last_confession AS LastConfession, committed_at AS CommittedAt,
       updated_at AS UpdatedAt
FROM relationship_state WHERE character_id = @Id",
            new { Id = characterId });
        return r ?? new RelationshipRow { CharacterId = characterId };
    }

    /// <summary>
    /// The caller supplies the new stage and count. committed_at is set to NULL only on the first
    /// insert; an existing row keeps its committed_at.
    /// </summary>
    public void Reject(string characterId, int rejectCount, int stage, string lastConfession)
        => _db.Connection.Execute(@"
INSERT INTO relationship_state
  (character_id, stage, reject_count, last_confession, committed_at, updated_at)
VALUES (@Id, @Stage, @Count, @Day, NULL, @Now)
ON CONFLICT(character_id) DO UPDATE SET
  stage = excluded.stage,
  reject_count = excluded.reject_count,
  last_confession = excluded.last_confession,
  updated_at = excluded.updated_at",
            new { Id = characterId, Stage = stage, Count = rejectCount,
                  Day = lastConfession, Now = TimeUtils.NowIso() });

    public void Accept(string characterId, string lastConfession, string committedAt)
    {
        // The current count is read first so that a first-time insert carries it over. On
        // conflict, reject_count is left untouched, and stage is forced to 3 in both branches.
        var cur = Get(characterId);
        _db.Connection.Execute(@"
INSERT INTO relationship_state
  (character_id, stage, reject_count, last_confession, committed_at, updated_at)
VALUES (@Id, 3, @Count, @Day, @At, @Now)
ON CONFLICT(character_id) DO UPDATE SET
  stage = 3,
  last_confession = excluded.last_confession,
  committed_at = excluded.committed_at,
  updated_at = excluded.updated_at",
            new { Id = characterId, Count = cur.RejectCount,
                  Day = lastConfession, At = committedAt,
                  Now = TimeUtils.NowIso() });
    }

    public void ResetAll() => _db.Connection.Execute("DELETE FROM relationship_state");

    public void ClearAll() => ResetAll();
}
