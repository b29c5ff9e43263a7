using ObviZo.Core;

namespace ObviZo.Tests;

[Collection("static")]
public class FortuneTests
{
    private static readonly BaziChart Chart = BaziChart.Build(new DateTime(1995, 1, 1, 12, 0, 0), true);

    [Fact]
    public void Job44_todays_card_names_the_day_officer_and_its_almanac_texts()
    {
        I18n.Load(TestDb.ShippedAssets(), "zh-CN");
        try
        {
            // 2025-04-10 is a 己酉 day in the 辰 month (after 清明): 酉 is the sixth branch from 辰, 执.
            var day = FortuneDay.For(Chart, new DateTime(2025, 4, 10));
            Assert.Equal("己酉", day.DayPillar.Name);
            Assert.Equal("zhi", day.JianChuKey);
            Assert.DoesNotContain("fortune.", day.YiText);
            Assert.DoesNotContain("fortune.", day.JiText);
        }
        finally { I18n.ResetToHans(); }
    }

    [Fact]
    public void Job47_forget_clears_the_birth_data_and_the_readings()
    {
        using var t = new TestDb();
        // What SaveBirth stores is a DPAPI blob, which Linux can't make; any stored value stands in.
        t.Repo.Settings.Set(FortuneRuntime.BirthKey, "enc:v1:AAAA");
        FortuneRuntime.MarkRead(t.Repo);
        Assert.True(FortuneRuntime.ReadToday(t.Repo));

        FortuneRuntime.Forget(t.Repo);

        Assert.Equal("", t.Repo.Settings.Get(FortuneRuntime.BirthKey));
        Assert.False(FortuneRuntime.HasProfile(t.Repo));
        Assert.False(FortuneRuntime.ReadToday(t.Repo));
        Assert.Equal(0, t.Repo.Fortune.TotalRead());
    }
}
