/*
 * Merit events from the mouse, the keyboard, file operations, focus hours and manual calls are
 * first appended as tab-separated lines to a log file that sits next to the SQLite database. A
 * background thread and Flush then import those lines into an outbox table. Flush applies the
 * pending outbox batches, which raise merit, rank, milestones and stories. Accept stamps each
 * event with the open batch id and the active character under _stateLock, writes it durably, and
 * wakes the outbox thread. A line leaves the log only after SQLite holds its id, so an event
 * survives a crash that falls between the two steps.
 */
using System.IO;
using ObviZo.Database;
using ObviZo.Database.Dao;

namespace ObviZo.Core;

public class MeritEngine : IDisposable
{
    private readonly Repo _repo;
    private readonly System.Threading.Timer _flushTimer;
    private readonly MeritIntakeLog _intake;
    private readonly System.Threading.Thread _outboxThread;
    /// <summary>
    /// Auto-reset: several Set calls before a wait collapse into one wakeup, which loses nothing
    /// because each import reads the whole log.
    /// </summary>
    private readonly AutoResetEvent _outboxSignal = new(false);
    private readonly object _stateLock = new();
    /// <summary>
    /// Counts the imports the outbox thread makes under _flushGate; it is read through
    /// FlushGateEntries.
    /// </summary>
    private int _flushGateEntries;
    private volatile bool _writerStop;
    /// <summary>
    /// Shared by every intake accepted since the last Flush; Flush clears it so that the next
    /// Accept starts a new batch.
    /// </summary>
    private string? _openBatchId;
    private bool _disposed;
    private DateTime _lastMouseReaction = DateTime.MinValue;
    private DateTime _lastKeyboardReaction = DateTime.MinValue;
    private int _mouseClickAccum;
    private int _keyboardAccum;
    private readonly Random _rng = new();

    public string ActiveCharacterId { get; private set; }

    public MeritEngine(Repo repo, string activeCharacterId, bool startTimer = true)
    {
        _repo = repo;
        ActiveCharacterId = activeCharacterId;

        // With startTimer false, the timer has an infinite due time and period, so it never fires
        // and Flush must be called explicitly. Otherwise the first tick comes after one second and
        // then every second.
        _flushTimer = startTimer
            ? new System.Threading.Timer(_ => Flush(), null, TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(1))
            : new System.Threading.Timer(_ => { }, null, Timeout.Infinite, Timeout.Infinite);
        // The log path is derived from the database path, so each database has its own intake
        // file.
        _intake = new MeritIntakeLog(_repo.Db.DbPath);
        // A background thread, so it does not keep the process alive on exit.
        _outboxThread = new System.Threading.Thread(OutboxLoop) { IsBackground = true, Name = "MeritOutbox" };
        _outboxThread.Start();
    }

    public event Action<Character, double>? OnMeritUpdated;
    public event Action<Character, int>? OnLevelUp;
    public event Action<List<Milestone>>? OnMilestonesReached;
    public event Action<StoryNode>? OnStoryUnlocked;
    public event Action<string>? OnWorkReaction;
    public event Action? OnDailyCapReached;

    /// <summary>连点满 10 次换一次台词（30% 概率响应）</summary>
    public void RecordMouseClick()
    {
        // Accept runs before the reaction check, so every click earns merit whether or not a line
        // is spoken.
        Accept("mouse_click");
        _mouseClickAccum ++;
        if (!ReactionCooldown.ConsumeThreshold(
                ref _mouseClickAccum, 10,
                _lastMouseReaction, DateTime.Now, ReactionCooldown.Mouse))
        {
            return;
        }
        // The roll happens only after the threshold and the cooldown pass. A roll of 0.45 returns
        // here without updating _lastMouseReaction, so the next threshold crossing may try again.
        if (_rng.NextDouble() >= 0.3) return;   // 30% 概率
        _lastMouseReaction = DateTime.Now;
        // At night the night line replaces the mouse line.
        OnWorkReaction?.Invoke(TimeUtils.IsNightTime() ? "react_night" : "react_mouse");
    }

