/*
 * Appends and reads chat messages, optionally scoped to one character. GetRecent, Count and Clear
 * build the same optional filter: a null characterId drops the WHERE clause and covers every
 * message, while a value restricts the query to that character's rows.
 */
using Dapper;

namespace ObviZo.Database.Dao;

public class ChatDao
{
    private readonly Database _db;

    public ChatDao(Database db) => _db = db;

    public long Add(string role, string content, string? characterId = null)
    {
        _db.Connection.Execute(@"
INSERT INTO chat_messages (role, content, character_id, created_at)
VALUES (@R, @C, @Ch, @T)",
            new { R = role, C = content, Ch = characterId, T = TimeUtils.NowIso() });
        // Reads the rowid of the row just inserted on this connection, so the insert and this
        // query must run on the same connection.
        return _db.Connection.ExecuteScalar<long>("SELECT last_insert_rowid()");
    }

    /// <summary>取最近的 N 条,按時間順序 ASC 返回（聊天流要舊→新）。characterId 非空時只取該角色的訊息。</summary>
    public List<ChatMessage> GetRecent(int limit = 100, string? characterId = null)
    {
        var where = characterId == null ? "" : "WHERE character_id = @Ch";
        var list = _db.Connection.Query<ChatMessage>($@"
SELECT id AS Id, role AS Role, content AS Content,
       character_id AS CharacterId, created_at AS CreatedAt
FROM chat_messages
{where}
ORDER BY id DESC
LIMIT @L", new { L = limit, Ch = characterId }).AsList();
        // The query sorts by descending id so that LIMIT keeps the newest rows, and reversing
        // restores oldest-first order. For example, ids 1..250 with limit 100 come back as
        // 151..250 ascending.
        list.Reverse();
        return list;
    }

    public int Count(string? characterId = null)
    {
        var where = characterId == null ? "" : "WHERE character_id = @Ch";
        return _db.Connection.QueryFirstOrDefault<int>(
            $"SELECT COUNT(*) FROM chat_messages {where}", new { Ch = characterId });
    }

    /// <summary>清空聊天记录。characterId 非空时只清该角色的。</summary>
    public void Clear(string? characterId = null)
    {
        var where = characterId == null ? "" : "WHERE character_id = @Ch";
        _db.Connection.Execute($"DELETE FROM chat_messages {where}", new { Ch = characterId });
    }
}
