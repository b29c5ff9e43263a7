/*
 * Turns game wins and decoy finds into Steam achievement and stat calls. Every call is
 * null-conditional, so a null integration does nothing.
 */
using ObviZo.Steam;

namespace ObviZo.Core;

public static class HideSeekSteam
{
    public const string Found = "SEEK_FOUND";
    public const string Hard = "SEEK_HARD";
    public const string Hard10 = "SEEK_HARD_10";
    public const string Fast20 = "SEEK_FAST_20";
    public const string Decoy = "SEEK_DECOY";
    public const string HardWinsStat = "seek_hard_wins";

    public static void OnWin(SteamIntegration steam, HideSeekDifficulty difficulty, HideSeekHardResult? hard)
    {
        steam?.UnlockAchievement(Found);
        // Any win unlocks Found, but hard-mode rewards need both Hard difficulty and a result.
        if (difficulty != HideSeekDifficulty.Hard || hard is null)
        {
            return;
        }
        steam?.UnlockAchievement(Hard);
        steam?.SetStat(HardWinsStat, hard.Value.WinCount);
        // Ten or more wins unlock the achievement. From one to nine wins, progress is shown
        // instead, for example 4 wins as 4/10.
        if (hard.Value.WinCount >= 10)
        {
            steam?.UnlockAchievement(Hard10);
        }
        else if (hard.Value.WinCount > 0)
        {
            steam?.IndicateAchievementProgress(Hard10, hard.Value.WinCount, 10);
        }
        // Twenty seconds or less counts as fast.
        if (hard.Value.ElapsedSeconds <= 20)
        {
            steam?.UnlockAchievement(Fast20);
        }
    }

    public static void OnDecoy(SteamIntegration steam)
    {
        steam?.UnlockAchievement(Decoy);
    }
}
