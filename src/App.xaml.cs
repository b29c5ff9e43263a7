/*
 * Boots and tears down a single-instance desktop companion process, and holds its shared services
 * as static properties that other windows read through App. OnStartup runs in a fixed order:
 * resolve the app id, claim the single-instance mutex, open and seed the database, load language
 * and mods, build the engine and character, hook global input, then show the main window and queue
 * the boot greetings. A second launch does not start: it hands its arguments to the running
 * process through a named wake event, and the first instance replays them on the UI thread. OnExit
 * saves session runtime and disposes the services in order, with the database near the end.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using ObviZo.Audio;
using ObviZo.Core;
using ObviZo.Database;
using ObviZo.Steam;
using ObviZo.UI;

namespace ObviZo;

public partial class App : Application
{
    // Steam App ID placeholder; set the real value before publishing.
    public const uint SteamAppId = 0;
    /// <summary>Active Steam App ID for this process.</summary>
    public static uint ActiveSteamAppId { get; private set; } = SteamAppId;
    /// <summary>
    /// These names are first built from the compile-time id, then rebuilt in OnStartup from the
    /// resolved id, so instances are keyed by the id actually in use.
    /// </summary>
    private string _singleInstanceMutexName = SteamAppIds.SingleInstanceMutexName(SteamAppId);
    private string _wakeEventName = SteamAppIds.WakeEventName(SteamAppId);

    /// <summary>
    /// Each static service is null until OnStartup assigns it; code that runs before or without a
    /// full boot must not assume they exist.
    /// </summary>
    public static Database.Database Db { get; private set; } = null!;
    public static Repo Repo { get; private set; } = null!;
    public static MeritEngine Engine { get; private set; } = null!;
    public static CharacterManager CharacterManager { get; private set; } = null!;
    public static InputHook Hook { get; private set; } = null!;
    public static FileWatcher FileWatcher { get; private set; } = null!;
    public static FocusTracker FocusTracker { get; private set; } = null!;
    public static SoundManager Sound { get; private set; } = null!;
    public static ModLoader ModLoader { get; private set; } = null!;
    public static SteamIntegration Steam { get; private set; } = null!;
    public static MainWindow MainWindow { get; private set; } = null!;
    public static TrayIcon Tray { get; private set; } = null!;
    public static string DataDir { get; private set; } = "";
    public static string AssetsRoot { get; private set; } = "";
    public static string ModsRoot { get; private set; } = "";
    /// <summary>
    /// Set at the very end of OnStartup; OnExit subtracts it from the exit time to get the session
    /// length.
    /// </summary>
    private DateTime _startTime;
    private DispatcherTimer? _steamTimer;
    /// <summary>
    /// Captured at boot before anything can update last-seen data, then reused by the deferred boot
    /// greeting.
    /// </summary>
    private TimeSpan _bootAway;
    private Mutex? _singleInstanceMutex;
    private EventWaitHandle? _wakeEvent;
    private ChatWindow? _chatWindow;

    /// <summary>
    /// Creating the named mutex with initial ownership tells us whether another process already
    /// holds the name; only the creator continues to boot.
    /// </summary>
    private bool ClaimSingleInstance()
    {
        _singleInstanceMutex = new Mutex(true, _singleInstanceMutexName, out var createdNew);
        if (createdNew)
            return true;

        try
        {
            var args = Environment.GetCommandLineArgs();
            // Forwards everything after the executable path, e.g. launching with "--open-chat"
            // writes "--open-chat"; with no extra arguments an empty payload is written.
            HideSeekGame.WriteWakePayload(args.Length > 1 ? string.Join(" ", args.Skip(1)) : "");
            // OpenExisting throws if the first instance has not created the event yet, which the
            // catch below absorbs.
            using var wake = EventWaitHandle.OpenExisting(_wakeEventName);
            wake.Set();
        }
        catch
        {
            // First instance may still be starting; exit quietly.
        }
        // The caller shuts this process down whenever this returns false.
        return false;
    }

    /// <summary>
    /// The auto-reset event releases exactly one WaitOne per Set, so each second launch runs the
    /// handler once; the thread is a background thread so it never keeps the process alive at exit.
    /// </summary>
    private void StartWakeListener()
    {
        _wakeEvent = new EventWaitHandle(false, EventResetMode.AutoReset, _wakeEventName);
        var thread = new Thread(() =>
        {
            // The wait happens off the UI thread; BeginInvoke moves the payload handling onto the
            // dispatcher because it may touch windows.
            while (_wakeEvent.WaitOne())
                Dispatcher.BeginInvoke(() => HideSeekGame.HandleSecondInstance(HideSeekGame.ReadWakePayload()));
        }) { IsBackground = true, Name = "SingleInstanceWake" };
        thread.Start();
    }

    private void OnStartup(object sender, StartupEventArgs e)
    {
        // Feature flags and the instance names all depend on the resolved id, so they must be set
        // before the instance check.
        ActiveSteamAppId = SteamAppIds.ResolveFromEnvironment(AppContext.BaseDirectory);
        FeatureFlags.ApplyForApp(ActiveSteamAppId);
        _singleInstanceMutexName = SteamAppIds.SingleInstanceMutexName(ActiveSteamAppId);
        _wakeEventName = SteamAppIds.WakeEventName(ActiveSteamAppId);

        // Done before any file or database work so a duplicate launch never opens the data store.
        if (!ClaimSingleInstance())
        {
            Shutdown();
            return;
        }
        StartWakeListener();

        // The handler does not set Handled, so after logging WPF still treats the exception as
        // unhandled.
        DispatcherUnhandledException += (_, ex) =>
        {
            WriteCrashLog("[CRASH]", ex.Exception);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ex) =>
            WriteCrashLog("[CRASH-DOMAIN]", ex.ExceptionObject as Exception);

        // All per-user data, including mods and the database file, lives under the roaming
        // application-data folder.
        DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObviZo");
        Directory.CreateDirectory(DataDir);
        ModsRoot = Path.Combine(DataDir, "mods");
        Directory.CreateDirectory(ModsRoot);
        AssetsRoot = Path.Combine(AppContext.BaseDirectory, "Assets");

        Db = new Database.Database(Path.Combine(DataDir, "obvizo.db"));
        Db.InitSchema();
        Repo = new Repo(Db);
        // force: false asks the seeder not to overwrite existing rows.
        Seed.SeedAll(Repo, force: false);

        // I18n loads first because the dialogue import right after uses the language it resolves.
        I18n.Load(AssetsRoot, Repo.Settings.Get("language"));
        CsvDialogueImporter.ImportAll(Repo, AssetsRoot, I18n.Language);
        UserProfile.Load(Repo);
        UiTheme.Apply(Repo.Settings.Get("ui_font"));
        DoudizhuGame.Enabled = Repo.Settings.GetBool("doudizhu_enabled");

        // Mods must load BEFORE we read merit caches / settings — otherwise
        // mod-seeded characters did not exist yet when the engine
        // looked up the active id.
        ModLoader = new ModLoader(Repo, ModsRoot);
        ModLoader.ScanAndLoad();
        ModLoader.ApplyToDatabase();

        // Audio flags and volume are copied from settings once here; later changes must be pushed
        // to the object directly.
        Sound = new SoundManager(Path.Combine(AssetsRoot, "sounds"))
        {
            Enabled = Repo.Settings.GetBool("sound_enabled"),
            KeystrokeSoundEnabled = Repo.Settings.GetBool("keystroke_sound"),
            MouseClickSoundEnabled = Repo.Settings.GetBool("mouse_click_sound"),
            Volume = (float)Repo.Settings.GetFloat("sound_volume"),
            BgmEnabled = Repo.Settings.GetBool("bgm_enabled")
        };

        // Falls back to a built-in id when no active character has been saved.
        var activeId = Repo.Settings.Get("active_character") ?? "loli";
        Engine = new MeritEngine(Repo, activeId);
        CharacterManager = new CharacterManager(Repo, AssetsRoot);
        try
        {
            // A failed load is swallowed so a stale character id does not block startup.
            CharacterManager.LoadCharacter(activeId);
        }
        catch
        {
            // Stale setting (character pack removed) — keep booting.
        }

        // Memory first — away-since must be computed before settings rewrite LastSeen.
        _bootAway = MemoryRuntime.AwaySince(Repo, DateTime.Now, Engine.ActiveCharacterId);

        // Wire engine events
        Engine.OnMeritUpdated += (_, _) => Dispatcher.BeginInvoke(() => CharacterManager.OnMerit());
        // Merit and level-up events are marshalled to the dispatcher because they update UI; the
        // milestone sound below is played on whichever thread raises the event.
        Engine.OnLevelUp += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            CharacterManager.OnLevelUp();
            Sound?.Play("levelup");
        });
        Engine.OnMilestonesReached += _ => Sound?.Play("milestone");

        // Recover any Hide-and-Seek round left behind by a prior crash
        // before listeners start.
        try { HideSeekGame.RecoverAbandoned(); } catch { }
        // Drain anything queued so the main window refreshes from real values.
        try { Engine.Flush(); } catch { }

        // Input hook + listeners (before main window so boot greeting overlay is not reset)
        try
        {
            // If installing the hook throws, Hook stays null and the app keeps running; OnExit
            // disposes it with a null check.
            Hook = new InputHook
            {
                ListenKeyboard = Repo.Settings.GetBool("listen_keyboard"),
                ListenMouse = Repo.Settings.GetBool("listen_mouse")
            };
            Hook.KeyPressed += () =>
            {
                Engine.RecordKeyboard();
                Sound?.PlayKeystroke();
                // FocusTracker is created further down, so the null-conditional covers input that
                // arrives before it exists.
                FocusTracker?.OnInput();
            };
            Hook.MouseClicked += () =>
            {
                Engine.RecordMouseClick();
                Sound?.PlayMouseClick();
                FocusTracker?.OnInput();
            };
            Hook.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"全局监听安装失败：{ex.Message}\n\n可能需要管理员权限或被杀毒软件拦截。",
                I18n.T("app.title"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        // Watcher setup goes through ApplyListenFiles so startup and later toggles share one
        // owner.
        ApplyListenFiles(Repo.Settings.GetBool("listen_files"));

        FocusTracker = new FocusTracker();
        // A nudge fires at every even hour count: 2 and 4 fire, 1 and 3 do not.
        FocusTracker.OnFocusHour += hours =>
        {
            Engine.RecordFocusHour(hours);
            // Chat nudge: first after 2h, then every 2h.
            if (hours >= 2 && hours % 2 == 0)
                ChatNudgeHost.Fire(ChatNudgeKind.Rest);
        };
        FocusTracker.OnIdleAway += () => Engine.RecordIdleAway();
        FocusTracker.OnIdleResume += () =>
        {
            // Idle minutes are read now, on the raising thread, before the dispatcher callback
            // runs.
            var idle = TimeSpan.FromMinutes(FocusTracker.LastIdleMinutes);
            Dispatcher.BeginInvoke(() =>
            {
                try
                {
                    var foxVisible = TravelPlanner.FoxVisible(TravelRuntime.Load(Repo));
                    // A DefaultWake result means memory had nothing special to say, so the plain
                    // resume reward is recorded; otherwise any non-blank line is shown instead of
                    // that reward.
                    var (kind, line) = MemoryRuntime.SpeakResume(Repo, idle, DateTime.Now, foxVisible);
                    if (kind == MemorySpeakKind.DefaultWake)
                        Engine.RecordIdleResume();
                    else if (!string.IsNullOrWhiteSpace(line))
                        MainWindow?.ShowFloatingText(line, isQuote: true, delayMs: 0);
                    // Long gap → absence nudge, parallel to the memory line.
                    if (idle >= TimeSpan.FromMinutes(30))
                        ChatNudgeHost.Fire(ChatNudgeKind.Miss);
                }
                catch
                {
                    // Any failure in the memory path falls back to the plain resume record so the
                    // event is never lost.
                    Engine.RecordIdleResume();
                }
            });
        };

        // Steam
        try
        {
            Steam = new SteamIntegration(ActiveSteamAppId);
            Steam.Initialize();
            if (Steam.IsAvailable)
            {
                // Steam callbacks are pumped on the UI thread every 50 ms, about twenty times a
                // second, and only when the client reported itself available.
                _steamTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(50)
                };
                _steamTimer.Tick += (_, _) => Steam.RunCallbacks();
                _steamTimer.Start();
            }
        }
        catch
        {
            // App continues without Steam
        }

        // Main desktop overlay
        MainWindow = new MainWindow();
        MainWindow.Show();

        // Onboarding is shown only until the "onboarded" setting becomes true.
        var justMet = !Repo.Settings.GetBool("onboarded");
        if (justMet)
        {
            try
            {
                // ShowDialog blocks boot until the welcome window closes.
                new ObviZo.UI.OnboardingWindow().ShowDialog();
            }
            catch
            {
                // Keep booting if the welcome window itself fails.
            }
            // Reloaded after the dialog so profile state reflects anything written while it was
            // open.
            UserProfile.Load(Repo);
        }

        Tray = new TrayIcon();
        // Exit goes through the main window's own exit request when one exists, so it can run its
        // shutdown path; otherwise the app shuts down directly.
        Tray.OnExitRequested += () =>
        {
            if (MainWindow is { } mw)
                Dispatcher.BeginInvoke(mw.RequestAppExit);
            else
                Shutdown();
        };
        Tray.OnSettingsRequested += OpenSettings;
        Tray.OnChatRequested += OpenChat;
        Tray.OnJournalRequested += OpenJournal;
        Tray.OnNotesRequested += OpenNotes;
        Tray.OnTodayRequested += OpenToday;

        // Called after MainWindow exists, since registration needs a window.
        ApplyChatHotkey(FeatureFlags.AiEnabled && Repo.Settings.GetBool("chat_hotkey_enabled"));

        // Auto-start registry entry (use process path for single-file publish)
        var exePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        // Brings the auto-start entry in line with the setting in both directions, and does
        // nothing when they already agree.
        if (Repo.Settings.GetBool("auto_start") && !AutoStart.IsEnabled())
            AutoStart.Enable(exePath);
        else if (!Repo.Settings.GetBool("auto_start") && AutoStart.IsEnabled())
            AutoStart.Disable();

        Sound?.StartBgm("bgm");

        // Consecutive-day check-in; returns the current streak.
        var loginStreak = Engine.ProcessDailyLogin();

        // Greeting + optional chat open (defer overlay until the window is laid out)
        var openChat = e.Args.Any(a => string.Equals(a, "--open-chat", StringComparison.OrdinalIgnoreCase));
        // Loaded priority defers the greetings until the window has been laid out; the delays of
        // 0, 3000, 5500 and 8000 ms stagger the overlays.
        Dispatcher.BeginInvoke(() =>
        {
            if (MainWindow is not { } mw)
                return;

            // The memory or idle greeting is skipped on the first run.
            if (!justMet)
            {
                var foxVisible = true;
                // If the travel state can't be read, the fox is assumed visible.
                try { foxVisible = TravelPlanner.FoxVisible(TravelRuntime.Load(Repo)); } catch { }
                var memGreet = MemoryRuntime.SpeakBoot(Repo, _bootAway, DateTime.Now, foxVisible, justMet);
                if (!string.IsNullOrWhiteSpace(memGreet))
                    mw.ShowFloatingText(memGreet, isQuote: true, delayMs: 0);
                else
                {
                    var greeting = CharacterManager.GetDialogue("idle");
                    if (greeting != null)
                        mw.ShowFloatingText(greeting, isQuote: true, delayMs: 0);
                }
            }
            // Festival greeting overlay.
            var festivalKey = FestivalCalendar.GetTodayKey(DateTime.Now);
            if (festivalKey != null)
            {
                var greeting = CharacterManager.GetFestivalDialogue(festivalKey);
                if (greeting != null)
                    mw.ShowFloatingText(greeting, isQuote: true, delayMs: 3000);
            }

            // Consecutive-day check-in reaction (only on a real streak, >= 2 days)
            if (loginStreak >= 2)
            {
                var streak = CharacterManager.GetDialogue("react_streak");
                if (streak != null)
                    mw.ShowFloatingText(streak, isQuote: true, delayMs: 5500);
            }

            if (!justMet)
            {
                DeskTools.RestoreVisibleNotes();
                DeskTools.MaybeRemind(text => mw.ShowFloatingText(text, isQuote: true, delayMs: 8000), aiStartAfterMs: 11000);
            }
            if (openChat)
                OpenChat();
        }, System.Windows.Threading.DispatcherPriority.Loaded);
        // Reached only after a full boot; an early return above leaves it unset.
        _startTime = DateTime.Now;
    }

    public void OpenSettings()
    {
        // Modal: the caller waits until settings close.
        var win = new SettingsWindow();
        win.ShowDialog();
    }

    /// <summary>
    /// Starts a fresh copy of the executable, then shuts the current one down even if the start
    /// failed.
    /// </summary>
    public static void Relaunch()
    {
        try
        {
            var exe = Environment.ProcessPath ?? Process.GetCurrentProcess().MainModule?.FileName;
            // The single-instance mutex is released before launching so the new process can claim it.
            if (Current is App app)
            {
                // The new process can only win the mutex once this one gives it up, so release
                // comes before Process.Start.
                try { app._singleInstanceMutex?.ReleaseMutex(); } catch { }
            }
            if (!string.IsNullOrEmpty(exe))
                Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true });
        }
        catch
        {
            // ignore
        }
        Current.Shutdown();
    }

    public void OpenModManager()
    {
        var win = new ModManagerWindow();
        win.ShowDialog();
    }

    public void ApplyChatHotkey(bool enabled)
    {
        try
        {
            // Needs both the flag and an existing main window; anything else unregisters the
            // hotkey.
            if (enabled && FeatureFlags.AiEnabled && MainWindow != null)
                UI.GlobalHotkey.Register(MainWindow, OpenChat);
            else
                UI.GlobalHotkey.Unregister();
        }
        catch
        {
            // ignore
        }
    }

    /// <summary>
    /// Keeps at most one chat window, reusing it when the character matches and replacing it when
    /// the active character changed.
    /// </summary>
    public void OpenChat()
    {
        if (!FeatureFlags.AiEnabled)
        {
            MainWindow?.ShowFloatingText(I18n.T("demo.chat.disabled"), isQuote: true, delayMs: 0);
            return;
        }
        var charId = Engine.ActiveCharacterId;
        // Switching character while a persona chat is open —
        // close the stale window; it can't flip persona in place.
        if (_chatWindow != null && _chatWindow.IsLoaded && _chatWindow.CharacterId != charId)
        {
            _chatWindow.Close();
            _chatWindow = null;
        }
        if (_chatWindow == null || !_chatWindow.IsLoaded)
        {
            _chatWindow = new ChatWindow(charId);
            // Clearing the field on close lets the next call build a new window.
            _chatWindow.Closed += (_, _) => _chatWindow = null;
            _chatWindow.Show();
        }
        else
        {
            _chatWindow.Activate();
        }
    }

    /// <summary>True while a persona chat window exists with an in-flight request.
    /// Used to defer desktop card-draw animations until the conversation quiets
    /// down.</summary>
    public bool ChatIsSending =>
        _chatWindow is { IsLoaded: true, IsSending: true };

    /// <summary>The currently-open persona chat window, if any. Used by the
    /// desktop card flow to warn only during an actual conversation.</summary>
    public ChatWindow? OpenChatWindow =>
        _chatWindow is { IsLoaded: true } ? _chatWindow : null;

    /// <summary>
    /// Persists UiTheme.CurrentId rather than the argument, so the saved value is what Apply
    /// actually settled on.
    /// </summary>
    public void ApplyUiFont(string id)
    {
        UiTheme.Apply(id);
        Repo.Settings.Set("ui_font", UiTheme.CurrentId);
        if (_chatWindow is { IsLoaded: true })
            _chatWindow.ReloadAppearance();
    }

    public void OpenJournal()
    {
        JournalWindow.ShowSingleton();
    }

    public void OpenNotes()
    {
        DeskTools.OpenNotes();
    }

    public void OpenToday()
    {
        DeskTools.OpenToday();
    }

    // Single owner of the file watcher for every place that toggles "listen_files".
    private readonly FileListenBinding _listen = new FileListenBinding();

    /// <summary>
    /// Every file operation the watcher reports is credited to the engine; FileWatcher is replaced
    /// with whatever watcher the binding now holds.
    /// </summary>
    public void ApplyListenFiles(bool enabled)
    {
        try
        {
            _listen.Apply(enabled,
                () => Engine.RecordFileOp(),
                null);
            FileWatcher = _listen.Watcher;
            // Ignore the Hide-and-Seek cover + vault folders so the game's own
            // file ops never trigger growth rewards/penalties.
            FileWatcher.IgnorePath = HideSeekGame.IsPlanted;
        }
        catch
        {
            // Ignore watcher failures silently to avoid startup crash loops.
        }
    }

    private void OnExit(object sender, ExitEventArgs e)
    {
        try
        {
            // Whole seconds since the end of boot, e.g. a 90.7 s session adds 90.
            var sessionSec = (int)(DateTime.Now - _startTime).TotalSeconds;
            Repo.GlobalStats.AddRuntime(sessionSec);
        }
        catch { }

        // Updates the active character's record on the way out, ignoring failures.
        try { Repo.Characters.Touch(Engine.ActiveCharacterId); } catch { }

        // Games are closed before the shared services they may depend on are disposed.
        HideSeekGame.CleanupOnExit();
        GomokuGame.Close();
        FeihuaGame.Close();
        DoudizhuGame.Close();
        _steamTimer?.Stop();
        Hook?.Dispose();
        FileWatcher?.Dispose();
        FocusTracker?.Dispose();
        Sound?.Dispose();
        Engine?.Dispose();
        CharacterManager?.Dispose();
        Steam?.Dispose();
        Tray?.Dispose();
        // The database goes after the engine and other services that write through the repository.
        Db?.Dispose();
        // Ownership is released before the handle is disposed so a following launch can claim the
        // name.
        try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
        _singleInstanceMutex?.Dispose();
        _wakeEvent?.Dispose();
    }

    /// <summary>
    /// Writes the exception to stderr, then overwrites crash.log in the data folder, falling back
    /// to a desktop file if that write fails.
    /// </summary>
    internal static void WriteCrashLog(string tag, Exception? ex)
    {
        // A null exception still produces a line, with empty type, message and stack.
        var text = $"{tag} {ex?.GetType().Name}: {ex?.Message}\n{ex?.StackTrace}";
        Console.Error.WriteLine(text);
        try
        {
            // DataDir is empty when the crash happens before OnStartup sets it, so the same folder
            // is rebuilt here.
            var dir = string.IsNullOrEmpty(DataDir)
                ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObviZo")
                : DataDir;
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "crash.log"), text);
        }
        catch
        {
            try
            {
                File.WriteAllText(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    "obvizo_crash.log"), text);
            }
            catch
            {
                // Last resort; swallow.
            }
        }
    }
}
