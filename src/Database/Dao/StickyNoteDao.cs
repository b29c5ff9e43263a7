/*
 * Create, update, delete and read operations for desktop sticky notes in sticky_notes. Create
 * inserts a visible empty note and returns it built from its inputs. Each update method changes
 * one aspect and refreshes updated_at. All reads go through Map, which appends a caller-supplied
 * WHERE/ORDER/LIMIT tail to a single column-aliased SELECT.
 */
using System.Collections.Generic;
using System.Linq;
using Dapper;

namespace ObviZo.Database.Dao;

public class StickyNoteDao
{
    private readonly Database _db;
    public StickyNoteDao(Database db) => _db = db;

    /// <summary>新建空标签，并返回完整行。</summary>
    public StickyNote Create(double posX, double posY, double width = 240, double height = 220)
    {
        var now = TimeUtils.NowIso();
        _db.Connection.Execute(@"
INSERT INTO sticky_notes (body, pos_x, pos_y, width, height, is_visible, created_at, updated_at)
VALUES ('', @X, @Y, @W, @H, 1, @T, @T)",
            new { X = posX, Y = posY, W = width, H = height, T = now });
        // last_insert_rowid() reports the last insert on this connection, so it must run on the
        // same connection right after the INSERT.
        var id = _db.Connection.ExecuteScalar<long>("SELECT last_insert_rowid()");
        // The returned note is built from the inputs rather than re-read. created_at and
        // updated_at share the same timestamp.
        return new StickyNote
        {
            Id = id, PosX = posX, PosY = posY, Width = width, Height = height,
            IsVisible = true, CreatedAt = now, UpdatedAt = now
        };
    }

    public void UpdateBody(long id, string body)
        => _db.Connection.Execute(
            "UPDATE sticky_notes SET body = @B, updated_at = @T WHERE id = @Id",
            new { B = body, T = TimeUtils.NowIso(), Id = id });

    public void UpdateBounds(long id, double x, double y, double width, double height)
        => _db.Connection.Execute(@"
UPDATE sticky_notes SET pos_x = @X, pos_y = @Y, width = @W, height = @H, updated_at = @T
WHERE id = @Id",
            new { X = x, Y = y, W = width, H = height, T = TimeUtils.NowIso(), Id = id });

    public void SetVisible(long id, bool visible)
        => _db.Connection.Execute(
            "UPDATE sticky_notes SET is_visible = @V, updated_at = @T WHERE id = @Id",
            new { V = visible ? 1 : 0, T = TimeUtils.NowIso(), Id = id });

    public void Delete(long id)
        => _db.Connection.Execute("DELETE FROM sticky_notes WHERE id = @Id", new { Id = id });

    /// <summary>
    /// No ORDER BY is needed because id selects at most one row.
    /// </summary>
    public StickyNote? Get(long id)
        => Map("WHERE id = @Id", new { Id = id }).FirstOrDefault();

    /// <summary>全部标签。</summary>
    public List<StickyNote> ListAll()
        => Map("ORDER BY updated_at DESC, id DESC");

    /// <summary>当前应该显示的标签。</summary>
    public List<StickyNote> ListVisible()
        => Map("WHERE is_visible = 1 ORDER BY updated_at DESC, id DESC");

    /// <summary>最近更新的一条。</summary>
    public StickyNote? GetMostRecent()
        => Map("ORDER BY updated_at DESC, id DESC LIMIT 1").FirstOrDefault();

    /// <summary>
    /// ExecuteScalar returns the single COUNT(*) value, which is 0 when there are no notes.
    /// </summary>
    public int Count()
        => _db.Connection.ExecuteScalar<int>("SELECT COUNT(*) FROM sticky_notes");

    private List<StickyNote> Map(string? tail = null, object? param = null)
    {
        var sql = @"
SELECT id AS Id, body AS Body, pos_x AS PosX, pos_y AS PosY,
       width AS Width, height AS Height, is_visible AS IsVisible,
       created_at AS CreatedAt, updated_at AS UpdatedAt
FROM sticky_notes";
        // The tail is raw SQL appended after a space, so callers pass it as a literal and put
        // values in param. A null tail lists every note in table order.
        if (tail != null) sql += " " + tail;
        return _db.Connection.Query<StickyNote>(sql, param).AsList();
    }
}
