using System;
using System.IO;
using System.Linq;
using System.Threading;
using Dapper;
using Microsoft.Data.Sqlite;

namespace ObviZo.Database;

public class Database : IDisposable
{
    private readonly string _dbPath;
    private readonly string _connString;
    /// <summary>
    /// Each thread gets its own open connection on first access. trackAllValues keeps every created
    /// connection in Values, so Dispose can close the connections opened by other threads as well
    /// as the current one.
    /// </summary>
    private readonly ThreadLocal<SqliteConnection> _conn;
    /// <summary>
    /// Makes Dispose run only once. Reset calls Dispose, so an owner's later Dispose would
    /// otherwise touch the already disposed ThreadLocal again.
    /// </summary>
    private bool _disposed;

    public string DbPath => _dbPath;

    /// <summary>
    /// Creates the parent folder first, because ReadWriteCreate creates the database file but not
    /// missing folders. For "data/app.db" the folder "data" is created. For a bare "app.db"
    /// GetDirectoryName returns an empty string, so nothing is created. No connection is opened
    /// here; that waits for the first Connection read.
    /// </summary>
    public Database(string dbPath)
    {
        _dbPath = dbPath;

        var dir = Path.GetDirectoryName(dbPath);
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);

        // Shared cache mode lets the per-thread connections in this process share one SQLite page
        // cache instead of each keeping its own.
        _connString = new SqliteConnectionStringBuilder
        {
            DataSource = dbPath,
            Mode = SqliteOpenMode.ReadWriteCreate,
            Cache = SqliteCacheMode.Shared
        }.ToString();

