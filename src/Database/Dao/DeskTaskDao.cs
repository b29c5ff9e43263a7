/*
 * Stores desk to-do items. Add inserts a task and returns it with its new rowid, and SetDone
 * toggles completion together with its timestamp. ListAll returns every task with open ones first,
 * then orders by due date and id.
 */
using Dapper;

namespace ObviZo.Database.Dao;

public class DeskTaskDao
{
    private readonly Database _db;

    public DeskTaskDao(Database db) => _db = db;

    public DeskTask Add(string title, string dueDate)
    {
        // The trimmed title is both stored and returned, so the returned object matches the row.
        title = title.Trim();
        var now = TimeUtils.NowIso();
        _db.Connection.Execute(@"
INSERT INTO desk_tasks (title, due_date, is_done, created_at)
VALUES (@Title, @Due, 0, @T)",
            new { Title = title, Due = dueDate, T = now });
        var id = _db.Connection.ExecuteScalar<long>("SELECT last_insert_rowid()");
        // Built from the values just written rather than reread from the table.
        return new DeskTask { Id = id, Title = title, DueDate = dueDate, CreatedAt = now };
    }

    public void SetDone(long id, bool done)
    {
        // Clearing done also sets done_at to NULL, and marking a task done again restamps it.
        _db.Connection.Execute(@"
UPDATE desk_tasks SET is_done = @D, done_at = @DoneAt WHERE id = @Id",
            new
            {
                D = done ? 1 : 0,
                DoneAt = done ? TimeUtils.NowIso() : null,
                Id = id
            });
    }

    public void Delete(long id)
    {
        _db.Connection.Execute("DELETE FROM desk_tasks WHERE id = @Id", new { Id = id });
    }

    public List<DeskTask> ListAll()
    {
        return _db.Connection.Query<DeskTask>(@"
SELECT id AS Id, title AS Title, due_date AS DueDate, is_done AS IsDone,
       created_at AS CreatedAt, done_at AS DoneAt
FROM desk_tasks
ORDER BY is_done, due_date, id").AsList();
    }
}