    /// <summary>有效键盘按键；第 20 次换一次台词（20% 概率响应）</summary>
    public void RecordKeyboard()
    {
        Accept("keyboard");
        _keyboardAccum ++;
        if (!ReactionCooldown.ConsumeThreshold(
                ref _keyboardAccum, 20,
                _lastKeyboardReaction, DateTime.Now, ReactionCooldown.Keyboard))
        {
            return;
        }
        // The same pattern as mouse clicks: a failed roll of, say, 0.5 leaves the reaction time
        // unchanged.
        if (_rng.NextDouble() >= 0.2) return;   // 20% 概率
        _lastKeyboardReaction = DateTime.Now;
        OnWorkReaction?.Invoke(TimeUtils.IsNightTime() ? "react_night" : "react_keyboard");
    }

    /// <summary>文件操作事件（复制/删除/移动）</summary>
    public void RecordFileOp()
    {
        Accept("file_op");
    }

    /// <summary>连续专注超过 1 小时，专注时长表情候选台词。第 2/3/4 小时分别加入二/三/四小时梗。</summary>
    public void RecordFocusHour(int consecutiveHours = 1)
    {
        Accept("focus_hour");
        // Examples: 5 hours gives react_focus_4; 1, 0 or a negative value falls through to
        // react_focus.
        var reaction = consecutiveHours switch
        {
            >= 4 => "react_focus_4",
            3 => "react_focus_3",
            2 => "react_focus_2",
            _ => "react_focus",
        };
        OnWorkReaction?.Invoke(reaction);
    }

    /// <summary>空闲后回归台词事件</summary>
    public void RecordIdleAway()
    {
        OnWorkReaction?.Invoke("react_idle");
    }

    /// <summary>空闲后主动工作形成的有效恢复</summary>
    public void RecordIdleResume()
    {
        OnWorkReaction?.Invoke("react_wake");
    }

    /// <summary>手动触发功德（测试用）</summary>
    public void RecordManual(int amount = 1)
    {
        // Each unit becomes its own intake line with its own id; an amount of 0 or less adds
        // nothing.
        for (var i = 0; i < amount; i++) Accept("manual");
    }

    /// <summary>切换当前角色。先把未落库的功德批次按原角色 flush，再切换。</summary>
    public void SwitchCharacter(string characterId)
    {
        // Flush runs first so that the open batch is closed and applied before the id changes.
        // Intakes already carry the character they were accepted under.
        Flush();
        lock (_stateLock)
        {
            ActiveCharacterId = characterId;
        }
    }

    public Character GetActiveCharacter() => _repo.Characters.Get(ActiveCharacterId)!;

