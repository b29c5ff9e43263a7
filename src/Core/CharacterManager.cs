using System.IO;
using ObviZo.Database;

namespace ObviZo.Core;

/// <summary>Animation frames and state, plus per-character dialogue.</summary>
public class CharacterManager : IDisposable
{
    private readonly Repo _repo;
    private readonly string _assetsRoot;
    private readonly ReactionMilestones _reactionMilestones = new();
    private readonly Dictionary<AnimState, List<System.Windows.Media.Imaging.BitmapImage>> _frames = [];

    /// <summary>States frames load at switch time; everything else lazily on first use.</summary>
    private static readonly HashSet<AnimState> EagerStates = new()
    {
        AnimState.Idle, AnimState.Active, AnimState.LevelUp,
    };
    private readonly Dictionary<string, Queue<string>> _spoken = [];
    private readonly Random _rng = new();

    private const int SpriteDisplayPx = 160;

    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern uint GetDpiForSystem();

    /// <summary>
    /// Computed once per process in the static initializer; every bitmap decodes to this size.
    /// </summary>
    private static readonly int _decodePixelTarget = ComputeDecodeTarget();

    /// <summary>
    /// Decode target in device pixels: the 160px display box scaled
    /// by the system DPI, capped at 2x. The queried DPI is
    /// captured at app startup, so changing DPI requires a relaunch to take
    /// full effect.
    /// </summary>
    private static int ComputeDecodeTarget()
    {
        try
        {
            var dpi = GetDpiForSystem();
            // A zero DPI is treated as the 96 baseline. At 144 DPI the scale is 1.5, giving a
            // 240px target.
            double scale = dpi == 0 ? 1.0 : dpi / 96.0;
            // The clamp keeps the target between 160 and 320 pixels, so sub-96 DPI never decodes
            // smaller than the display box.
            return Math.Clamp(
                (int)Math.Ceiling(SpriteDisplayPx * scale),
                SpriteDisplayPx,
                320);
        }
        catch
        {
            // 240 matches the 1.5x scale, used when the user32 call fails.
            return 240;
        }
    }

    private readonly Dictionary<AnimState, string> _frameDirs = [];

    private ObviZo.Database.Character? _currentCharacter;
    private AnimState _state = AnimState.Idle;
    private DateTime _lastActivity = DateTime.Now;
    private bool _holdGomoku;

    /// <summary>
    /// Seconds since the last interaction before an active merit streak drops
    /// back to idle.
    /// </summary>
    public int IdleTimeoutSeconds { get; set; } = 10;

    /// <summary>
    /// Bumped on every state change, including ones that keep the same state; TrySetState compares
    /// it to reject stale switches.
    /// </summary>
    public int StateVersion { get; private set; }
    public IReadOnlyList<System.Windows.Media.Imaging.BitmapImage> CurrentFrames
    {
        get
        {
            // Reading this property can decode from disk, so the first read of a lazy state costs
            // an image load.
            EnsureLoaded(_state);
            if (_frames.TryGetValue(_state, out var f) && f.Count > 0)
                return f;
            // If idle also failed to load, the result is an empty array rather than null.
            if (_frames.TryGetValue(AnimState.Idle, out var idle))
                return idle;
            return Array.Empty<System.Windows.Media.Imaging.BitmapImage>();
        }
    }

    /// <summary>True only when the state's own sprite dir has frames (no idle fallback).</summary>
    public bool HasFrames(AnimState state)
    {
        EnsureLoaded(state);
        return _frames.TryGetValue(state, out var list) && list.Count > 0;
    }
    public ObviZo.Database.Character? Current => _currentCharacter;
    public AnimState State => _state;

    public event Action? OnFramesChanged;

    public CharacterManager(Repo repo, string assetsRoot)
    {
        _repo = repo;
        _assetsRoot = assetsRoot;
    }

