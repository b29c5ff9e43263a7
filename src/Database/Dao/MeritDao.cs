using System.Collections.Generic;
using System.Data;
using System.Linq;
using ObviZo.Core;
using Dapper;

namespace ObviZo.Database.Dao;

/// <summary>Performs the merit write: insert event, update
/// character's cached total + rank, upsert today's daily_stats, bump
/// global_stats.</summary>
public class MeritDao
{
    private readonly Database _db;
    private readonly CharacterDao _characterDao;
    private readonly RankDao _rankDao;

    public const double DAILY_MERIT_CAP = 120d;

    public MeritDao(Database db, CharacterDao characterDao, RankDao rankDao)
    {
        _db = db;
        _characterDao = characterDao;
        _rankDao = rankDao;
    }

    /// <summary>Default merit value per event type.</summary>
    public static readonly Dictionary<string, double> EventValues = new()
    {
        ["mouse_click"] = 0.4,
        ["keyboard"] = 0.2,
        ["file_op"] = 5.0,
        ["manual"] = 1.0,
        ["focus_hour"] = 20.0,
        ["deep_companion"] = 10.0,
    };

    /// <summary>Process-wide lock serialising merit writes, outbox enqueues
    /// and outbox lookups.</summary>
    private static readonly object WriteLock = new();

    /// <summary>The merit algorithm. All mutations are one transaction;
    /// returns null when the character is unknown or nothing was gained.</summary>
    public MeritEventResult? AddEvent(string characterId, string eventType, double? amount = null)
    {
        lock (WriteLock)
        {
            return AddEventLocked(characterId, eventType, amount);
        }
    }

    private MeritEventResult? AddEventLocked(
        string characterId, string eventType, double? amount)
    {
        // An explicit amount wins; unknown event types with no amount fall back to 1.0 merit.
        var baseMerit = amount ?? (EventValues.TryGetValue(eventType, out var v) ? v : 1.0);
        var character = _characterDao.Get(characterId);
        // An unknown character returns before any transaction is opened, so nothing is written.
        if (character is null) return null;

        var timestamp = TimeUtils.NowIso();
        // The timestamp and day key are read once, so every write in this call shares the same
        // instant and daily_stats row.
        var today = TimeUtils.Today();

        using var tx = _db.Connection.BeginTransaction();
        try
        {
            // The day total is read inside the transaction so the cap check and the upsert see the
            // same daily_stats state.
            var todayTotal = TodayTotal(tx, characterId, today);
            var result = WriteSlice(tx, character, baseMerit, ref todayTotal,
                eventType, timestamp, today, TimeUtils.IsNightTime());
            // A null slice means the cap was already reached or the gain rounded to zero; rolling
            // back leaves no partial rows.
            if (result is null)
            {
                tx.Rollback();
                return null;
            }
            tx.Commit();
            return result;
        }
        catch
        {
            tx.Rollback();
            throw;
        }
    }

