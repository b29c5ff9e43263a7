/*
 * Stores journal pages in journal_pages, one row per page ordered by page_no; saving overwrites a
 * row instead of adding one. AddPage appends a blank page with the next number. SaveBody and
 * SaveTitle write only when the text differs, and only body writes move updated_at. Fold progress
 * lives per page in fold_offset and fold_updated_at: OldestPending finds the first page
 * JournalFoldPlan still reports work for, and CommitFold records the new position. Migrate copies
 * a legacy journal_entries table once and records that in settings.
 */
namespace ObviZo.Database.Dao;

using Dapper;
using ObviZo.Core;
using System.Collections.Generic;

/// <summary>
/// Result of SaveBody. Entry is the page as stored after the call, Changed tells whether a write
/// happened, and MarksFresh is true only when a write left a non-blank body.
/// </summary>
public readonly record struct JournalSave(JournalEntry Entry, bool MarksFresh, bool Changed);

/// <summary>
/// 日誌 DAO。「一頁」模型：一筆 = 一頁(page_no 序), 存檔是覆寫而非
/// 另插一列。
/// </summary>
public class JournalDao
{
    private readonly Database _db;
    private const string MigratedKey = "journal_pages_migrated";

    private const string Select = @"
SELECT id AS Id, page_no AS PageNo, day AS Day, title AS Title, body AS Body,
       created_at AS CreatedAt, updated_at AS UpdatedAt,
       fold_offset AS FoldOffset, fold_updated_at AS FoldUpdatedAt
FROM journal_pages";

    public JournalDao(Database db) => _db = db;

    public JournalEntry Get(long id) =>
        _db.Connection.QueryFirstOrDefault<JournalEntry>(
            Select + " WHERE id = @Id", new { Id = id });

    /// <summary>全部頁 依頁號(page_no) — 核心只認頁號序, 不看時間(zh-TW 排序歷史坑)。
    /// 頁號招牌: date_stamp 是印章時鐘不是結構。</summary>
    public List<JournalEntry> ListAll() =>
        _db.Connection.Query<JournalEntry>(Select + " ORDER BY page_no").AsList();

    /// <summary>頁號最大的一頁; 沒有回 null。</summary>
    public JournalEntry Latest() =>
        _db.Connection.QueryFirstOrDefault<JournalEntry>(
            Select + " ORDER BY page_no DESC LIMIT 1");

    /// <summary>那一天(本地 yyyy-MM-dd)印過章沒。</summary>
    public bool TouchedOn(string day) =>
        _db.Connection.ExecuteScalar<long>(@"
SELECT COUNT(1) FROM journal_pages
WHERE updated_at LIKE @Prefix AND TRIM(body) != ''",
            new { Prefix = day + "%" }) > 0;

    /// <summary>
    /// 接一頁：頁號取當下最大號 + 1(經本連線的單寫者序列化)。
    /// 它成為最新頁(頁號最大)。
    /// </summary>
    public JournalEntry AddPage(string day)
    {
        var now = TimeUtils.NowIso();
        // COALESCE makes an empty table start at page 1; with pages 1 to 4 present, the new page
        // gets 5.
        var nextNo = _db.Connection.ExecuteScalar<int>(
            "SELECT COALESCE(MAX(page_no), 0) + 1 FROM journal_pages");
        _db.Connection.Execute(@"
INSERT INTO journal_pages (page_no, day, body, created_at, updated_at, fold_offset)
VALUES (@No, @Day, '', @T, @T, 0)",
            new { No = nextNo, Day = day, T = now });
        // last_insert_rowid is read on the same connection, so reloading by that id returns the
        // row just inserted, with its stored values.
        var id = _db.Connection.ExecuteScalar<long>("SELECT last_insert_rowid()");
        return Get(id);
    }

    public JournalSave SaveBody(long id, string body)
    {
        // Null is treated as empty text, so saving null over an empty page counts as unchanged.
        body ??= "";
        var current = Get(id)
            ?? throw new System.InvalidOperationException($"journal page missing: {id}");
        if (current.Body == body)
        {
            // 內容沒變: 不寫庫, 不印章。
            // 不改 updated_at：沒改字不留痕。
            return new JournalSave(current, false, false);
        }
        var now = TimeUtils.NowIso();
        _db.Connection.Execute(@"
UPDATE journal_pages SET body = @Body, updated_at = @T WHERE id = @Id",
            new { Body = body, T = now, Id = id });
        // The page is reloaded so the returned entry carries the new updated_at. Clearing a page
        // to "  " gives Changed true but MarksFresh false.
        return new JournalSave(Get(id), !string.IsNullOrWhiteSpace(body), true);
    }