    /// <summary>
    /// Loads the character, walking DOWN from the current rank until a
    /// rank folder with frames exists.
    /// </summary>
    public void LoadCharacter(string characterId)
    {
        // Both caches are cleared before the lookup, so a missing character leaves the manager
        // with no frames and throws.
        _frames.Clear();
        _frameDirs.Clear();
        var c = _repo.Characters.Get(characterId);
        if (c == null)
            throw new InvalidOperationException($"Character not found: {characterId}");
        _currentCharacter = c;

        string charDir = Path.Combine(_assetsRoot, "characters", characterId);
        string rankDir = Path.Combine(charDir, $"rank_{c.CurrentRank}");

        // Eager decode is reserved for the states a switch leads straight into.
        // Every other state stays as a path and decodes on first use.
        foreach (var state in Enum.GetValues<AnimState>())
        {
            // The lazy path stores only the current rank folder; EnsureLoaded walks down ranks if
            // that folder is empty.
            string dir = Path.Combine(rankDir, AnimStateInfo.DirName(state));
            if (EagerStates.Contains(state))
                _frames[state] = LoadFramesWalkingDown(charDir, c.CurrentRank, state);
            else
                _frameDirs[state] = dir;
        }

        // Active and level-up fall back to the idle frames.
        if (!HasFrames(AnimState.Active))
            _frames[AnimState.Active] = _frames[AnimState.Idle];
        // Active and level-up can share the idle list instance; eviction skips eager states, so
        // that shared list is never removed.
        if (!HasFrames(AnimState.LevelUp))
            _frames[AnimState.LevelUp] = _frames[AnimState.Idle];

        // A gomoku hold survives a reload, so level-ups during gomoku keep the gomoku state.
        _state = _holdGomoku ? AnimState.Gomoku : AnimState.Idle;
        _lastActivity = DateTime.Now;
        StateVersion++;
        OnFramesChanged?.Invoke();
    }

    /// <summary>Decodes a state's frames on first use.</summary>
    private void EnsureLoaded(AnimState state)
    {
        // An empty list counts as loaded, so a state with no frames on disk is not rescanned until
        // eviction or reload.
        if (_frames.ContainsKey(state))
            return;

        if (!_frameDirs.TryGetValue(state, out var dir))
        {
            // States with no stored directory, such as ones added after the last load, cache as
            // empty.
            _frames[state] = [];
            return;
        }

        var frames = LoadFrames(dir);
        if (frames.Count == 0 && _currentCharacter != null)
        {
            // Rank folder is missing this state; walk down like the eager path did.
            string charDir = Path.Combine(_assetsRoot, "characters", _currentCharacter.Id);
            frames = LoadFramesWalkingDown(charDir, _currentCharacter.CurrentRank, state);
        }

        _frames[state] = frames;
    }

    /// <summary>
    /// Walks DOWN the rank tree from the character's current rank until
    /// a rank folder has frames for the requested state.
    /// </summary>
    private List<System.Windows.Media.Imaging.BitmapImage> LoadFramesWalkingDown(
        string charDir, int rank, AnimState state)
    {
        string stateDir = AnimStateInfo.DirName(state);
        // Rank 0 is the last folder tried; a negative rank tries none and returns an empty list.
        for (int r = rank; r >= 0; r--)
        {
            var frames = LoadFrames(Path.Combine(charDir, $"rank_{r}", stateDir));
            if (frames.Count > 0)
                return frames;
        }
        return new List<System.Windows.Media.Imaging.BitmapImage>();
    }

    private static List<System.Windows.Media.Imaging.BitmapImage> LoadFrames(string dir)
    {
        var result = new List<System.Windows.Media.Imaging.BitmapImage>();
        if (!Directory.Exists(dir))
            return result;

        // Frames play in ordinal path order, so names need zero padding, otherwise frame10 sorts
        // before frame2.
        foreach (var file in Directory.GetFiles(dir, "*.png").OrderBy(f => f))
        {
            try
            {
                var img = new System.Windows.Media.Imaging.BitmapImage();
                img.BeginInit();
                // OnLoad reads the file fully during EndInit so the file is not held open; Freeze
                // then lets the bitmap cross threads.
                img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                img.DecodePixelWidth = _decodePixelTarget;
                img.DecodePixelHeight = _decodePixelTarget;
                img.UriSource = new Uri(file, UriKind.Absolute);
                img.EndInit();
                img.Freeze();
                result.Add(img);
            }
            catch
            {
                // Skip corrupt graphics.
            }
        }
        return result;
    }
    
    //================================================================
    // TIMELINE HANDLING
    //================================================================

    public void SetGomokuHold(bool hold) => _holdGomoku = hold;

    /// <summary>Latches the gomoku hold and plays its animation; releases the hold when there are no frames.</summary>
    public bool BeginGomokuSit()
    {
        SetGomokuHold(true);
        // The hold is set before playing because PlayReaction rejects every non-gomoku state while
        // held, and gomoku passes only then.
        if (PlayReaction(AnimState.Gomoku))
            return true;
        SetGomokuHold(false);
        return false;
    }

    public void EndGomokuSit(AnimState next)
    {
        SetGomokuHold(false);
        // Idle goes through SetState so transient frames are evicted; other states play only if
        // they have frames.
        if (next == AnimState.Idle)
            SetState(AnimState.Idle);
        else
            PlayReaction(next);
    }

