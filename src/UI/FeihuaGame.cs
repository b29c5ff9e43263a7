using ObviZo.Core;

namespace ObviZo.UI;

/// <summary>
/// 召唤狐狸玩飞花令——单实例
///
/// 一次只开一张桌；狐狸从诗簿里出一个字，两边轮流接含这个字的句子。
/// </summary>
public static class FeihuaGame
{
    private static FeihuaWindow? _win;

    public static bool IsOpen => _win != null;

    public static void Start()
    {
        // Only one mini-game at a time. Any other open game blocks the table and shows that game's
        // busy line.
        if (HideSeekGame.IsPlaying)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("feihua.busy_seek"), isQuote: true, delayMs: 0);
            return;
        }

        if (GomokuGame.IsOpen)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("gomoku.busy"), isQuote: true, delayMs: 0);
            return;
        }

        if (DoudizhuGame.IsOpen)
        {
            App.MainWindow?.ShowFloatingText(I18n.T("doudizhu.busy"), isQuote: true, delayMs: 0);
            return;
        }

        // A second click brings the open table to the front instead of stacking another one.
        if (_win != null)
        {
            _win.Activate();
            return;
        }

        var pack = FeihuaRules.PackFor(I18n.Language);
        var book = FeihuaBook.LoadFromAssets(App.AssetsRoot);
        // The shipped verse book holds seeds for every pack.
        var seed = book.PickSeed(pack, Random.Shared)!;

        _win = new FeihuaWindow(book, pack, seed);
        _win.Closed += (_, _) => _win = null;
        _win.Show();
    }

    /// <summary>静默关掉飞花令小窗。</summary>
    public static void Close()
    {
        if (_win == null) return;

        _win.QuietExit = true;
        _win.Close();
        _win = null;
    }
}
