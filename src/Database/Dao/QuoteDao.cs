/*
 * Reads unlocked quotes from unlocked_quotes, newest unlock first, and counts them.
 */
using System.Collections.Generic;
using ObviZo.Database;
using Dapper;

namespace ObviZo.Database.Dao;

public class QuoteDao
{
    private readonly Database _db;
    public QuoteDao(Database db) => _db = db;

    public List<UnlockedQuote> GetAll(string? category = null)
    {
        // A null category returns every quote. Any non-null value, even an empty one, filters on
        // an exact category match.
        if (category != null)
            return _db.Connection.Query<UnlockedQuote>(@"
SELECT id AS Id, quote_text AS QuoteText, category AS Category,
       unlock_date AS UnlockDate, source_milestone_id AS SourceMilestoneId
FROM unlocked_quotes
WHERE category = @C
ORDER BY unlock_date DESC", new { C = category }).AsList();
        return _db.Connection.Query<UnlockedQuote>(@"
SELECT id AS Id, quote_text AS QuoteText, category AS Category,
       unlock_date AS UnlockDate, source_milestone_id AS SourceMilestoneId
FROM unlocked_quotes
ORDER BY unlock_date DESC").AsList();
    }

    /// <summary>
    /// COUNT(*) always yields one row, so this returns 0 for an empty table.
    /// </summary>
    public int Count()
        => _db.Connection.QueryFirstOrDefault<int>("SELECT COUNT(*) FROM unlocked_quotes");
}
