/*
 * Checks that the hide-and-seek record book counts hard wins, keeps the best time, and ranks the
 * seconds from fastest to slowest.
 */
namespace ObviZo.Tests;

public class HideSeekTests
{
    [Fact]
    public void Job41_the_record_book_ledger_lists_hard_wins_fastest_first()
    {
        using var t = new TestDb();
        Assert.Equal(0, t.Repo.HideSeek.Ledger().WinCount);

        t.Repo.HideSeek.RecordHardWin(40);
        // The 25-second win is recorded second but ranks 1, because 25 beats the earlier 40.
        var second = t.Repo.HideSeek.RecordHardWin(25);
        t.Repo.HideSeek.RecordHardWin(60);

        Assert.Equal(1, second.Rank);
        var ledger = t.Repo.HideSeek.Ledger();
        Assert.Equal(3, ledger.WinCount);
        Assert.Equal(25, ledger.BestSeconds);
        Assert.Equal(new[] { 25, 40, 60 }, ledger.RankedSeconds);
    }
}
