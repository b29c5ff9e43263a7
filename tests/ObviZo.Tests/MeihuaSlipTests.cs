using ObviZo.Core;

namespace ObviZo.Tests;

public class MeihuaSlipTests
{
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
