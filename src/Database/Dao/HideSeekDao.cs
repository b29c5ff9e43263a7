/*
 * Stores elapsed times of hard-mode hide-and-seek wins and summarises them. RecordHardWin loads
 * all earlier times before inserting, so HideSeekScores.Evaluate compares the new time only
 * against previous runs. Ledger reports the run count, the best time and the fastest times in
 * ascending order.
 */
using ObviZo.Core;
using Dapper;

namespace ObviZo.Database.Dao;

public class HideSeekDao
{
    private readonly Database _db;

    public HideSeekDao(Database db) => _db = db;

    public HideSeekHardResult RecordHardWin(int elapsedSeconds)
    {
        var previous = AllTimes();
        var result = HideSeekScores.Evaluate(elapsedSeconds, previous);
        // Stores the ElapsedSeconds returned by Evaluate rather than the raw argument.
        _db.Connection.Execute(@"
INSERT INTO hide_seek_hard_runs (elapsed_seconds, played_at)
VALUES (@S, @T)", new { S = result.ElapsedSeconds, T = TimeUtils.NowIso() });
        return result;
    }

    public HideSeekHardLedger Ledger(int topCount = 10)
    {
        var all = AllTimes();
        // A negative topCount becomes 0, and the best time is null when no runs exist.
        var top = all.OrderBy(t => t).Take(Math.Max(0, topCount)).ToList();
        return new HideSeekHardLedger(all.Count, all.Count > 0 ? all.Min() : null, top);
    }

    public List<int> AllTimes()
    {
        return _db.Connection.Query<int>("SELECT elapsed_seconds FROM hide_seek_hard_runs").AsList();
    }
}