    /// <summary>
    /// Applies one merit_outbox flush batch: reads the batch's pending rows in
    /// rowid order, dead-letters rows whose character is unknown, applies the
    /// merit algorithm once per (character, day, night, event type) run,
    /// marks the rows applied and commits, all in one transaction. Returns
    /// <see cref="MeritBatchOutcome.Empty"/> (Handled=false) when the batch has
    /// no pending rows.
    /// </summary>
    public MeritBatchOutcome ApplyOutboxBatch(string batchId)
    {
        lock (WriteLock)
        {
            // Only pending rows (applied = 0) are read, so a batch that was already applied or
            // dead-lettered returns Empty on a retry.
            var rows = _db.Connection.Query<OutboxPending>(@"
SELECT id AS Id, rowid AS RowId, character_id AS CharacterId,
       event_type AS EventType, event_date AS EventDate,
       night AS Night, created_at AS CreatedAt
FROM merit_outbox
WHERE batch_id = @B AND applied = 0
ORDER BY rowid", new { B = batchId }).AsList();
            if (rows.Count == 0) return MeritBatchOutcome.Empty;

            // Character lookups are cached per id, including misses, so a batch of many rows for
            // one character costs one lookup.
            var ch = new Dictionary<string, Character?>();
            var dead = new List<MeritDeadLetter>();
            var ok = new List<OutboxPending>();
            foreach (var r in rows)
            {
                // An empty character id is dead-lettered without a lookup.
                if (!ch.TryGetValue(r.CharacterId, out var c))
                    ch[r.CharacterId] = c = string.IsNullOrEmpty(r.CharacterId)
                        ? null : _characterDao.Get(r.CharacterId);
                if (c is null)
                    dead.Add(new MeritDeadLetter { Id = r.Id, CharacterId = r.CharacterId,
                        Error = "character not found: " + r.CharacterId });
                else ok.Add(r);
            }

            // Lookups happen before the transaction opens; everything from here to Commit is
            // all-or-nothing, dead-letter marks included.
            using var tx = _db.Connection.BeginTransaction();
            try
            {
                foreach (var d in dead)
                    _db.Connection.Execute(
                        "\nUPDATE merit_outbox SET applied = 2, error = @E WHERE id = @Id",
                        new { E = d.Error, d.Id }, transaction: tx);

                // Running day totals per (character, day), shared across runs.
                var dayTotals = new Dictionary<(string, string), double>();
                double gain = 0;
                string? settled = null;
                int oldR = 0, newR = 0; bool hadRank = false, anyCap = false;

                // One (character, day, night, event type) run per cap window,
                // in order of each run's first row.
                foreach (var run in ok
                    .GroupBy(r => (r.CharacterId, EventDate: EventDateOf(r),
                        Night: NightOf(r), r.EventType))
                    .OrderBy(g => g.Min(r => r.RowId)))
                {
                    var c = ch[run.Key.CharacterId]!;
                    var d = run.Key.EventDate;
                    // The first run for a (character, day) reads the stored total; later runs
                    // continue from the running total so the cap spans runs.
                    if (!dayTotals.TryGetValue((c.Id, d), out var total))
                        total = TodayTotal(tx, c.Id, d);
                    // OldRank is taken from the first run's character before any gain; NewRank
                    // tracks the last run that gained.
                    if (!hadRank) { oldR = c.CurrentRank; newR = c.CurrentRank; hadRank = true; }
                    var per = EventValues.TryGetValue(run.Key.EventType, out var v) ? v : 1.0;
                    // The run's event keeps the earliest row's created_at; rows with none use the
                    // flush time.
                    var ts = run.Min(r => r.CreatedAt) ?? TimeUtils.NowIso();
                    // A run is valued as per-event merit times row count, e.g. 5 clicks give 0.4 *
                    // 5 = 2.0 before bonuses.
                    var slice = WriteSlice(tx, c, per * run.Count(), ref total,
                        run.Key.EventType, ts, d, run.Key.Night, run.Count());
                    // The total is stored back even when the run gains nothing.
                    dayTotals[(c.Id, d)] = total;
                    // A capped run writes nothing, but its rows are still marked applied below.
                    if (slice is null) { anyCap = true; continue; }
                    gain += slice.Gain;
                    settled = c.Id;
                    newR = slice.NewRank;
                    // The cached character is advanced in memory so the next run for it builds on
                    // the new total and rank.
                    c.TotalMerit = slice.NewTotal;
                    c.CurrentRank = slice.NewRank;
                }

                // Probe hook: injected failure before commit (fires once).
                if (MeritFlushProbe.FailBeforeCommit)
                {
                    MeritFlushProbe.FailBeforeCommit = false;
                    throw new System.InvalidOperationException("merit commit fault");
                }

                // Every pending row of the batch, capped runs included, is closed out here;
                // dead-lettered rows already hold applied = 2 and are untouched.
                _db.Connection.Execute(
                    "UPDATE merit_outbox SET applied = 1 WHERE batch_id = @B AND applied = 0",
                    new { B = batchId }, transaction: tx);
                tx.Commit();
                return new MeritBatchOutcome
                {
                    Handled = true,
                    Gain = gain,
                    OldRank = oldR,
                    NewRank = newR,
                    CharacterId = settled,
                    CapReached = anyCap && gain <= 0,
                    Dead = dead,
                };
            }
            catch
            {
                // Rollback can itself throw on a faulted connection; the original exception is the
                // one rethrown.
                try { tx.Rollback(); } catch { /* already faulted */ }
                throw;
            }
        }
    }

    /// <summary>Durably enqueues one intake row in merit_outbox for a later
    /// batch flush. ON CONFLICT DO NOTHING makes a repeated enqueue of the
    /// same id a no-op.</summary>
    public void EnqueueIntake(MeritIntake intake)
    {
        lock (WriteLock)
        {
            // Probe hooks: optional gate and injected I/O failure.
            MeritFlushProbe.EnqueueGate.Wait();
            if (MeritFlushProbe.FailEnqueue)
                throw new System.IO.IOException("outbox io failure");
            using var tx = _db.Connection.BeginTransaction();
            try
            {
                // Re-enqueueing an existing id leaves the first row, and its batch and applied
                // state, unchanged.
                _db.Connection.Execute(@"
INSERT INTO merit_outbox
    (id, batch_id, character_id, event_type, created_at, event_date, night, applied)
VALUES (@Id, @Batch, @C, @T, @Ts, @Date, @Night, 0)
ON CONFLICT(id) DO NOTHING", new
                {
                    intake.Id,
                    Batch = intake.BatchId,
                    C = intake.CharacterId,
                    T = intake.EventType,
                    Ts = intake.CreatedAt,
                    Date = intake.EventDate,
                    Night = intake.Night ? 1 : 0,
                }, transaction: tx);
                tx.Commit();
            }
            catch
            {
                try { tx.Rollback(); } catch { /* already faulted */ }
                throw;
            }
            // This throws after the row is committed, so a caller seeing the failure may retry an
            // enqueue that already landed; the ON CONFLICT insert absorbs that.
            if (MeritFlushProbe.ThrowAfterEnqueueCommit)
            {
                MeritFlushProbe.ThrowAfterEnqueueCommit = false;
                throw new System.IO.IOException("outbox commit surfaced as failure");
            }
        }
    }

    /// <summary>Whether an outbox row with this id exists (any applied
    /// state, including dead-lettered).</summary>
    public bool OutboxHas(string id)
    {
        System.Threading.Interlocked.Increment(ref MeritFlushProbe.OutboxLookupWaits);
        // The gate is awaited before the lock, so a waiting lookup never blocks merit writes.
        MeritFlushProbe.OutboxLookupGate.Wait();
        lock (WriteLock)
        {
            return _db.Connection.QueryFirstOrDefault<int>(
                "SELECT COUNT(*) FROM merit_outbox WHERE id = @Id",
                new { Id = id }) > 0;
        }
    }

    /// <summary>The dead-lettered outbox rows (applied = 2), in rowid
    /// order.</summary>
    public List<MeritDeadLetter> DeadLetters()
    {
        return _db.Connection.Query<MeritDeadLetter>(@"
SELECT id AS Id, character_id AS CharacterId, error AS Error
FROM merit_outbox WHERE applied = 2
ORDER BY rowid").AsList();
    }

    /// <summary>The outbox row's day key: the recorded event_date, else the
    /// first ten characters of created_at, else today.</summary>
    private static string EventDateOf(OutboxPending row)
    {
        if (!string.IsNullOrWhiteSpace(row.EventDate)) return row.EventDate!;
        // Day key from an ISO created_at, e.g. "2024-05-01T23:10:00" gives "2024-05-01".
        if (row.CreatedAt is { Length: >= 10 })
            return row.CreatedAt[..10];
        return TimeUtils.Today();
    }

    /// <summary>The outbox row's night flag: the recorded value when the row
    /// has an event_date, otherwise derived from created_at.</summary>
    private static bool NightOf(OutboxPending row)
    {
        // The recorded night flag is trusted only when event_date is present, keeping day and
        // night derived from the same source.
        if (!string.IsNullOrWhiteSpace(row.EventDate))
            return row.Night != 0;
        return TimeUtils.NightFromCreatedAt(row.CreatedAt);
    }

    /// <summary>Batch ids with pending rows, oldest first.</summary>
    public List<string> PendingBatchIds()
    {
        return _db.Connection.Query<string>(@"
SELECT batch_id FROM merit_outbox
WHERE applied = 0
GROUP BY batch_id
ORDER BY MIN(created_at), batch_id").AsList();
    }

    private double TodayTotal(IDbTransaction tx, string characterId, string date)
    {
        return _db.Connection.QueryFirstOrDefault<double?>(@"
SELECT total_merit FROM daily_stats
WHERE date = @D AND character_id = @C",
            new { D = date, C = characterId }, transaction: tx) ?? 0;
    }

    /// <summary>One cap window's ledger write: the bonus chain off
    /// <paramref name="listedGain"/> (night doubling, streak multiplier),
    /// clamped to the day's remaining cap, then the event, character,
    /// daily_stats and global_stats writes inside <paramref name="tx"/>.
    /// Returns null when the window contributes nothing; otherwise advances
    /// <paramref name="todayTotal"/> by the gain.</summary>
    private MeritEventResult? WriteSlice(
        IDbTransaction tx, Character ch, double listedGain, ref double todayTotal,
        string eventType, string timestamp, string date, bool nightBonus, int count = 1)
    {
        var raw = listedGain;
        // Bonuses apply before the cap: night doubles, then streaks add 15% per day capped at 7
        // days, e.g. 1.0 at night with a 3-day streak gives 2.0 * 1.45 = 2.9.
        if (nightBonus) raw *= 2.0;
        if (ch.ConsecutiveDays > 1)
            raw *= (1 + 0.15 * System.Math.Min(ch.ConsecutiveDays, 7));

        // Daily cap on the day's total.
        if (todayTotal >= DAILY_MERIT_CAP) return null;
        // The gain is clamped to what is left of the cap, e.g. a total of 118 and a raw 2.9 gives
        // 2.0.
        var gained = System.Math.Min(raw, DAILY_MERIT_CAP - todayTotal);
        if (gained <= 0) return null;

        _db.Connection.Execute(@"
INSERT INTO merit_events (character_id, event_type, merit_gained, timestamp)
VALUES (@C, @T, @M, @Ts)", new
        {
            C = ch.Id,
            T = eventType,
            M = gained,
            Ts = timestamp,
        }, transaction: tx);

        var oldRank = ch.CurrentRank;
        var newTotal = ch.TotalMerit + gained;
        // The rank is recalculated from the new total, so it can rise by more than one step per
        // write.
        var newRank = _rankDao.CalculateRank(ch.Id, newTotal);
        _db.Connection.Execute(@"
UPDATE characters
SET total_merit = @T, current_rank = @R, last_active = @N
WHERE id = @Id", new { T = newTotal, R = newRank, N = timestamp, Id = ch.Id }, transaction: tx);

        // Field names come only from the fixed switch below, so interpolating them into the SQL
        // takes no caller text.
        var field = StatField(eventType);
        var upsert = field is null
            ? @"
INSERT INTO daily_stats (date, character_id, total_merit)
VALUES (@D, @C, @M)
ON CONFLICT(date, character_id) DO UPDATE SET
  total_merit = total_merit + excluded.total_merit"
            : $@"
INSERT INTO daily_stats
  (date, character_id, total_merit, {field})
VALUES (@D, @C, @M, @N)
ON CONFLICT(date, character_id) DO UPDATE SET
  total_merit = total_merit + excluded.total_merit,
  {field} = {field} + excluded.{field}";
        _db.Connection.Execute(upsert, new { D = date, C = ch.Id, M = gained, N = count }, transaction: tx);

        // global_stats update (totalMerit + lastActiveCharacter).
        _db.Connection.Execute(@"
UPDATE global_stats SET
  total_merit = total_merit + @G,
  last_active_character = @C
WHERE id = 1", new { G = gained, C = ch.Id }, transaction: tx);

        // Advancing the caller's total keeps later slices in the same transaction under the cap.
        todayTotal += gained;
        return new MeritEventResult(ch.Id, gained, newTotal, oldRank, newRank, newRank > oldRank);
    }

    /// <summary>The daily_stats counter column for an event type
    /// (mouse_click/keyboard/file_op have counters, the rest none).</summary>
    private static string? StatField(string eventType) => eventType switch
    {
        "mouse_click" => "mouse_clicks",
        "keyboard" => "keyboard_strokes",
        "file_op" => "file_ops",
        _ => null,
    };

    /// <summary>Today's merit for the character,
    /// 0 when none.</summary>
    public double GetTodayTotal(string characterId)
    {
        return _db.Connection.QueryFirstOrDefault<double?>(@"
SELECT total_merit FROM daily_stats
WHERE date = @D AND character_id = @C",
            new { D = TimeUtils.Today(), C = characterId }) ?? 0;
    }

    /// <summary>One event-type counter, 0 when none.</summary>
    public int GetTodayCount(string characterId, string eventType)
    {
        var field = StatField(eventType);
        // Event types without a counter column report 0 rather than querying.
        if (field is null) return 0;
        return _db.Connection.QueryFirstOrDefault<int?>(@"
SELECT " + field + @" FROM daily_stats
WHERE date = @D AND character_id = @C",
            new { D = TimeUtils.Today(), C = characterId }) ?? 0;
    }

    public List<DailyStats> GetHistory(string characterId, int days = 30)
    {
        return _db.Connection.Query<DailyStats>(@"
SELECT id AS Id, date AS Date, character_id AS CharacterId,
       total_merit AS TotalMerit, mouse_clicks AS MouseClicks,
       keyboard_strokes AS KeyboardStrokes, file_ops AS FileOps,
       active_seconds AS ActiveSeconds
FROM daily_stats
WHERE character_id = @C
ORDER BY date DESC
LIMIT @D", new { C = characterId, D = days }).AsList();
    }

    public long GetTotalEvents(string? characterId = null)
    {
        return characterId is null
            ? _db.Connection.QueryFirstOrDefault<long>("SELECT COUNT(*) FROM merit_events")
            : _db.Connection.QueryFirstOrDefault<long>(
                "SELECT COUNT(*) FROM merit_events WHERE character_id = @C", new { C = characterId });
    }
}

internal sealed class OutboxPending
{
    public long RowId { get; set; }
    public string Id { get; set; } = "";
    public string CharacterId { get; set; } = "";
    public string EventType { get; set; } = "";
    public string EventDate { get; set; } = "";
    /// <summary>The recorded night flag (0 or 1).</summary>
    public int Night { get; set; }
    public string? CreatedAt { get; set; }
}
