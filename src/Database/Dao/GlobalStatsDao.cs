/*
 * Keeps program-wide totals in a single global_stats row with id 1. Get creates that row on
 * demand, with zero totals and the current time as install date, and then reads it.
 */
using Dapper;

namespace ObviZo.Database.Dao;

public class GlobalStatsDao
{
    private readonly Database _db;

    public GlobalStatsDao(Database db) => _db = db;

    public void InitIfMissing()
    {
        var exists = _db.Connection.QueryFirstOrDefault<int?>("SELECT 1 FROM global_stats WHERE id = 1");
        if (exists == null)
        {
            _db.Connection.Execute(@"
INSERT INTO global_stats (id, total_merit, total_runtime_seconds, install_date)
VALUES (1, 0, 0, @D)", new { D = TimeUtils.NowIso() });
        }
    }

    public GlobalStats Get()
    {
        // Ensures the row exists, because QueryFirst throws when the result is empty.
        InitIfMissing();
        return _db.Connection.QueryFirst<GlobalStats>(@"
SELECT total_merit AS TotalMerit,
       total_runtime_seconds AS TotalRuntimeSeconds,
       install_date AS InstallDate,
       last_active_character AS LastActiveCharacter
FROM global_stats WHERE id = 1");
    }

    public void AddRuntime(int seconds)
    {
        // Adds to the stored total in SQL and touches only row 1. Get or InitIfMissing must have
        // created that row for the seconds to be kept.
        _db.Connection.Execute(
            "UPDATE global_stats SET total_runtime_seconds = total_runtime_seconds + @S WHERE id = 1",
            new { S = seconds });
    }
}