    /// <summary>
    /// 改一頁的標題。標題不參與 fold, 不碰 updated_at
    /// (無 fold 工作要排, 也不該像寫日記一樣充滿存檔印章)。沒變回 false。
    /// </summary>
    public bool SaveTitle(long id, string title)
    {
        title ??= "";
        var current = Get(id)
            ?? throw new System.InvalidOperationException($"journal page missing: {id}");
        if (current.Title == title) return false;
        _db.Connection.Execute(
            "UPDATE journal_pages SET title = @Title WHERE id = @Id",
            new { Title = title, Id = id });
        return true;
    }

    /// <summary>
    /// updatedAt comes from the caller, not the clock, so fold_updated_at holds exactly the
    /// timestamp the caller passes in.
    /// </summary>
    public void CommitFold(long id, int newOffset, string updatedAt) =>
        _db.Connection.Execute(@"
UPDATE journal_pages
SET fold_offset = @Off, fold_updated_at = @At
WHERE id = @Id",
            new { Off = newOffset, At = updatedAt, Id = id });

    /// <summary>還有 fold 工作的頁裡 頁號最老的一頁; 沒有回 null (一頁一塊卡, 同日多頁各卡一塊)。</summary>
    public JournalEntry OldestPending()
    {
        // Scans every page in page_no order and stops at the first one needing work, so a lower
        // page number wins over any later page.
        foreach (var p in ListAll())
            if (JournalFoldPlan.NeedsWork(p.Body, p.UpdatedAt, p.FoldOffset, p.FoldUpdatedAt)) return p;
        return null;
    }

    public void DeleteAll() => _db.Connection.Execute("DELETE FROM journal_pages");

    /// <summary>
    /// 一次性遷移: journal_pages 是空的而舊的 journal_entries 有資料 → 逐筆搬過來, 頁號
    /// 依 (day, 舊 id) 排, 每筆舊資料成一頁。標一個 settings 記已遷移
    /// (不重做)。舊資料原地保留不刪。
    /// </summary>
    public static void Migrate(Database db)
    {
        if (Migrated(db)) return;   // 早退: 熱路徑不重做遷移掃描(冷路徑分離)

        var isEmpty = db.Connection.ExecuteScalar<long>(
            "SELECT COUNT(1) FROM journal_pages") == 0;
        // Copying only into an empty journal_pages keeps the legacy rows from being added on top
        // of existing pages.
        if (isEmpty && HasLegacyTable(db))
        {
            // ROW_NUMBER starts at 1, so the earliest day becomes page 1 and rows on the same day
            // keep their old id order.
            db.Connection.Execute(@"
INSERT INTO journal_pages (page_no, day, body, created_at, updated_at, fold_offset, fold_updated_at)
SELECT ROW_NUMBER() OVER (ORDER BY day, id),
       day, body, created_at, updated_at, fold_offset, fold_updated_at
FROM journal_entries");
            isEmpty = db.Connection.ExecuteScalar<long>(
                "SELECT COUNT(1) FROM journal_pages") == 0;
        }
        // The flag is set only when journal_pages holds rows; a database with neither table filled
        // is checked again on the next call.
        if (!isEmpty) MarkMigrated(db);
    }

    private static bool HasLegacyTable(Database db) => db.Connection.ExecuteScalar<long>(
        "SELECT COUNT(1) FROM sqlite_master WHERE type = 'table' AND name = 'journal_entries'") > 0;

    /// <summary>
    /// Only the exact value "1" counts as done; a missing key reads as null, and the migration
    /// check runs again.
    /// </summary>
    private static bool Migrated(Database db) => db.Connection.ExecuteScalar<string>(
        "SELECT value FROM settings WHERE key = @K", new { K = MigratedKey }) == "1";

    /// <summary>
    /// The upsert lets the flag be written whether or not the key already exists, leaving value "1"
    /// with a fresh updated_at.
    /// </summary>
    private static void MarkMigrated(Database db) => db.Connection.Execute(@"
INSERT INTO settings (key, value, updated_at) VALUES (@K, '1', @T)
ON CONFLICT(key) DO UPDATE SET value = '1', updated_at = @T",
        new { K = MigratedKey, T = TimeUtils.NowIso() });
}
