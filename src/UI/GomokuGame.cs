/*
 * Keeps at most one gomoku window open. Start refuses while hide-and-seek, feihua or doudizhu is
 * active, brings an existing board forward, or else opens a new one, has the fox speak and seats
 * the character. Closing the window resets GomokuSpeak and frees the slot.
 */
using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>
/// 召唤狐狸下五子棋——单实例
///
/// 屋子里一次只一张桌，重复点不该叠出两棋盘。
/// </summary>
public static class GomokuGame
{
    private static GomokuWindow? _win;

    public static bool IsOpen => _win != null;

    public static void Start()
    {
        if (HideSeekGame.IsPlaying)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("gomoku.busy_seek"), isQuote: true, delayMs: 0);
            return;
        }

        if (FeihuaGame.IsOpen)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("feihua.busy"), isQuote: true, delayMs: 0);
            return;
        }

        if (DoudizhuGame.IsOpen)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("doudizhu.busy"), isQuote: true, delayMs: 0);
            return;
        }

        if (_win != null)
        {
            _win.Activate();
            return;
        }

        _win = new GomokuWindow();
        _win.Closed += (_, _) =>
        {
            // Reset advances the speech generation, so model replies still pending for this board
            // are dropped.
            GomokuSpeak.Reset();
            _win = null;
        };
        _win.Show();

        // 狐狸先开口接一句
        GomokuSpeak.OnStart();

        try
        {
            // Failures here are swallowed, so the board stays open even if the sitting pose cannot
            // start.
            App.CharacterManager.BeginGomokuSit();
        }
        catch
        {
        }
    }

    /// <summary>静默关掉棋盘小窗。</summary>
    public static void Close()
    {
        if (_win == null) return;

        // QuietExit is set before Close so it is already in place when the window's close handling
        // runs.
        _win.QuietExit = true;
        _win.Close();
        _win = null;
    }
}
