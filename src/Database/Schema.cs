/*
 * Holds the SQLite database layout as two script constants on one static class. Sql creates every
 * table and index with IF NOT EXISTS, so it can run against a new file or an existing one without
 * error. MigrationSql adds columns that older files lack. Sql has to run before MigrationSql: its
 * ALTER statements target journal_pages and merit_outbox, which only Sql creates, and its unique
 * index needs the dialogues.source_id column added just before it. The two share no state; they
 * are plain script text that callers execute against a connection.
 */
namespace ObviZo.Database;

/// <summary>
/// Has no fields, state or methods, only compile-time constants, so the scripts are fixed text
/// compiled into every assembly that references them. Editing a CREATE statement here changes what
/// new database files get. An existing file keeps its old table shape, because IF NOT EXISTS skips
/// any table already present. New columns therefore also need an ALTER line in MigrationSql.
/// </summary>
public static class Schema
{
    /// <summary>
    /// Creates the full current layout, and several declarations make SQLite itself enforce rules.
    /// global_stats accepts only id 1, so it holds at most one row. daily_stats allows one row per
    /// date and character. character_ranks allows one row per rank level of a character, and
    /// story_nodes one per act and node index. merit_outbox keys rows by a TEXT id, so inserting
    /// the same id twice fails. Flags such as is_unlocked, applied and is_done are INTEGER 0 or 1,
    /// and times are TEXT. Only character_ranks cascades when a character is deleted, and every
    /// foreign key takes effect only while SQLite enforcement is on.
    /// </summary>
    public const string Sql = @"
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

    /// <summary>
    /// Brings older files up to the columns Sql already declares. SQLite rejects ADD COLUMN for a
    /// column that already exists, so on a file created by the current Sql every ALTER here fails.
    /// Each statement stands alone, which lets a caller run them one at a time and treat a
    /// duplicate-column error as already applied. SQLite also refuses a NOT NULL column added
    /// without a default, which is why each NOT NULL column here carries one. The partial unique
    /// index keeps every non-null source_id distinct while allowing any number of rows with a null
    /// one. It exists only in this script, not in Sql.
    /// </summary>
    public const string MigrationSql = @"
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
";
}