    public void Flush()
    {
        // Checked once here as a cheap exit, and again under the gate, because Dispose or
        // DropWithoutFlush can set it while this call waits.
        if (_disposed) return;
        string? batchCharacterId = null;
        double totalGain = 0;
        int oldRank = 0;
        int newRank = 0;
        bool capReached = false;
        bool hasBatchResult = false;

        lock (_flushGate)
        {
            if (_disposed) return;
            // The import comes first so appended intake reaches the outbox before batches are
            // applied. A failed import only logs, and its lines stay in the file.
            ImportIntake();
            lock (_stateLock)
            {
                batchCharacterId = ActiveCharacterId;
                // Clearing the id closes the batch; later Accept calls open a new one.
                _openBatchId = null;
            }
            // When this flag is set, it is cleared and the flush stops right after the import,
            // leaving the outbox batches pending for the next call.
            if (MeritFlushProbe.HaltAfterEnqueue)
            {
                MeritFlushProbe.HaltAfterEnqueue = false;
                return;
            }

            try
            {
                // An exception on one batch breaks the loop, leaving that batch and later ones
                // pending. The outer catch covers a failure of PendingBatchIds itself.
                foreach (var batchId in _repo.Merit.PendingBatchIds())
                {
                    try
                    {
                        var outcome = _repo.Merit.ApplyOutboxBatch(batchId);
                        if (!outcome.Handled) continue;
                        foreach (var dead in outcome.Dead)
                        {
                            Console.Error.WriteLine(
                                $"[MeritEngine] dead-letter {dead.Id} character={dead.CharacterId} " +
                                $"reason={dead.Error}");
                        }
                        if (outcome.Gain > 0)
                        {
                            hasBatchResult = true;
                            // oldRank comes from the first batch that gains and newRank from the
                            // last. So batches going 2→3 and 3→4 report oldRank 2, newRank 4 and
                            // the summed gain, which raises a single level-up.
                            if (oldRank == 0 && totalGain <= 0) oldRank = outcome.OldRank;
                            totalGain += outcome.Gain;
                            newRank = outcome.NewRank;
                            // A gaining batch's character overrides the active id read above, so
                            // events go to the character the batch belonged to.
                            if (!string.IsNullOrEmpty(outcome.CharacterId))
                                batchCharacterId = outcome.CharacterId;
                        }
                        else if (outcome.CapReached)
                        {
                            hasBatchResult = true;
                            capReached = true;
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[MeritEngine] flush error: " + ex.Message);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("[MeritEngine] flush error: " + ex.Message);
                return;
            }
        }

        // Events are raised after _flushGate is released, so slow handlers do not hold up the
        // outbox thread.
        if (!hasBatchResult || batchCharacterId == null)
        {
            return;
        }

        if (totalGain <= 0)
        {
            // 功德为 0（含命中每日上限）
            if (capReached) OnDailyCapReached?.Invoke();
            // The story check still runs with no gain; its own 90-second cooldown limits it.
            TryUnlockStories(batchCharacterId, speak: true);
            return;
        }

        var character = _repo.Characters.Get(batchCharacterId);
        if (character == null) return;

        OnMeritUpdated?.Invoke(character, totalGain);

        if (newRank > oldRank)
        {
            OnLevelUp?.Invoke(character, newRank);
        }

        // Milestones are checked against the reloaded total, which already includes this flush's
        // gain.
        var milestones = _repo.Milestones.CheckAndUnlock(batchCharacterId, character.TotalMerit);
        if (milestones.Count > 0)
        {
            OnMilestonesReached?.Invoke(milestones);
        }

        TryUnlockStories(batchCharacterId, speak: true);
    }

    private void Accept(string eventType)
    {
        MeritIntake intake;
        lock (_stateLock)
        {
            // The same batch id is reused until Flush clears it; each intake still gets its own
            // id, which is the key for duplicate checks.
            _openBatchId ??= Guid.NewGuid().ToString("N");
            intake = new MeritIntake(
                Guid.NewGuid().ToString("N"),
                _openBatchId,
                ActiveCharacterId,
                eventType,
                TimeUtils.Today(),
                TimeUtils.IsNightTime(),
                TimeUtils.NowIso());
        }
        // The append happens outside _stateLock because the log has its own lock. It is synced to
        // disk before the thread is signalled.
        _intake.Append(intake);
        _outboxSignal.Set();
    }

    private void OutboxLoop()
    {
        // After an import that left lines behind, the thread polls every 500 ms instead of waiting
        // for a new event.
        var retry = false;
        while (!_writerStop)
        {
            try
            {
                // While PauseImport is set, the thread only waits on the signal and imports
                // nothing.
                if (MeritFlushProbe.PauseImport)
                {
                    _outboxSignal.WaitOne();
                    continue;
                }
                if (!retry) _outboxSignal.WaitOne();
                else _outboxSignal.WaitOne(500);
                // Dispose and DropWithoutFlush set the signal to release this wait, so stop is
                // checked right after waking.
                if (_writerStop) break;
                if (MeritFlushProbe.PauseImport) continue;
                lock (_flushGate)
                {
                    if (_writerStop || _disposed) break;
                    Interlocked.Increment(ref _flushGateEntries);
                    // ImportIntake returns false whenever any line remains in the log, which
                    // switches the loop to polling.
                    retry = !ImportIntake();
                }
            }
            catch (Exception ex)
            {
                // After an exception the thread waits 500 ms before looping, so a persistent
                // failure does not spin.
                retry = true;
                Console.Error.WriteLine("[MeritEngine] intake writer kept running: " + ex.Message);
                if (_writerStop) break;
                _outboxSignal.WaitOne(500);
            }
        }
    }

    /// <summary>
    /// Returns true only when there are no torn lines, every valid line is in the outbox and
    /// compaction succeeded. Callers hold _flushGate so that two imports never interleave.
    /// </summary>
    private bool ImportIntake()
    {
        IntakeFile file;
        try
        {
            file = _intake.Read();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[MeritEngine] intake read kept the log: " + ex.Message);
            return false;
        }

        if (file.Torn > 0)
        {
            Console.Error.WriteLine($"[MeritEngine] intake has {file.Torn} unreadable line(s)");
        }

        var drop = new HashSet<string>();
        // Torn lines are never dropped, so while any exist this returns false and the outbox
        // thread keeps polling.
        var allImported = file.Torn == 0;
        foreach (var intake in file.Valid)
        {
            try
            {
                // The OutboxHas check makes re-import idempotent. A line left behind by a crash
                // after enqueue but before compaction is dropped without a second insert.
                if (!_repo.Merit.OutboxHas(intake.Id))
                {
                    Submit(intake);
                }
                // An id is added only after it is confirmed in SQLite; failed lines stay in the
                // log for the next import.
                drop.Add(intake.Id);
            }
            catch (Exception ex)
            {
                allImported = false;
                Console.Error.WriteLine($"[MeritEngine] intake kept {intake.Id}: {ex.Message}");
            }
        }

        try
        {
            // Compaction runs even after failures, removing only the confirmed ids.
            _intake.Compact(drop);
        }
        catch (Exception ex)
        {
            allImported = false;
            Console.Error.WriteLine("[MeritEngine] intake compact kept the log: " + ex.Message);
        }
        return allImported;
    }

    internal int FlushGateEntries => Volatile.Read(ref _flushGateEntries);
    internal int IntakeLines => _intake.LineCount();

    /// <summary>
    /// Polls about every millisecond, signalling the outbox thread each time, until every valid
    /// line has an outbox row and there are no torn lines. It throws once the deadline passes,
    /// which any torn line makes certain.
    /// </summary>
    internal void WaitUntilDurable(int timeoutMs = 5_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (true)
        {
            _outboxSignal.Set();
            if (MissingIntake() == 0) return;
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("merit intake is not in sqlite");
            Thread.Sleep(1);
        }
    }

    private int MissingIntake()
    {
        IntakeFile file;
        try { file = _intake.Read(); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[MeritEngine] intake read is not durable: " + ex.Message);
            // A read failure counts as one missing line, so the wait continues rather than
            // reporting success.
            return 1;
        }
        var missing = file.Torn;
        foreach (var intake in file.Valid)
        {
            if (!_repo.Merit.OutboxHas(intake.Id)) missing ++;
        }
        return missing;
    }

    /// <summary>
    /// Enqueues up to twice. After each failure, OutboxHas decides whether the insert committed
    /// despite the exception; if it did, the call returns as success. If the second attempt fails
    /// and the row is absent, that exception is rethrown and ImportIntake keeps the line.
    /// </summary>
    internal void Submit(MeritIntake intake)
    {
        try
        {
            _repo.Merit.EnqueueIntake(intake);
        }
        catch (Exception ex)
        {
            if (_repo.Merit.OutboxHas(intake.Id))
            {
                Console.Error.WriteLine(
                    $"[MeritEngine] outbox commit surfaced as failure, keeping {intake.Id}: {ex.Message}");
                return;
            }
            try
            {
                _repo.Merit.EnqueueIntake(intake);
            }
            catch (Exception retry)
            {
                if (_repo.Merit.OutboxHas(intake.Id))
                {
                    Console.Error.WriteLine(
                        $"[MeritEngine] outbox commit surfaced as failure, keeping {intake.Id}: " +
                        retry.Message);
                    return;
                }
                Console.Error.WriteLine($"[MeritEngine] outbox rejected {intake.Id}: {retry.Message}");
                throw;
            }
        }
    }

    /// <summary>
    /// Stops without a final Flush, so remaining log lines and pending outbox batches stay for a
    /// later run. _disposed is set first so that timer ticks and Flush return at once.
    /// </summary>
    internal void DropWithoutFlush()
    {
        _disposed = true;
        _writerStop = true;
        _outboxSignal.Set();
        _flushTimer.Dispose();
        _outboxThread.Join(1_000);
        _intake.Dispose();
    }

    /// <summary>每日登录处理：更新连续天数 + 好感度 + 检查剧情</summary>
    public int ProcessDailyLogin()
    {
        string active;
        lock (_stateLock)
        {
            active = ActiveCharacterId;
        }
        // Compared before UpdateConsecutiveLogin changes the login date, so the affinity point is
        // added only on the first login of the day. A missing character compares as first.
        var firstToday = _repo.Characters.Get(active)?.LastLoginDate != TimeUtils.Today();
        var newDays = _repo.Characters.UpdateConsecutiveLogin(active);
        if (firstToday) _repo.Characters.AddAffinityPoints(active, 1);
        TryUnlockStories(active, speak: true);
        return newDays;
    }

    /// <summary>检查并解锁到期剧情；speak=true 时对每个解锁的剧情触发 OnStoryUnlocked。
    /// allDue=true 时一次解锁全部到期剧情且跳过冷却。</summary>
    private static readonly TimeSpan StoryUnlockCooldown = TimeSpan.FromSeconds(90);
    /// <summary>
    /// Serializes ImportIntake and batch application between Flush and the outbox thread.
    /// </summary>
    private readonly object _flushGate = new();
    /// <summary>
    /// Set only when a speaking call actually unlocks something.
    /// </summary>
    private DateTime _lastStoryUnlock = DateTime.MinValue;

    public List<StoryNode> TryUnlockStories(string? characterId = null, bool speak = false, bool allDue = false)
    {
        string active;
        if (string.IsNullOrEmpty(characterId))
        {
            lock (_stateLock)
            {
                active = ActiveCharacterId;
            }
        }
        else
        {
            active = characterId;
        }
        try
        {
            // 剧情对话冷却：90 秒内不重复触发
            if (speak && !allDue && DateTime.Now - _lastStoryUnlock < StoryUnlockCooldown)
            {
                return new List<StoryNode>();
            }
            var ch = _repo.Characters.Get(active);
            if (ch == null) return new List<StoryNode>();

            var stats = _repo.GlobalStats.Get();
            var calendarDays = TimeUtils.CalendarDaysTogether(stats.InstallDate, DateTime.Now);
            var unlocked = allDue
                ? _repo.Stories.UnlockAllDue(active, calendarDays, ch.AffinityLevel)
                : _repo.Stories.CheckAndUnlock(active, calendarDays, ch.AffinityLevel);

            if (unlocked.Count == 0) return unlocked;

            if (speak)
            {
                _lastStoryUnlock = DateTime.Now;
                foreach (var node in unlocked)
                    OnStoryUnlocked?.Invoke(node);
            }

            // Adds 5 affinity points per unlocked node whether or not it was spoken; 3 nodes add
            // 15.
            _repo.Characters.AddAffinityPoints(active, 5 * unlocked.Count);
            return unlocked;
        }
        catch
        {
            return new List<StoryNode>();
        }
    }

    /// <summary>
    /// Order matters: the timer stops first so no tick races the final flush. Stop and the signal
    /// release the outbox thread. Flush then imports the remaining intake and applies batches.
    /// _disposed is set last, because Flush returns immediately once it is true.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _flushTimer.Dispose();
        _writerStop = true;
        _outboxSignal.Set();
        Flush();
        _outboxThread.Join(1_000);
        _intake.Dispose();
        _disposed = true;
    }
}

/// <summary>The durable source of intake that SQLite has not acknowledged.</summary>
public sealed class MeritIntakeLog : IDisposable
{
    private readonly string _path;
    private FileStream? _stream;
    private StreamWriter? _writer;
    private readonly object _gate = new();
    /// <summary>
    /// Starts at -1, so the first Read records the count. A message is printed only when the torn
    /// count changes.
    /// </summary>
    private int _announcedTorn = -1;

    public MeritIntakeLog(string databasePath)
    {
        // For example, a database at data/merit.db gets its log at data/merit.db.intake.
        _path = databasePath + ".intake";
        var dir = Path.GetDirectoryName(_path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        OpenWriter();
    }

    public string FilePath => _path;
    public int TornLines { get; private set; }

    public void Append(MeritIntake intake)
    {
        // Formatting happens outside the lock; only the write and the disk sync are serialized.
        var line = Format(intake);
        lock (_gate)
        {
            // Reopens the writer if a failed Compact left it closed.
            EnsureWriter();
            _writer!.WriteLine(line);
            _writer.Flush();
            // Flush(true) pushes the bytes to disk before Append returns, so an event that has
            // been signalled is already durable.
            _stream!.Flush(true);
        }
    }

    public IntakeFile Read()
    {
        lock (_gate)
        {
            var valid = new List<MeritIntake>();
            var torn = 0;
            // Torn lines are counted here, not removed; Compact keeps them.
            var lines = ReadRawLocked();
            foreach (var line in lines)
            {
                if (TryParse(line, out var intake)) valid.Add(intake);
                else torn++;
            }
            TornLines = torn;
            if (torn != _announcedTorn)
            {
                _announcedTorn = torn;
                if (torn > 0) Console.Error.WriteLine($"[MeritIntake] keeping {torn} unreadable line(s)");
            }
            return new IntakeFile(valid, torn);
        }
    }

    public int LineCount()
    {
        lock (_gate) return ReadRawLocked().Count(line => line.Length > 0);
    }

    /// <summary>
    /// Rewrites the log without the dropped ids and keeps unparseable lines verbatim. It writes a
    /// temp file and moves it over the log, so the log is replaced whole. The writer is closed for
    /// the rewrite; the finally block reopens it if any step failed, and if that reopen also fails,
    /// Append reopens through EnsureWriter.
    /// </summary>
    public void Compact(IReadOnlySet<string> dropIds)
    {
        lock (_gate)
        {
            try
            {
                var keep = new List<string>();
                var torn = 0;
                foreach (var line in ReadRawLocked())
                {
                    if (!TryParse(line, out var intake))
                    {
                        keep.Add(line);
                        torn++;
                        continue;
                    }
                    if (!dropIds.Contains(intake.Id)) keep.Add(line);
                }
                TornLines = torn;
                // Unlike Read, this announces only a nonzero torn count.
                if (torn > 0 && torn != _announcedTorn)
                {
                    _announcedTorn = torn;
                    Console.Error.WriteLine($"[MeritIntake] keeping {torn} unreadable line(s)");
                }

                CloseWriter();
                // The probe flag is cleared and throws after the writer is closed, which exercises
                // the reopen in the finally block.
                if (MeritFlushProbe.FailNextIntakeRewrite)
                {
                    MeritFlushProbe.FailNextIntakeRewrite = false;
                    throw new IOException("intake compact failed");
                }
                var tmp = _path + ".tmp";
                // An empty keep list writes an empty file; otherwise every line ends with a
                // newline.
                File.WriteAllText(tmp, keep.Count == 0 ? "" : string.Join('\n', keep) + "\n");
                File.Move(tmp, _path, overwrite: true);
                OpenWriter();
            }
            finally
            {
                if (_writer == null)
                {
                    try
                    {
                        OpenWriter();
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine("[MeritIntake] writer reopen failed: " + ex.Message);
                    }
                }
            }
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            CloseWriter();
        }
    }

    private void EnsureWriter()
    {
        if (_writer == null) OpenWriter();
    }

    private List<string> ReadRawLocked()
    {
        // This flag fails exactly one read and then clears itself.
        if (MeritFlushProbe.FailNextIntakeRead)
        {
            MeritFlushProbe.FailNextIntakeRead = false;
            throw new IOException("intake read failed");
        }

        var lines = new List<string>();
        if (!File.Exists(_path)) return lines;
        // FileShare.ReadWrite lets this read proceed while the append stream is open.
        using var stream = new FileStream(_path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        using var reader = new StreamReader(stream, System.Text.Encoding.UTF8);
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            // Empty lines are skipped, so blank lines never count as torn.
            if (line.Length > 0) lines.Add(line);
        }
        return lines;
    }

    private void OpenWriter()
    {
        CloseWriter();
        // Runs before every open, so a record appended later never joins a partial last line; that
        // partial line stays torn on its own.
        SeparateTornTail();
        _stream = new FileStream(
            _path,
            FileMode.Append,
            FileAccess.Write,
            FileShare.ReadWrite);
        // No byte-order mark, so no preamble bytes land in front of a record.
        _writer = new StreamWriter(_stream, new System.Text.UTF8Encoding(false));
    }

    private void SeparateTornTail()
    {
        if (!File.Exists(_path)) return;
        using var stream = new FileStream(_path, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
        if (stream.Length == 0) return;
        stream.Seek(-1, SeekOrigin.End);
        // Only the last byte is inspected: an empty file or one already ending in a newline is
        // left as is.
        if (stream.ReadByte() == '\n') return;
        stream.WriteByte((byte)'\n');
        stream.Flush(true);
    }

    private void CloseWriter()
    {
        var writer = _writer;
        var stream = _stream;
        _writer = null;
        _stream = null;
        // Disposing the writer also closes its stream, so the stream is disposed separately only
        // when there was no writer.
        try { writer?.Dispose(); } catch { /* handle may already be gone */ }
        if (writer == null)
        {
            try { stream?.Dispose(); } catch { /* handle may already be gone */ }
        }
    }

    /// <summary>
    /// Seven tab-separated fields, with the night flag written as 1 or 0.
    /// </summary>
    private static string Format(MeritIntake intake) => string.Join('\t',
        intake.Id, intake.BatchId, intake.CharacterId, intake.EventType, intake.EventDate,
        intake.Night ? "1" : "0", intake.CreatedAt);

    /// <summary>
    /// A line with fewer than seven fields, or an empty id or batch id, is torn. Extra fields are
    /// ignored, and any night value other than 1 reads as false.
    /// </summary>
    private static bool TryParse(string line, out MeritIntake intake)
    {
        intake = default;
        var fields = line.Split('\t');
        if (fields.Length < 7) return false;
        if (fields[0].Length == 0 || fields[1].Length == 0) return false;
        intake = new MeritIntake(
            fields[0], fields[1], fields[2], fields[3],
            fields[4], fields[5] == "1", fields[6]);
        return true;
    }
}

/// <summary>
/// Valid holds the parsed records; Torn counts the lines that failed to parse.
/// </summary>
public readonly record struct IntakeFile(List<MeritIntake> Valid, int Torn);
