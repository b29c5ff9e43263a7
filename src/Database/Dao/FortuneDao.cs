/*
 * Records the dates on which a fortune was read, one row per date string. MarkRead inserts a date
 * or refreshes its read time, so repeated reads on one date still count once in TotalRead.
 */
using Dapper;

namespace ObviZo.Database.Dao;

public class FortuneDao
{
    private readonly Database _db;

    public FortuneDao(Database db) => _db = db;

    public bool WasRead(string date)
    {
        // Selecting a constant 1 into a nullable int makes a missing row yield null rather than 0.
        return _db.Connection.QueryFirstOrDefault<int?>(
            "SELECT 1 FROM fortune_reads WHERE date = @D", new { D = date }) != null;
    }

    public void MarkRead(string date)
    {
        _db.Connection.Execute(@"
INSERT INTO fortune_reads (date, read_at) VALUES (@D, @T)
ON CONFLICT(date) DO UPDATE SET read_at = excluded.read_at",
            new { D = date, T = TimeUtils.NowIso() });
    }

    public int TotalRead() => _db.Connection.QueryFirstOrDefault<int?>(
        "SELECT COUNT(*) FROM fortune_reads") ?? 0;

    /// <summary>
    /// Dates sort as strings, which matches chronological order only for a fixed-width format. A
    /// limit below 1 is raised to 1.
    /// </summary>
    public List<string> RecentDates(int limit = 30) => _db.Connection.Query<string>(
        "SELECT date FROM fortune_reads ORDER BY date DESC LIMIT @N", new { N = Math.Max(1, limit) }).AsList();

    public void Clear()
    {
        _db.Connection.Execute("DELETE FROM fortune_reads");
    }
}