    /// <summary>Play a one-shot reaction if frames exist. Returns false when rank has no folder.</summary>
    public bool PlayReaction(AnimState state)
    {
        // PlayReaction does not evict, even when the state is idle.
        if (_holdGomoku && state != AnimState.Gomoku) return false;
        if (!HasFrames(state)) return false;
        _state = state;
        _lastActivity = DateTime.Now;
        StateVersion++;
        OnFramesChanged?.Invoke();
        return true;
    }

    public void SetState(AnimState state)
    {
        // While held, the call is ignored, but the caller cannot see this because the method
        // returns nothing.
        if (_holdGomoku && state != AnimState.Gomoku) return;
        _state = state;
        _lastActivity = DateTime.Now;
        StateVersion++;
        // A settled idle evicts the transient state frames (squish, hit...)
        // so rapid reactions never accumulate resident bitmaps.
        if (state == AnimState.Idle)
            EvictTransientFrames();
        OnFramesChanged?.Invoke();
    }

    /// <summary>
    /// Switches state only if no newer switch has happened since
    /// expectedVersion. Used by the reaction renderer after an awaited decode
    /// so a stale reaction cannot clobber a newer state.
    /// </summary>
    /// <returns>True if the switch was applied.</returns>
    public bool TrySetState(int expectedVersion, AnimState nextState)
    {
        if (StateVersion != expectedVersion)
            return false;
        // TrySetState returns true even if the gomoku hold made SetState a no-op.
        SetState(nextState);
        return true;
    }

    /// <summary>Any merit event switches an idle pet to active.</summary>
    public void OnMerit()
    {
        // Activity time updates even during a hold, so the idle timeout restarts after the hold
        // ends.
        _lastActivity = DateTime.Now;
        if (_holdGomoku) return;
        if (_state == AnimState.Idle)
        {
            _state = AnimState.Active;
            StateVersion++;
            OnFramesChanged?.Invoke();
        }
    }

    /// <summary>Rank changed: reload sprites and play the level-up animation.</summary>
    public void OnLevelUp()
    {
        // Reloading resets the state to idle or gomoku and bumps the version before the level-up
        // sets its own state.
        if (_currentCharacter != null)
            LoadCharacter(_currentCharacter.Id);
        if (_holdGomoku) return;
        _state = AnimState.LevelUp;
        _lastActivity = DateTime.Now;
        StateVersion++;
        OnFramesChanged?.Invoke();
    }

    public void Tick()
    {
        // Only states whose config enables CanIdleTimeout time out; one-shot states move on
        // through NextState, which is handled elsewhere.
        if (_state != AnimState.Idle && AnimConfig.Get(_state).CanIdleTimeout
            && (DateTime.Now - _lastActivity).TotalSeconds > IdleTimeoutSeconds)
        {
            _state = AnimState.Idle;
            StateVersion++;
            EvictTransientFrames();
            OnFramesChanged?.Invoke();
        }
    }

    /// <summary>
    /// Drops the bitmaps of loaded transient states that are no longer
    /// showing; they reload from disk on demand. Keeps resident sprite
    /// memory bounded.
    /// </summary>
    private void EvictTransientFrames()
    {
        foreach (var stale in _frames.Keys
                     .Where(s => !EagerStates.Contains(s)).ToList())
        {
            _frames.Remove(stale);
        }
    }

    //================================================================
    // DIALOGUE
    //================================================================

    public string? GetDialogue(string dialogueType)
    {
        if (_currentCharacter == null)
            return null;
        // The character is re-read each time so rank and affinity changes in the database apply to
        // this pick.
        _currentCharacter = _repo.Characters.Get(_currentCharacter.Id) ?? _currentCharacter;

        // Only idle lines are filtered by time of day; other types pass a null period.
        string? timePeriod = dialogueType == "idle"
            ? TimeUtils.GetTimePeriod()
            : null;
        return PickAndRemember(dialogueType, timePeriod, _currentCharacter.AffinityLevel);
    }

    public string? GetWorkReaction(string dialogueType, string eventType)
    {
        if (_currentCharacter == null) return null;
        _currentCharacter = _repo.Characters.Get(_currentCharacter.Id) ?? _currentCharacter;

        // ~25% of keyboard/mouse events open with element commentary; the rest
        // go through the filtered work_* pools below.
        if ((eventType == "keyboard" || eventType == "mouse_click") &&
            _rng.NextDouble() < 0.25)
        {
            var elementType = eventType == "keyboard"
                ? "react_element_keyboard"
                : "react_element_mouse";
            // This call goes through GetDialogue, so element lines use their own recent-line
            // history, not that of dialogueType.
            if (GetDialogue(elementType) is { } elementLine)
                return elementLine;
        }

        var candidates = _repo.Dialogues.GetReactionCandidates(
            _currentCharacter.Id, dialogueType,
            _currentCharacter.CurrentRank, _currentCharacter.AffinityLevel);
        if (candidates.Count == 0)
            return GetDialogue(dialogueType);

        // Recent lines are removed before the milestone pick; the picker receives the filtered
        // list.
        candidates = RecentLinePicker.WithoutRecent(candidates, Recent(dialogueType));
        int countToday = _repo.Merit.GetTodayCount(
            _currentCharacter.Id, eventType);
        string line = _reactionMilestones.Pick(dialogueType, TimeUtils.Today(),
            candidates, countToday);
        Remember(dialogueType, line);
        return line;
    }

