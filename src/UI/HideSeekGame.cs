/*
 * Runs a timed hide-and-seek round. Start scans the Desktop, Documents and Downloads for candidate
 * folders and lets the planner choose one. It then plants a real shortcut, two decoys and
 * footprint text files, recording each path in a manifest and in the Planted set. A later launch
 * through a shortcut arrives in HandleSecondInstance, which ends the round through Win or Lose,
 * and the one-second timer calls Lose at zero. Every ending goes through FinishRound, which stops
 * the timer, closes the clue window and deletes the manifest entries the app still owns. The
 * internal override fields let tests redirect manifest, deletion, path probing and shortcut
 * writes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>
/// 找找桌面上的宝贝: plant a shortcut that looks like a real document but just
/// starts the app, find it by double-clicking.
/// </summary>
public static class HideSeekGame
{
    /// <summary>
    /// Round length; _left counts down from it, and Win and Lose derive elapsed time from it.
    /// </summary>
    public const int DurationSeconds = 60;

    /// <summary>
    /// Budget for ScanSpots: it stops dequeuing after this many directories and stops enqueuing
    /// once explored plus queued reaches it.
    /// </summary>
    private const int MaxVisited = 400;
    /// <summary>
    /// Cap on sketches kept for each pooled depth.
    /// </summary>
    private const int PerDepth = 25;
    /// <summary>
    /// Most random subfolders enqueued from any one directory.
    /// </summary>
    private const int FanOut = 8;

    /// <summary>
    /// Compared case-insensitively like Windows paths, so "Desktop\X.lnk" and "desktop\x.LNK"
    /// match; the file watcher's IgnorePath filter reads it through IsPlanted.
    /// </summary>
    private static readonly HashSet<string> Planted = new(StringComparer.OrdinalIgnoreCase);

    public static bool IsPlaying { get; private set; }

    /// <summary>
    /// Fakes a running Easy round with 40 seconds left so the Win and Lose guards pass; a win then
    /// counts 20 seconds elapsed.
    /// </summary>
    internal static void ArmRoundForTest() { IsPlaying = true; _ending = false; _left = 40; _difficulty = HideSeekDifficulty.Easy; }

    /// <summary>Return the singleton/planting state to nothing — paired with
    /// ArmRoundForTest so a test doesn't leave a fake "round in progress" behind.</summary>
    internal static void ResetRoundForTest() { IsPlaying = false; _ending = false; Planted.Clear(); ManifestPathOverride = null; DeleteOverride = null; PathStateOverride = null; FailNextShortcutWrite = false; }

    /// <summary>
    /// Replaced by both RecoverAbandoned and DeletePlanted, so it reflects whichever cleanup ran
    /// last.
    /// </summary>
    public static List<string> LastRecoveryReport { get; private set; } = new();

    /// <summary>
    /// ManifestPathOverride takes precedence over the default location.
    /// </summary>
    private static string ManifestFile => ManifestPathOverride ?? HideSeekManifest.DefaultPath;

    /// <summary>
    /// Cleans up after a round that never reached FinishRound. It passes OwnsEntry, ReadShortcut
    /// and DeleteOwned as callbacks, so recovery uses the same ownership test and deletion path as
    /// a normal round end.
    /// </summary>
    public static void RecoverAbandoned()
    {
        LastRecoveryReport = HideSeekRecovery.BuildRecoveryReport(
            ManifestFile,
            @"D:\player\Documents\xwechat_files\Backup",
            HideSeekRecovery.KnownResidueDay,
            OwnsEntry,
            ReadShortcut,
            DeleteOwned);
    }

    /// <summary>
    /// When set, replaces the default manifest location everywhere ManifestFile is read.
    /// </summary>
    internal static string? ManifestPathOverride;
    /// <summary>
    /// When set, DeleteOwned calls it instead of deleting from disk.
    /// </summary>
    internal static Action<string>? DeleteOverride;
    /// <summary>
    /// When set, UniquePath's free-name probe uses it instead of the disk.
    /// </summary>
    internal static Func<string, HideSeekPathState>? PathStateOverride;
    /// <summary>
    /// One-shot: the next WriteShortcut clears it and throws, which exercises Plant's rollback.
    /// </summary>
    internal static bool FailNextShortcutWrite;

    /// <summary>Force a round into one of its outcomes without playing, so tests
    /// can drive the exact Win -> reset-IsPlaying order plus every later-step
    /// failure branch.</summary>
    internal static void EndForTest(string kind)
    {
        // Arms first, since every ending returns at once unless IsPlaying is true and _ending is
        // false.
        ArmRoundForTest();
        switch (kind)
        {
            case "win": Win(); break;
            case "lose": Lose(); break;
            case "giveup": GiveUpFromTray(); break;
            // Any unrecognised kind goes through the exit cleanup, which ends the round without
            // win or lose feedback.
            default: CleanupOnExit(); break;
        }
    }

    /// <summary>
    /// Null or empty paths never count as planted.
    /// </summary>
    public static bool IsPlanted(string path) => !string.IsNullOrEmpty(path) && Planted.Contains(path);

    /// <summary>
    /// Drop file holding a launch's command-line payload, under the roaming application data
    /// folder.
    /// </summary>
    public static string WakeFilePath() => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObviZo", "wake.cmd");

    public static void WriteWakePayload(string payload)
    {
        var file = WakeFilePath();
        // WriteAllText does not create missing folders, so the folder is made first; a null
        // payload is written as an empty file.
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllText(file, payload ?? "");
    }

    /// <summary>
    /// Consumes the payload: the file is deleted after reading so the same payload is not handled
    /// twice. A missing file or a read error yields "", and a failed delete still returns the text.
    /// </summary>
    public static string ReadWakePayload()
    {
        try
        {
            var file = WakeFilePath();
            if (!File.Exists(file)) return "";
            var text = File.ReadAllText(file);
            try { File.Delete(file); } catch { }
            return text;
        }
        catch { return ""; }
    }

    /// A second launch lands here: during a round Found wins, Decoy teases and
    /// any other launch counts as a loss; outside a round the main window shows.
    public static void HandleSecondInstance(string payload)
    {
        var wake = HideSeekWake.Parse(payload);
        // Found and Decoy count only during a round; afterwards a leftover shortcut just falls
        // through to showing the main window.
        if (wake == HideSeekWakeKind.Found && IsPlaying) { Win(); return; }
        if (wake == HideSeekWakeKind.Decoy && IsPlaying)
        {
            // A decoy does not end the round, so the timer keeps counting down.
            ObviZo.Core.HideSeekSteam.OnDecoy(App.Steam);
            HideSeekTeaseWindow.ShowTease();
            return;
        }
        if (IsPlaying) { Lose(); return; }
        App.MainWindow?.Show(); App.MainWindow?.Activate();
    }

    public static void Start()
    {
        // Only one mini-game runs at a time; each busy check returns before the scan, so nothing
        // is planted.
        if (GomokuGame.IsOpen)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("gomoku.busy"), true);
            return;
        }
        if (FeihuaGame.IsOpen)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("feihua.busy"), true);
            return;
        }
        if (DoudizhuGame.IsOpen)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("doudizhu.busy"), true);
            return;
        }
        if (IsPlaying)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("seek.busy"), true);
            return;
        }
        // The scan runs on the calling thread and reads up to MaxVisited directories.
        var spots = ScanSpots();
        if (spots.Count == 0)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("seek.no_folder"), true);
            return;
        }
        var plan = HideSeekPlanner.Pick(spots, new Random());
        var watcher = App.FileWatcher;
        // The watcher is off while files are planted; the finally block schedules its restore
        // whether planting succeeds, fails or throws.
        if (watcher != null) watcher.Enabled = false;
        var planted = false;
        try { planted = TryPlant(plan); }
        catch (Exception ex) { Console.Error.WriteLine("[HideSeek] start aborted: " + ex.Message); }
        finally
        {
            if (watcher != null)
            {
                var w = watcher;
                // Let change events queued by this round actually dispatch
                // first; then restore via ApplyEnabled from the saved
                // "listen_files" setting.
                var delay = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                // After the restore, IgnorePath filters planted paths. It is set on every Start,
                // including ones whose planting failed.
                delay.Tick += (_, _) => { delay.Stop(); w.ApplyEnabled(App.Repo.Settings.GetBool("listen_files")); w.IgnorePath = IsPlanted; };
                delay.Start();
            }
        }
        // A failed plant shows the same message as an empty scan.
        if (!planted)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("seek.no_folder"), true);
            return;
        }
        // Round state is set only once planting succeeded; _difficulty is read later by Win, Lose
        // and the clue text.
        IsPlaying = true;
        _ending = false;
        _difficulty = plan.Difficulty;
        _left = DurationSeconds;
        App.MainWindow?.Hide();
        // The clue window is created from the plan and the full duration; each timer tick updates
        // its seconds.
        _clue = new HideSeekClueWindow(ClueText(plan), _left, RoundLabel(plan.Difficulty));
        _clue.Show();
        // One tick per second; with 60 seconds, the 60th tick brings _left to 0 and calls Lose.
        _timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _timer.Tick += (_, _) =>
        {
            if (!IsPlaying) return;   // a round that just ended won't be clocked twice
            _left--;
            _clue?.SetSeconds(_left);
            if (_left <= 0) { Lose(); }
        };
        _timer.Start();
    }

    private static System.Windows.Threading.DispatcherTimer? _timer;
    private static HideSeekClueWindow? _clue;
    /// <summary>
    /// Seconds remaining in the round.
    /// </summary>
    private static int _left;
    /// <summary>
    /// True only while FinishRound runs, so a Win or Lose triggered during cleanup returns early.
    /// </summary>
    private static bool _ending;
    /// <summary>
    /// Not reset by FinishRound, so Lose can still read it after EndRound.
    /// </summary>
    private static HideSeekDifficulty _difficulty;

    /// <summary>
    /// FinishRound runs even with no active round, so exit still cleans the manifest.
    /// </summary>
    public static void CleanupOnExit()
    {
        FinishRound();
    }

    /// <summary>
    /// Same path as the timer running out.
    /// </summary>
    public static void GiveUpFromTray() => Lose();

    private static void Win()
    {
        if (!IsPlaying || _ending) return;
        // Capture the round before EndRound: a Hard win may beat the record and
        // must be compared/announced against the time left on the table, not 0.
        var roundDifficulty = _difficulty;
        // Floored at 1, so a win in the first second records 1 s; with 47 seconds left it is 60 -
        // 47 = 13 s.
        var elapsed = Math.Max(1, DurationSeconds - _left);
        EndRound();
        HideSeekHardResult? hard = null;
        if (roundDifficulty == HideSeekDifficulty.Hard)
        {
            // If recording fails, hard stays null and WinText falls back to the plain win line.
            try { hard = App.Repo.HideSeek.RecordHardWin(elapsed); } catch { }
        }
        HideSeekSteam.OnWin(App.Steam, roundDifficulty, hard);
        try { InteractionLogger.Seek(App.Repo, true); } catch { }
        // Without a main window, the reaction, message, AI cue and memory note are skipped, but
        // the win is already logged.
        if (App.MainWindow is not { } w) return;
        w.Show(); w.Activate();
        try { App.CharacterManager.PlayReaction(AnimState.Tickle); } catch { }
        // False unless the round was Hard and the record call returned a personal best.
        var pb = hard?.IsPersonalBest ?? false;
        w.ShowFloatingText(WinText(roundDifficulty, hard), true);
        DeskSpeak.MaybeAi("seek_end", DeskAiReact.SeekCue(true, roundDifficulty.ToString(), elapsed, pb));
        try { MemoryRuntime.Note(App.Repo, "play", "seek"); } catch { }
    }

    /// <summary>
    /// Picks one of four lines: plain for non-Hard or no result, first-win when WinCount is 1,
    /// personal best, otherwise time with previous best and rank.
    /// </summary>
    private static string WinText(HideSeekDifficulty difficulty, HideSeekHardResult? hard)
    {
        if (difficulty != HideSeekDifficulty.Hard || hard is not { } h)
            return I18n.T("seek.win");
        if (h.WinCount == 1)
            return I18n.T("seek.win.hard.first",
                ("s", h.ElapsedSeconds.ToString()));
        if (h.IsPersonalBest)
            return I18n.T("seek.win.hard.pb",
                ("s", h.ElapsedSeconds.ToString()));
        // A null PreviousBest falls back to this round's time; for example s=20, best=15, rank=3.
        return I18n.T("seek.win.hard",
            ("s", h.ElapsedSeconds.ToString()),
            ("best", (h.PreviousBest ?? h.ElapsedSeconds).ToString()),
            ("rank", h.Rank.ToString()));
    }

    private static void Lose()
    {
        if (!IsPlaying || _ending) return;
        // Floored at 0 rather than 1; a timer run-out gives 60.
        var elapsed = Math.Max(0, DurationSeconds - _left);
        EndRound();
        try { InteractionLogger.Seek(App.Repo, false); } catch { }
        if (App.MainWindow is not { } w) return;
        w.Show(); w.Activate();
        try { App.CharacterManager.PlayReaction(AnimState.Spin); } catch { }
        w.ShowFloatingText(LoseText(), true);
        // _difficulty still holds this round's value here, because FinishRound leaves it alone.
        DeskSpeak.MaybeAi("seek_end", DeskAiReact.SeekCue(false, _difficulty.ToString(), elapsed, false));
        try { MemoryRuntime.Note(App.Repo, "play", "seek"); } catch { }
    }

    /// One of eight lose lines, picked at random.
    private static string LoseText() => I18n.T($"seek.lose.{Random.Shared.Next(8)}");

    private static void EndRound() => FinishRound();

    /// <summary>
    /// The timer stops first so no tick can call Lose mid-cleanup, then the window closes and the
    /// files go. The finally block clears IsPlaying even if deletion throws, so the exception still
    /// surfaces but the round never stays stuck.
    /// </summary>
    private static void FinishRound()
    {
        _ending = true;
        try
        {
            StopTimer();
            CloseClue();
            DeletePlanted();
        }
        finally
        {
            IsPlaying = false;
            _ending = false;
        }
    }

    /// <summary>
    /// Nulling it lets the next Start build a fresh timer.
    /// </summary>
    private static void StopTimer() { _timer?.Stop(); _timer = null; }

    private static void CloseClue()
    {
        // Close errors are ignored so cleanup still reaches file deletion.
        try { _clue?.Close(); } catch { }
        _clue = null;
    }

    private static void DeletePlanted()
    {
        // Only entries OwnsEntry accepts are passed to DeleteOwned; the in-memory set is cleared
        // regardless.
        LastRecoveryReport = HideSeekRecovery.CleanManifest(
            ManifestFile, OwnsEntry, DeleteOwned);
        Planted.Clear();
    }

    private static void DeleteOwned(string path)
    {
        if (DeleteOverride != null) { DeleteOverride(path); return; }
        File.Delete(path);
    }

    /// <summary>
    /// Upserts by case-insensitive path. An existing C:\a.lnk with "--seek decoy" is replaced by a
    /// planned C:\A.LNK with "--seek found", while an identical plant is left in place. An
    /// unreadable manifest throws instead of being overwritten, which Plant turns into a rollback.
    /// </summary>
    internal static void MergeIntoManifest(IReadOnlyList<HideSeekPlantedFile> planned, string? path = null)
    {
        var manifestPath = path ?? ManifestFile;
        var load = HideSeekManifest.Read(manifestPath);
        if (load.Unavailable != null)
            throw new IOException($"清单暂时不可读，未覆盖 {load.Unavailable}");
        var entries = new List<HideSeekPlantedFile>();
        // For a quarantined manifest the old entries are dropped and only the planned ones are
        // saved.
        if (load.Quarantine == null)
            foreach (var e in load.Files) if (!string.IsNullOrWhiteSpace(e.Path)) entries.Add(e);
        foreach (var entry in planned)
        {
            if (string.IsNullOrWhiteSpace(entry.Path)) continue;
            var existing = entries.FindIndex(old =>
                string.Equals(old.Path, entry.Path, StringComparison.OrdinalIgnoreCase));
            if (existing < 0)
                entries.Add(entry);
            else if (!SamePlant(entries[existing], entry))
                entries[existing] = entry;
        }
        HideSeekManifest.Save(entries, manifestPath);
    }

    /// <summary>
    /// Kind and body are compared exactly, target ignoring case, args after trimming, so " --seek
    /// found" equals "--seek found".
    /// </summary>
    private static bool SamePlant(HideSeekPlantedFile a, HideSeekPlantedFile b)
        => string.Equals(a.Kind, b.Kind, StringComparison.Ordinal)
           && string.Equals(a.Target, b.Target, StringComparison.OrdinalIgnoreCase)
           && string.Equals(a.Args?.Trim(), b.Args?.Trim(), StringComparison.Ordinal)
           && string.Equals(a.Body, b.Body, StringComparison.Ordinal);

    /// <summary>
    /// Turns any exception from Plant into false after logging it.
    /// </summary>
    internal static bool TryPlant(HideSeekPlan plan)
    {
        try { return Plant(plan); }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[HideSeek] start aborted: " + ex.Message);
            return false;
        }
    }

    private static bool Plant(HideSeekPlan plan)
    {
        // Cleared first so paths from an earlier round are not counted in this one.
        Planted.Clear();
        // Falls back to the main module's file name when ProcessPath is null.
        var app = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
        if (string.IsNullOrEmpty(app) || !Directory.Exists(plan.Directory)) return false;
        var names = DisguiseNames(plan.Disguise);
        // app.ico: the real one, and a clean .exe fallback if it's ever missing
        var icon = Path.Combine(App.AssetsRoot, "app.ico");
        if (!File.Exists(icon)) icon = app;
        var path = UniquePath(plan.Directory, names[0] + ".lnk");
        var decoy0 = UniquePath(plan.Directory, names[1] + ".lnk");
        var decoy1 = UniquePath(plan.Directory, names[2] + ".lnk");
        var entries = new List<HideSeekPlantedFile>
        {
            ShortcutEntry(path, app, "--seek found"),
            ShortcutEntry(decoy0, app, "--seek decoy"),
            ShortcutEntry(decoy1, app, "--seek decoy"),
        };
        // Adds a footprint text file in each existing folder FootprintAncestors returns for the
        // plan.
        foreach (var ancestor in HideSeekPlanner.FootprintAncestors(plan.Directory, plan.RootPath))
        {
            if (!Directory.Exists(ancestor)) continue;
            var p = UniquePath(ancestor, I18n.T("seek.file.footprint"));
            entries.Add(new HideSeekPlantedFile { Path = p, Kind = "footprint", Body = I18n.T("seek.footprint_body") });
        }
        // Free paths are noted before any write, so a rollback deletes only files this call
        // created, never files already there.
        var createdByUs = new List<string>();
        foreach (var entry in entries)
            if (HideSeekRecovery.ProbePath(entry.Path) == HideSeekPathState.Missing)
                createdByUs.Add(entry.Path);
        try
        {
            // Each successful WriteShortcut adds its path to Planted.
            WriteShortcut(path, app, "--seek found", icon);
            var decoyIcon = DecoyIcon(plan.Disguise);
            WriteShortcut(decoy0, app, "--seek decoy", decoyIcon);
            WriteShortcut(decoy1, app, "--seek decoy", decoyIcon);
            foreach (var entry in entries.Where(e => e.Kind == "footprint"))
            {
                File.WriteAllText(entry.Path, entry.Body ?? "");
                Planted.Add(entry.Path);
            }
            // The manifest is written last; if it throws, every file created above is deleted and
            // Planted is cleared.
            MergeIntoManifest(entries);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine("[HideSeek] plant aborted: " + ex.Message);
            foreach (var p in createdByUs)
                try { File.Delete(p); } catch { }
            Planted.Clear();
            return false;
        }
        return true;
    }

    /// <summary>
    /// If "Photo.lnk" is taken it tries "Photo (2).lnk" through "Photo (29).lnk", then returns
    /// "Photo-&lt;32 hex&gt;.lnk" without probing.
    /// </summary>
    internal static string UniquePath(string dir, string fileName)
    {
        var path = Path.Combine(dir, fileName);
        if (PathIsMissing(path)) return path;
        var stem = Path.GetFileNameWithoutExtension(fileName);
        var ext = Path.GetExtension(fileName);
        for (var i = 2; i < 30; i++)
        {
            var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
            if (PathIsMissing(candidate)) return candidate;
        }
        return Path.Combine(dir, $"{stem}-{Guid.NewGuid():N}{ext}");
    }

    private static bool PathIsMissing(string path)
        => (PathStateOverride?.Invoke(path) ?? HideSeekRecovery.ProbePath(path))
           == HideSeekPathState.Missing;

    private static HideSeekPlantedFile ShortcutEntry(string path, string exe, string args)
        => new() { Path = path, Kind = "shortcut", Target = exe, Args = args };

    /// <summary>
    /// Reads what is now on disk (shortcut target and arguments, or footprint text) and lets
    /// HideSeekOwnership compare it with the entry; unknown kinds are never owned. Read errors
    /// propagate to the caller.
    /// </summary>
    internal static bool OwnsEntry(HideSeekPlantedFile entry)
    {
        if (entry.Kind == "shortcut")
        {
            var (target, args) = ReadShortcut(entry.Path);
            return HideSeekOwnership.Owns(entry, target, args, null);
        }
        if (entry.Kind == "footprint")
        {
            var body = File.ReadAllText(entry.Path);
            return HideSeekOwnership.Owns(entry, null, null, body);
        }
        return false;
    }

    /// <summary>
    /// Opens the existing .lnk through the WScript.Shell COM object; null fields come back as "".
    /// </summary>
    private static (string target, string args) ReadShortcut(string path)
    {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell"))!;
        dynamic sc = shell.CreateShortcut(path);
        string target = sc.TargetPath;
        string args = sc.Arguments;
        return (target ?? "", args ?? "");
    }

    private static void WriteShortcut(string lnkPath, string exe, string args, string? icon)
    {
        if (FailNextShortcutWrite)
        {
            FailNextShortcutWrite = false;
            throw new IOException("shortcut write failed");
        }
        var shellType = Type.GetTypeFromProgID("WScript.Shell") ?? throw new InvalidOperationException("WScript.Shell");
        dynamic shell = Activator.CreateInstance(shellType)!;
        dynamic sc = shell.CreateShortcut(lnkPath);
        sc.TargetPath = exe;
        sc.Arguments = args;
        // The working directory is the executable's folder.
        sc.WorkingDirectory = Path.GetDirectoryName(exe);
        sc.WindowStyle = 7;   // start minimised + ignore activation
        sc.Description = "ObviZo";
        if (!string.IsNullOrEmpty(icon)) sc.IconLocation = icon;
        sc.Save();
        // Added only after Save returns, so a failed write is never tracked in Planted.
        Planted.Add(lnkPath);
    }

    /// A genuine Windows document icon for the decoys of a picture/doc/music
    /// disguise, so they sit among the real ones at a glance instead of being
    /// blank. Index from imageres.dll (jpg/photo = -70, document = -2, audio
    /// = -102); null if the file is somehow missing, which falls back to the
    /// normal shell icon for a .lnk.
    private static string? DecoyIcon(HideSeekDisguise kind)
    {
        var lib = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "imageres.dll");
        if (!File.Exists(lib)) return null;
        var index = kind switch
        {
            HideSeekDisguise.Images => -70,    // photo/picture
            HideSeekDisguise.Documents => -2,  // document
            _ => -102,                         // audio
        };
        // IconLocation takes "file,index", for example "...\imageres.dll,-70".
        return lib + "," + index;
    }

    // Three plausible file names for the disguise: the first for the real
    // shortcut, the other two for the decoys.

    internal static string[] DisguiseNames(HideSeekDisguise kind) => kind switch
    {
        HideSeekDisguise.Images => new[] { I18n.T("seek.file.image.0"), I18n.T("seek.file.image.1"), I18n.T("seek.file.image.2") },
        HideSeekDisguise.Documents => new[] { I18n.T("seek.file.doc.0"), I18n.T("seek.file.doc.1"), I18n.T("seek.file.doc.2") },
        _ => new[] { I18n.T("seek.file.plain.0"), I18n.T("seek.file.plain.1"), I18n.T("seek.file.plain.2") },
    };

    /// <summary>
    /// Any difficulty other than Easy or Medium gets the hard label.
    /// </summary>
    private static string RoundLabel(HideSeekDifficulty difficulty) => difficulty switch
    {
        HideSeekDifficulty.Easy => I18n.T("seek.round.easy"),
        HideSeekDifficulty.Medium => I18n.T("seek.round.medium"),
        _ => I18n.T("seek.round.hard"),
    };

    /// Spots two or more levels down get clues worded for the round's
    /// difficulty; shallower spots get the plain clue for their kind.

    private static string ClueText(HideSeekPlan plan)
    {
        // The tier becomes the suffix of the deeper clue keys.
        var tier = plan.Difficulty switch
        {
            HideSeekDifficulty.Easy => "easy",
            HideSeekDifficulty.Medium => "medium",
            _ => "hard",
        };
        if (plan.Depth >= 2)
        {
            // At depth 2 or more, a Named clue with a blank PlaceName has no tiered key, so it
            // falls to the default desktop_ key for its tier.
            if (plan.Clue == HideSeekClueKind.Named && !string.IsNullOrWhiteSpace(plan.PlaceName))
                return I18n.T("seek.clue.deeper." + tier, ("name", plan.PlaceName!));
            if (plan.Clue == HideSeekClueKind.Images) return I18n.T("seek.clue.images");
            if (plan.Clue == HideSeekClueKind.Crowded) return I18n.T("seek.clue.crowded");
            return plan.Clue switch
            {
                HideSeekClueKind.Documents => I18n.T("seek.clue.documents_" + tier),
                HideSeekClueKind.Downloads => I18n.T("seek.clue.downloads_" + tier),
                _ => I18n.T("seek.clue.desktop_" + tier),
            };
        }
        // A shallow Named clue with a null PlaceName uses "" for the name.
        return plan.Clue switch
        {
            HideSeekClueKind.Named => I18n.T("seek.clue.named", ("name", plan.PlaceName ?? "")),
            HideSeekClueKind.Images => I18n.T("seek.clue.images"),
            HideSeekClueKind.Crowded => I18n.T("seek.clue.crowded"),
            HideSeekClueKind.Documents => I18n.T("seek.clue.documents"),
            HideSeekClueKind.Downloads => I18n.T("seek.clue.downloads"),
            _ => I18n.T("seek.clue.desktop"),
        };
    }

    /// Spots gathered breadth-first from the Desktop, Documents and Downloads,
    /// up to five levels down. Folders with noisy names and reparse points are
    /// skipped, and only a few random subfolders of each directory are explored.

    private static List<FolderSketch> ScanSpots()
    {
        // Depths 2, 3 and 5 are pooled; other depths reach spots only when below MinDepth, and
        // spots is used only if every pool is empty.
        var poolByDepth = new Dictionary<int, List<FolderSketch>> { [2] = new(), [3] = new(), [5] = new() };
        var spots = new List<FolderSketch>();
        // firstChildName is the top-level subfolder a branch came through; root is the known
        // folder it started from.
        var q = new Queue<(string path, HideSeekPlace place, int depth, string? firstChildName, string root)>();
        EnqueueRoot(q, Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), HideSeekPlace.Desktop);
        EnqueueRoot(q, Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), HideSeekPlace.Documents);
        EnqueueRoot(q, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads"), HideSeekPlace.Downloads);

        var rng = new Random();
        int exploredDirs = 0;
        while (q.Count > 0 && exploredDirs < MaxVisited)
        {
            var (path, place, depth, firstChildName, rootPath) = q.Dequeue();
            exploredDirs++;
            string[] files;
            try { files = Directory.GetFiles(path); }
            catch { continue; }   // not worth a spot if we can't even read it

            // A root is labelled by its place, a nested folder by its own name.
            var label = depth == 0 ? place.ToString() : Path.GetFileName(path);
            var spotPlace = depth == 0 ? place : HideSeekPlace.Nested;
            var sketch = HideSeekPlanner.Sketch(
                path, spotPlace, label, files.Select(Path.GetFileName)!, depth, rootPath, firstChildName);
            // Once a pooled depth holds PerDepth sketches, later folders at that depth are
            // dropped.
            if (poolByDepth.TryGetValue(depth, out var pool))
            {
                if (pool.Count < PerDepth) pool.Add(sketch);
            }
            else if (depth < HideSeekPlanner.MinDepth) spots.Add(sketch);

            if (depth < HideSeekPlanner.MaxDepth)
            {
                string[] subs;
                try { subs = Directory.GetDirectories(path); }
                catch { continue; }
                var candidates = new List<string>();
                foreach (var sub in subs)
                {
                    string subName;
                    try { subName = Path.GetFileName(sub); }
                    catch { continue; }
                    if (HideSeekPlanner.IsNoisyFolderName(subName)) continue;
                    try
                    {
                        var attrs = new DirectoryInfo(sub).Attributes;
                        // Reparse points are skipped, and so is any folder whose attributes cannot
                        // be read.
                        if ((attrs & FileAttributes.ReparsePoint) != 0) continue;
                    }
                    catch { continue; }
                    candidates.Add(sub);
                }
                // Random sort keys shuffle the candidates before FanOut of them are taken.
                foreach (var sub in candidates.OrderBy(_ => rng.Next()).Take(FanOut))
                {
                    // With 390 explored and 10 queued, nothing more is enqueued.
                    if (exploredDirs + q.Count >= MaxVisited) break;
                    var subName = Path.GetFileName(sub);
                    // Children of a root record their own name; deeper folders inherit it.
                    var childFirstChildName = depth == 0 ? subName : firstChildName;
                    q.Enqueue((sub, place, depth + 1, childFirstChildName, rootPath));
                }
            }
        }
        var pooled = poolByDepth.Values.SelectMany(x => x).ToList();
        return pooled.Count > 0 ? pooled : spots;
    }

    private static void EnqueueRoot(Queue<(string path, HideSeekPlace place, int depth, string? firstChildName, string root)> q, string path, HideSeekPlace place)
    { if (string.IsNullOrEmpty(path) || !Directory.Exists(path)) return; q.Enqueue((path, place, 0, null, path)); }
}