        // This factory runs at most once per thread, on that thread's first read of Value. The
        // opened connection then stays open for the thread's use until Dispose.
        _conn = new ThreadLocal<SqliteConnection>(() =>
        {
            var c = new SqliteConnection(_connString);
            c.Open();
            using var cmd = c.CreateCommand();
            // SQLite turns foreign_keys off by default and sets it per connection, so each new
            // connection must enable it here, or the REFERENCES clauses and the ON DELETE CASCADE
            // on character_ranks are not enforced for that thread. WAL lets readers continue while
            // one writer commits. synchronous NORMAL in WAL mode syncs to disk less often than
            // FULL.
            cmd.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL; PRAGMA synchronous = NORMAL;";
            cmd.ExecuteNonQuery();
            return c;
        }, trackAllValues: true);
    }

    /// <summary>
    /// Returns the calling thread's own connection, opening it on first use. Two threads never
    /// share one, so a transaction started on one thread does not cover commands run from another.
    /// After Dispose the ThreadLocal is disposed and reading this throws ObjectDisposedException.
    /// </summary>
    public SqliteConnection Connection => _conn.Value!;

    /// <summary>
    /// Every CREATE uses IF NOT EXISTS, so calling this on an existing database keeps its data. An
    /// existing table is not altered, which is why RunMigrations adds the newer columns afterwards.
    /// The journal move runs last because it reads and writes tables created here.
    /// </summary>
    public void InitSchema()
    {
        using var cmd = Connection.CreateCommand();
        // Deleting a character cascades only to its character_ranks rows. The other tables that
        // reference characters have no ON DELETE clause, so while foreign keys are on, those rows
        // stop such a delete.
        cmd.CommandText = @"
-- ============================================================
-- 角色表
-- ============================================================
CREATE TABLE IF NOT EXISTS characters (
    id              TEXT PRIMARY KEY,
    name            TEXT NOT NULL,
    type            TEXT NOT NULL,
    description     TEXT,
    is_unlocked     INTEGER NOT NULL DEFAULT 0,
    current_rank    INTEGER NOT NULL DEFAULT 0,
    total_merit     REAL NOT NULL DEFAULT 0,
    created_at      TEXT NOT NULL,
    unlock_date     TEXT,
    last_active     TEXT,
    affinity_level  INTEGER NOT NULL DEFAULT 1,
    affinity_points REAL NOT NULL DEFAULT 0,
    consecutive_days INTEGER NOT NULL DEFAULT 0,
    last_login_date TEXT
);

CREATE INDEX IF NOT EXISTS idx_char_unlocked ON characters(is_unlocked);

-- ============================================================
-- 角色阶品配置
-- ============================================================
CREATE TABLE IF NOT EXISTS character_ranks (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    character_id    TEXT NOT NULL,
    rank_level      INTEGER NOT NULL,
    rank_name       TEXT NOT NULL,
    required_merit  REAL NOT NULL,
    appearance_desc TEXT,
    FOREIGN KEY (character_id) REFERENCES characters(id) ON DELETE CASCADE,
    UNIQUE (character_id, rank_level)
);

-- ============================================================
-- 功德事件日志
-- ============================================================
CREATE TABLE IF NOT EXISTS merit_events (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    character_id    TEXT NOT NULL,
    event_type      TEXT NOT NULL,
    merit_gained    REAL NOT NULL,
    timestamp       TEXT NOT NULL,
    FOREIGN KEY (character_id) REFERENCES characters(id)
);

CREATE INDEX IF NOT EXISTS idx_merit_char_time ON merit_events(character_id, timestamp);

-- 未应用的功德事件。先提交这一批，再在另一事务里入账；
-- 进程在两步之间退出时，启动后按 id 重放，已入账的不会再加一次。
CREATE TABLE IF NOT EXISTS merit_outbox (
    id              TEXT PRIMARY KEY,
    batch_id        TEXT NOT NULL,
    character_id    TEXT NOT NULL,
    event_type      TEXT NOT NULL,
    created_at      TEXT NOT NULL,
    event_date      TEXT NOT NULL DEFAULT '',
    night           INTEGER NOT NULL DEFAULT 0,
    applied         INTEGER NOT NULL DEFAULT 0,
    error           TEXT
);

CREATE INDEX IF NOT EXISTS idx_merit_outbox_pending ON merit_outbox(applied, batch_id);

-- ============================================================
-- 每日聚合统计
-- ============================================================
CREATE TABLE IF NOT EXISTS daily_stats (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    date                TEXT NOT NULL,
    character_id        TEXT NOT NULL,
    total_merit         REAL NOT NULL DEFAULT 0,
    mouse_clicks        INTEGER NOT NULL DEFAULT 0,
    keyboard_strokes    INTEGER NOT NULL DEFAULT 0,
    file_ops            INTEGER NOT NULL DEFAULT 0,
    active_seconds      INTEGER NOT NULL DEFAULT 0,
    FOREIGN KEY (character_id) REFERENCES characters(id),
    UNIQUE (date, character_id)
);

CREATE INDEX IF NOT EXISTS idx_daily_date ON daily_stats(date);

-- ============================================================
-- 台词库
-- ============================================================
CREATE TABLE IF NOT EXISTS dialogues (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    character_id    TEXT NOT NULL,
    dialogue_type   TEXT NOT NULL,
    text            TEXT NOT NULL,
    min_rank        INTEGER NOT NULL DEFAULT 0,
    weight          INTEGER NOT NULL DEFAULT 1,
    time_period     TEXT,
    min_affinity    INTEGER NOT NULL DEFAULT 0,
    source_id       TEXT,
    FOREIGN KEY (character_id) REFERENCES characters(id)
);

CREATE INDEX IF NOT EXISTS idx_dialogue_lookup ON dialogues(character_id, dialogue_type, min_rank);

-- ============================================================
-- 里程碑
-- ============================================================
CREATE TABLE IF NOT EXISTS milestones (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    character_id    TEXT NOT NULL,
    threshold       REAL NOT NULL,
    reward_text     TEXT NOT NULL,
    reward_category TEXT NOT NULL,
    is_reached      INTEGER NOT NULL DEFAULT 0,
    reached_date    TEXT,
    FOREIGN KEY (character_id) REFERENCES characters(id)
);

CREATE INDEX IF NOT EXISTS idx_milestone_char ON milestones(character_id, threshold);

-- ============================================================
-- 已解锁禅语库
-- ============================================================
CREATE TABLE IF NOT EXISTS unlocked_quotes (
    id                  INTEGER PRIMARY KEY AUTOINCREMENT,
    quote_text          TEXT NOT NULL,
    category            TEXT NOT NULL,
    unlock_date         TEXT NOT NULL,
    source_milestone_id INTEGER,
    FOREIGN KEY (source_milestone_id) REFERENCES milestones(id)
);

-- ============================================================
-- 用户设置
-- ============================================================
CREATE TABLE IF NOT EXISTS settings (
    key         TEXT PRIMARY KEY,
    value       TEXT NOT NULL,
    updated_at  TEXT NOT NULL
);

-- ============================================================
-- MOD 管理
-- ============================================================
CREATE TABLE IF NOT EXISTS mods (
    id              TEXT PRIMARY KEY,
    name            TEXT NOT NULL,
    author          TEXT,
    version         TEXT,
    description     TEXT,
    install_path    TEXT NOT NULL,
    is_enabled      INTEGER NOT NULL DEFAULT 1,
    install_date    TEXT NOT NULL,
    workshop_id     TEXT
);

-- ============================================================
-- 全局统计 (单例 id=1)
-- ============================================================
CREATE TABLE IF NOT EXISTS global_stats (
    id                      INTEGER PRIMARY KEY CHECK (id = 1),
    total_merit             REAL NOT NULL DEFAULT 0,
    total_runtime_seconds   INTEGER NOT NULL DEFAULT 0,
    install_date            TEXT NOT NULL,
    last_active_character   TEXT
);

-- ============================================================
-- AI 对话历史
-- ============================================================
CREATE TABLE IF NOT EXISTS chat_messages (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    role            TEXT NOT NULL,
    content         TEXT NOT NULL,
    character_id    TEXT,
    created_at      TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_chat_time ON chat_messages(created_at);

-- ============================================================
-- 主线剧情
-- ============================================================
CREATE TABLE IF NOT EXISTS story_nodes (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    character_id    TEXT NOT NULL,
    act             INTEGER NOT NULL,
    node_index      INTEGER NOT NULL,
    title           TEXT NOT NULL,
    content         TEXT NOT NULL,
    min_day         INTEGER NOT NULL DEFAULT 0,
    min_affinity    INTEGER NOT NULL DEFAULT 1,
    is_unlocked     INTEGER NOT NULL DEFAULT 0,
    unlocked_date   TEXT,
    FOREIGN KEY (character_id) REFERENCES characters(id),
    UNIQUE(character_id, act, node_index)
);

-- ============================================================
-- 桌面便签
-- ============================================================
CREATE TABLE IF NOT EXISTS sticky_notes (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    body            TEXT NOT NULL DEFAULT '',
    pos_x           REAL NOT NULL DEFAULT 0,
    pos_y           REAL NOT NULL DEFAULT 0,
    width           REAL NOT NULL DEFAULT 240,
    height          REAL NOT NULL DEFAULT 220,
    is_visible      INTEGER NOT NULL DEFAULT 1,
    created_at      TEXT NOT NULL,
    updated_at      TEXT NOT NULL
);

-- ============================================================
-- 今日任务（过期未勾会滚到今天）
-- ============================================================
CREATE TABLE IF NOT EXISTS desk_tasks (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    title           TEXT NOT NULL,
    due_date        TEXT NOT NULL,
    is_done         INTEGER NOT NULL DEFAULT 0,
    created_at      TEXT NOT NULL,
    done_at         TEXT
);

CREATE INDEX IF NOT EXISTS idx_desk_tasks_due ON desk_tasks(due_date, is_done);

-- ============================================================
-- 树洞旧表：一天一行。启动时迁入 journal_pages，之后不再写入。
-- ============================================================
CREATE TABLE IF NOT EXISTS journal_entries (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    day              TEXT NOT NULL,
    body             TEXT NOT NULL DEFAULT '',
    created_at       TEXT NOT NULL,
    updated_at       TEXT NOT NULL,
    fold_offset      INTEGER NOT NULL DEFAULT 0,
    fold_updated_at  TEXT,
    UNIQUE(day)
);

CREATE INDEX IF NOT EXISTS idx_journal_day ON journal_entries(day);

-- ============================================================
-- 树洞：按写下的顺序编号。一天可以有多页。
-- fold_offset 按 C# string.Length。fold_updated_at 与 updated_at 不一致则整页重折。
-- ============================================================
CREATE TABLE IF NOT EXISTS journal_pages (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    page_no          INTEGER NOT NULL,
    day              TEXT NOT NULL,
    title            TEXT NOT NULL DEFAULT '',
    body             TEXT NOT NULL DEFAULT '',
    created_at       TEXT NOT NULL,
    updated_at       TEXT NOT NULL,
    fold_offset      INTEGER NOT NULL DEFAULT 0,
    fold_updated_at  TEXT,
    UNIQUE(page_no)
);

CREATE INDEX IF NOT EXISTS idx_journal_pages_day ON journal_pages(day);

-- ============================================================
-- 捉迷藏困难模式本机成绩（只存秒数，不存路径）
-- ============================================================
CREATE TABLE IF NOT EXISTS hide_seek_hard_runs (
    id               INTEGER PRIMARY KEY AUTOINCREMENT,
    elapsed_seconds  INTEGER NOT NULL,
    played_at        TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_seek_hard_elapsed ON hide_seek_hard_runs(elapsed_seconds);

-- ============================================================
-- 仙运：只记哪天看过（卡片可由生辰确定性重算，不落盘）
-- 生辰本身加密存在 settings 里，不进这张表
-- ============================================================
CREATE TABLE IF NOT EXISTS fortune_reads (
    date            TEXT PRIMARY KEY,
    read_at         TEXT NOT NULL
);

-- ============================================================
-- 隐藏关系（按角色）。stage 0 家人 / 1 动摇 / 2 矛盾 / 3 接受
-- ============================================================
CREATE TABLE IF NOT EXISTS relationship_state (
    character_id        TEXT PRIMARY KEY,
    stage               INTEGER NOT NULL DEFAULT 0,
    reject_count        INTEGER NOT NULL DEFAULT 0,
    last_confession     TEXT,
    committed_at        TEXT,
    updated_at          TEXT NOT NULL
);

-- ============================================================
-- 共同经历。只记下棋、飞花令、捉迷藏、仙运、摸头，不记日记正文
-- ============================================================
CREATE TABLE IF NOT EXISTS interaction_events (
    id              INTEGER PRIMARY KEY AUTOINCREMENT,
    character_id    TEXT NOT NULL,
    event_type      TEXT NOT NULL,
    summary         TEXT NOT NULL,
    created_at      TEXT NOT NULL
);

CREATE INDEX IF NOT EXISTS idx_interaction_char_time
    ON interaction_events(character_id, created_at);
";
        // The whole multi-statement text runs as one command. On a new file the tables are created
        // with every migrated column already in place, so each ALTER in RunMigrations then fails
        // and is ignored.
        cmd.ExecuteNonQuery();

        // 迁移：给已有库补齐。已存在则跳过。
        RunMigrations();

        // 树洞数据迁入
        Dao.JournalDao.Migrate(this);
    }

    /// <summary>
    /// SQLite has no ADD COLUMN IF NOT EXISTS, so each statement is tried on its own, and the error
    /// for a column that already exists is swallowed. A failing statement does not stop the ones
    /// after it.
    /// </summary>
    private void RunMigrations()
    {
        // Lines starting with "--" are dropped before the text is split on ';', so every piece is
        // a bare statement. The script yields 12 statements: 11 ALTERs and one CREATE INDEX. The
        // partial unique index comes after the ALTER that adds source_id, so on an old database
        // that column already exists when the index is built. The index lets many rows have a null
        // source_id but allows each non-null value only once.
        var script = string.Join('\n',
            """
            -- Add affinity columns to characters (ignore if already exist)
            ALTER TABLE characters ADD COLUMN affinity_level INTEGER NOT NULL DEFAULT 1;
            ALTER TABLE characters ADD COLUMN affinity_points REAL NOT NULL DEFAULT 0;
            ALTER TABLE characters ADD COLUMN consecutive_days INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE characters ADD COLUMN last_login_date TEXT;
            -- Add time_period and min_affinity to dialogues
            ALTER TABLE dialogues ADD COLUMN time_period TEXT;
            ALTER TABLE dialogues ADD COLUMN min_affinity INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE dialogues ADD COLUMN source_id TEXT;
            CREATE UNIQUE INDEX IF NOT EXISTS idx_dialogue_source ON dialogues(source_id) WHERE source_id IS NOT NULL;
            ALTER TABLE journal_pages ADD COLUMN title TEXT NOT NULL DEFAULT '';
            ALTER TABLE merit_outbox ADD COLUMN event_date TEXT NOT NULL DEFAULT '';
            ALTER TABLE merit_outbox ADD COLUMN night INTEGER NOT NULL DEFAULT 0;
            ALTER TABLE merit_outbox ADD COLUMN error TEXT;
            """.Split('\n').Where(line => !line.TrimStart().StartsWith("--")));

        // Split by ';' after stripping SQL comments
        var statements = script.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var stmt in statements)
        {
            // Skips any piece that holds only whitespace.
            if (string.IsNullOrWhiteSpace(stmt)) continue;
            // The try wraps a single statement, so a duplicate-column error on one ALTER does not
            // abort the ones that follow.
            try
            {
                using var mcmd = Connection.CreateCommand();
                mcmd.CommandText = stmt;
                mcmd.ExecuteNonQuery();
            }
            catch
            {
                // 列已存在时报错，静默忽略
            }
        }
    }

    /// <summary>
    /// Disposes first so every connection is closed and the pooled handles are released before the
    /// file is deleted. An open handle can make File.Delete fail, and on Windows it does. The
    /// instance stays disposed afterwards, so a new Database must be constructed to use the file
    /// again.
    /// </summary>
    public void Reset()
    {
        Dispose();
        if (File.Exists(_dbPath)) File.Delete(_dbPath);
    }

    /// <summary>
    /// The transaction belongs to the calling thread's connection. Commands meant to be part of it
    /// must run on that same thread.
    /// </summary>
    public SqliteTransaction BeginTransaction() => Connection.BeginTransaction();

    public int Execute(string sql, object? param = null)
    {
        using var cmd = Connection.CreateCommand();
        cmd.CommandText = sql;
        BindParams(cmd, param);
        return cmd.ExecuteNonQuery();
    }

    /// <summary>
    /// Each public property of the parameter object becomes a parameter named "@" plus the property
    /// name, so the names in the SQL must match the property names. With a null object, no
    /// parameters are added.
    /// </summary>
    private static void BindParams(SqliteCommand cmd, object? param)
    {
        if (param == null) return;
        foreach (var p in param.GetType().GetProperties())
        {
            var dbp = cmd.CreateParameter();
            dbp.ParameterName = "@" + p.Name;
            // A null property value is bound as DBNull.Value, which ADO.NET uses for SQL NULL. An
            // unset Value on a parameter does not mean NULL.
            dbp.Value = p.GetValue(param) ?? DBNull.Value;
            cmd.Parameters.Add(dbp);
        }
    }

    /// <summary>
    /// Closes the connection of every thread that ever read Connection, not only the calling
    /// thread's. An exception from one connection is caught, so the rest are still closed.
    /// ClearAllPools then releases the pooled file handles so the file can be deleted or reopened.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_conn.Values.Count > 0)
        {
            foreach (var c in _conn.Values)
            {
                try { c.Close(); c.Dispose(); } catch { }
            }
        }
        // From here on, reading Connection throws on every thread.
        _conn.Dispose();
        SqliteConnection.ClearAllPools();
    }
}
