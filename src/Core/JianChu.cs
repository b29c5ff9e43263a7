namespace ObviZo.Core;

/// <summary>
/// The twelve day officers 建除满平定执破危成收开闭: the day whose branch is the month gate's
/// branch is 建, and each following branch takes the next officer.
/// </summary>
public static class JianChu
{
    private static readonly string[] Keys =
        ["jian", "chu", "man", "ping", "ding", "zhi", "po", "wei", "cheng", "shou", "kai", "bi"];

    public static int Of(int dayBranch, int monthGateBranch) => Ganzhi.Mod(dayBranch - monthGateBranch, 12);

    public static string Key(int index) => Keys[Ganzhi.Mod(index, 12)];
}
