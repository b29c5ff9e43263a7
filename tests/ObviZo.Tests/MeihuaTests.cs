using ObviZo.Core;

namespace ObviZo.Tests;

[Collection("static")]
public class MeihuaTests
{
    [Fact]
    public void Job46_time_cast_gives_ben_hu_and_bian_gua()
    {
        I18n.ResetToHans();
        // 2025-04-10 10:30 is 乙巳 year (巳 = 6), lunar 3/13, 巳时 (6).
        // Upper (6+3+13) mod 8 = 6 坎, lower (6+3+13+6) mod 8 = 4 震, moving line 28 mod 6 = 4.
        var r = MeihuaEngine.Divinate(new DateTime(2025, 4, 10, 10, 30, 0));

        Assert.Equal((5, 3, 13, 5, 4), (r.NianZhi, r.Month, r.Day, r.ShiChen, r.DongYao));
        Assert.Equal((3, "屯", "水雷屯"), (r.BenGua.KingWenOrder, r.BenGua.Name, r.BenGua.NameFull));
        Assert.Equal((23, "剥"), (r.HuGua.KingWenOrder, r.HuGua.Name));
        Assert.Equal((17, "随"), (r.BianGua.KingWenOrder, r.BianGua.Name));

        // Numbers 3 and 3 in 巳时: 3 + 3 + 6 = 12 leaves 0, which moves line 6 of 离为火.
        var n = MeihuaEngine.DivinateByNumbers(new DateTime(2025, 4, 10, 10, 30, 0), 3, 3);
        Assert.Equal((6, "离", "丰"), (n.DongYao, n.BenGua.Name, n.BianGua.Name));
    }

    [Fact]
    public void Year_branch_turns_at_lichun_not_jingzhe()
    {
        Assert.Equal(4, MeihuaEngine.NianZhi0Based(new DateTime(2024, 2, 20))); // 辰
    }

    [Fact]
    public void Month_after_a_leap_month_keeps_its_number()
    {
        Assert.Equal(5, MeihuaEngine.Divinate(new DateTime(2023, 6, 20, 12, 0, 0)).Month);
    }
}
