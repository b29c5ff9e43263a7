/*
 * Stores per-character rank tables keyed by (character_id, rank_level). It resolves a merit total
 * to the highest rank level whose threshold that total meets.
 */
using System.Collections.Generic;
using ObviZo.Database;
using Dapper;

namespace ObviZo.Database.Dao;

public class RankDao
{
    private readonly Database _db;
    public RankDao(Database db) => _db = db;

    /// <summary>
    /// Keyed on the (character_id, rank_level) pair, so rewriting a rank replaces its name,
    /// threshold and description without creating a duplicate row.
    /// </summary>
    public void Upsert(CharacterRank r)
        => _db.Connection.Execute(@"
INSERT INTO character_ranks
  (character_id, rank_level, rank_name, required_merit, appearance_desc)
VALUES
  (@CharacterId, @RankLevel, @RankName, @RequiredMerit, @AppearanceDesc)
ON CONFLICT(character_id, rank_level) DO UPDATE SET
  rank_name=excluded.rank_name,
  required_merit=excluded.required_merit,
  appearance_desc=excluded.appearance_desc",
            new { r.CharacterId, r.RankLevel, r.RankName, r.RequiredMerit, r.AppearanceDesc });

    public List<CharacterRank> GetAllFor(string characterId)
        => _db.Connection.Query<CharacterRank>(@"
SELECT id AS Id, character_id AS CharacterId, rank_level AS RankLevel,
       rank_name AS RankName, required_merit AS RequiredMerit,
       appearance_desc AS AppearanceDesc
FROM character_ranks
WHERE character_id = @Id
ORDER BY rank_level",
            new { Id = characterId }).AsList();

    public CharacterRank? GetRank(string characterId, int rankLevel)
        => _db.Connection.QueryFirstOrDefault<CharacterRank>(@"
SELECT id AS Id, character_id AS CharacterId, rank_level AS RankLevel,
       rank_name AS RankName, required_merit AS RequiredMerit,
       appearance_desc AS AppearanceDesc
FROM character_ranks
WHERE character_id = @Id AND rank_level = @Level",
            new { Id = characterId, Level = rankLevel });

    /// <summary>
    /// Picks the highest rank_level whose required_merit is at or below the total. With levels 1, 2
    /// and 3 needing 0, 100 and 300, a total of 150 gives 2. When no rank qualifies, or the
    /// character has no ranks, MAX yields NULL and the method returns 0.
    /// </summary>
    public int CalculateRank(string characterId, double totalMerit)
    {
        var lvl = _db.Connection.QueryFirstOrDefault<long?>(@"
SELECT MAX(rank_level) FROM character_ranks
WHERE character_id = @Id AND required_merit <= @Total",
            new { Id = characterId, Total = totalMerit });
        return (int)(lvl ?? 0L);
    }
}
