using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>
/// DOUDIZHU — fight the landlord.
///
/// No persistence at all. <see cref="IsOpen"/> keeps the tray exclusions
/// honest while the table is up (same idiom as FeihuaGame), and
/// <see cref="Close"/> is the quiet exit.
/// </summary>
public static class DoudizhuGame
{
    private static DoudizhuWindow _win;
    /// <summary>The opt-in gate: the open path waits on it.</summary>
    public static bool Enabled;

    /// <summary>The table is up — the tray exclusions check this.</summary>
    public static bool IsOpen => _win != null;

    /// <summary>
    /// Refuses to open while hide-and-seek, Gomoku or Feihua is running, and shows that game's busy
    /// line instead.
    /// </summary>
    public static void Start()
    {
        if (!Enabled) return; // opt-in (settings: doudizhu_enabled)
        if (HideSeekGame.IsPlaying) // only one table runs up
        {
            App.MainWindow?.ShowFloatingText(I18n.T("doudizhu.busy_seek"), true, 0);
            return;
        }
        if (GomokuGame.IsOpen)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("gomoku.busy"), true, 0);
            return;
        }
        if (FeihuaGame.IsOpen) // only one table runs up
        {
            App.MainWindow?.ShowFloatingText(I18n.T("feihua.busy"), true, 0);
            return;
        }
        // A second Start brings the open table to the front instead of opening another window.
        if (_win != null) { _win.Activate(); return; }
        _win = new DoudizhuWindow();
        // Runs on every close, quiet or not: it clears the voice state so no queued remark shows
        // after the table is gone.
        _win.Closed += (_, _) =>
        {
            DoudizhuSpeak.Reset();
            _win = null;
        };
        _win.Show();
    }

    /// <summary>The quiet exit — Feihua's <c>Close()</c> idiom: QuietExit
    /// skips the IsMain shut-down path and the Escape reaction.</summary>
    public static void Close()
    {
        if (_win == null) return;
        // Set before Close so the window's close handling sees the quiet-exit flag.
        _win.QuietExit = true;
        _win.Close();
        // Cleared here as well as in the Closed handler, so IsOpen reads false as soon as Close
        // returns.
        _win = null;
    }
}
