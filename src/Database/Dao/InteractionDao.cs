/*
 * Records per-character interaction events in interaction_events and caps each character at the
 * newest KeepPerCharacter rows. Add inserts a row stamped with the current time and then trims
 * that character's older rows. HasToday, Count and List only read. HasToday matches a day against
 * the start of created_at, so it relies on created_at beginning with the local yyyy-MM-dd date.
 */
namespace ObviZo.Database.Dao;

using Dapper;
using System.Collections.Generic;

/// <summary>
/// 「他記得」是 DB 的紀錄。上限 200 條每實體
/// — 滿了丟最舊, 永不刪角色、不靠遺忘壓容量。
/// </summary>
public class InteractionDao
{
    public const int KeepPerCharacter = 200;

    private readonly Database _db;
    public InteractionDao(Database db) => _db = db;

    public void Add(string characterId, string eventType, string summary)
    {
        _db.Connection.Execute(@"
INSERT INTO interaction_events (character_id, event_type, summary, created_at)
VALUES (@Id, @Type, @Summary, @At)",
            new
            {
                Id = characterId,
                Type = eventType,
                Summary = summary,
                At = TimeUtils.NowIso()
            });
        // Trimming right after each insert keeps the cap exact. With 200 rows stored, the 201st
        // insert leaves 201, and Trim deletes the one with the smallest id.
        Trim(characterId);
    }

    // 這角色在 day(本地 yyyy-MM-dd，比對 created_at 前綴)做過沒。
    public bool HasToday(string characterId, string eventType, string day) =>
        _db.Connection.QueryFirstOrDefault<int?>(@"
SELECT 1 FROM interaction_events
WHERE character_id = @Id AND event_type = @Type AND created_at LIKE @Day
LIMIT 1",
            new { Id = characterId, Type = eventType, Day = day + "%" }) != null;

    public int Count(string characterId) =>
        _db.Connection.QueryFirstOrDefault<int?>(
            "SELECT COUNT(*) FROM interaction_events WHERE character_id = @Id",
            new { Id = characterId }) ?? 0;

    // 舊到新 — 記憶按時間說。
    public List<InteractionEvent> List(string characterId) => _db.Connection.Query<InteractionEvent>(@"
SELECT id AS Id, character_id AS CharacterId, event_type AS EventType,
       summary AS Summary, created_at AS CreatedAt
FROM interaction_events
WHERE character_id = @Id
ORDER BY id ASC",
        new { Id = characterId }).AsList();

    /// <summary>
    /// Keeps the rows whose ids are among this character's KeepPerCharacter highest and deletes the
    /// rest, so "oldest" means lowest id, not earliest created_at. Other characters' rows are not
    /// touched.
    /// </summary>
    private void Trim(string characterId) => _db.Connection.Execute(@"
DELETE FROM interaction_events
WHERE character_id = @Id
  AND id NOT IN (
    SELECT id FROM interaction_events
    WHERE character_id = @Id
    ORDER BY id DESC
    LIMIT @Keep
  )",
        new { Id = characterId, Keep = KeepPerCharacter });
}