    /// <summary>Get dialogue for a specific time period.</summary>
    public string? GetDialogue(string dialogueType, string timePeriod, int affinityLevel)
    {
        if (_currentCharacter == null)
            return null;
        return PickAndRemember(dialogueType, timePeriod, affinityLevel);
    }

    public string? GetLevelUpDialogue(int newRank)
    {
        if (_currentCharacter == null)
            return null;
        _currentCharacter = _repo.Characters.Get(_currentCharacter.Id) ?? _currentCharacter;
        return _repo.Dialogues.GetRandomExactRank(
            _currentCharacter.Id, "levelup", newRank, _currentCharacter.AffinityLevel)
            ?? GetDialogue("levelup");
    }

    public bool HasMainStoryAtRank(int rank)
    {
        if (_currentCharacter == null) return false;
        // int.MaxValue as the affinity makes any affinity requirement pass, so this checks only
        // that a line exists at the rank.
        return _repo.Dialogues.GetRandomExactRank(
            _currentCharacter.Id, "main_story", rank, int.MaxValue) != null;
    }

    /// <summary>
    /// Festival greeting. Rank-filtered, any time period.
    /// festivalKey narrows the pick to lines for that festival;
    /// without a key the untagged festival pool is used.
    /// </summary>
    public string? GetFestivalDialogue(string? festivalKey)
    {
        if (_currentCharacter == null)
            return null;

        if (!FestivalCalendar.QuotesEnabled(_repo.Settings.Get("language", null)))
            return null;

        _currentCharacter = _repo.Characters.Get(_currentCharacter.Id) ?? _currentCharacter;

        if (!string.IsNullOrEmpty(festivalKey))
        {
            // The festival key is passed in the time-period slot, and fallback is off, so untagged
            // lines are never used instead.
            return PickAndRemember("festival", festivalKey,
                _currentCharacter.AffinityLevel, fallbackWithoutPeriod: false);
        }

        var line = _repo.Dialogues.GetRandomAnyPeriod(
            _currentCharacter.Id, "festival",
            _currentCharacter.CurrentRank, _currentCharacter.AffinityLevel);
        // This path skips the recent-line filter but still records the line so keyed picks avoid
        // it.
        Remember("festival", line);
        return line;
    }

    private string? PickAndRemember(
        string dialogueType,
        string? timePeriod,
        int affinityLevel,
        bool fallbackWithoutPeriod = true)
    {
        // The null-forgiving operator relies on every caller checking _currentCharacter first.
        var line = _repo.Dialogues.GetRandom(
            _currentCharacter!.Id,
            dialogueType,
            _currentCharacter.CurrentRank,
            timePeriod,
            affinityLevel,
            fallbackWithoutPeriod,
            Recent(dialogueType));
        Remember(dialogueType, line);
        return line;
    }

    private IReadOnlyCollection<string> Recent(string dialogueType) =>
        _spoken.TryGetValue(dialogueType, out var q)
            ? q
            : Array.Empty<string>();

    private void Remember(string dialogueType, string? line)
    {
        // Null or empty picks are not stored, so a failed pick never fills the history.
        if (string.IsNullOrEmpty(line))
            return;
        if (!_spoken.TryGetValue(dialogueType, out var q))
            _spoken[dialogueType] = q = new Queue<string>();

        // History length differs by dialogue type; the queue holds at most that many lines.
        RecentLinePicker.Remember(q, line, RecentLinePicker.ExcludeCountFor(dialogueType));
    }

    /// <summary>+2 accumulated points per qualifying interaction.</summary>
    public void OnInteraction(double points = 2)
    {
        if (_currentCharacter == null)
            return;
        _repo.Characters.AddAffinityPoints(_currentCharacter.Id, points);
        _currentCharacter = _repo.Characters.Get(_currentCharacter.Id) ?? _currentCharacter;
    }
    public void Dispose()
    {
        _frames.Clear();
        _frameDirs.Clear();
    }
}
