/*
 * Works out the outcome of a hard-mode win from its elapsed seconds and the earlier winning times:
 * the rank, the new win count, the previous best, and whether this win is a personal best.
 */
namespace ObviZo.Core;

public readonly record struct HideSeekHardResult(int ElapsedSeconds, int Rank, int WinCount, int? PreviousBest, bool IsPersonalBest);
public readonly record struct HideSeekHardLedger(int WinCount, int? BestSeconds, IReadOnlyList<int> RankedSeconds);

public static class HideSeekScores
{
    public static HideSeekHardResult Evaluate(int elapsedSeconds, IReadOnlyList<int> existingTimes)
    {
        // Times are clamped to at least one second.
        var elapsed = Math.Max(1, elapsedSeconds);
        var fasterCount = 0;
        int? previousBest = null;
        foreach (var time in existingTimes)
        {
            if (time < elapsed)
            {
                fasterCount += 1;
            }
            if (previousBest is null || time < previousBest.Value)
            {
                previousBest = time;
            }
        }
        var isPersonalBest = previousBest is null || elapsed < previousBest.Value;
        // The rank counts only strictly faster times, so ties share a place. Existing [15, 30, 30]
        // with 30 seconds gives rank 2, WinCount 4, previous best 15, and no personal best.
        return new HideSeekHardResult(elapsed, fasterCount + 1, existingTimes.Count + 1, previousBest, isPersonalBest);
    }
}
