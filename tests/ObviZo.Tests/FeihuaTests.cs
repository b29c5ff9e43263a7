/*
 * Tests the feihua verse game. It loads the shipped book and picks a seed for each locale pack,
 * and parses a small inline book. It checks a player's line against the seed and the used set,
 * shows that the fox runs out of book lines, and splits the fox's reply into its line and its
 * talk.
 */
using ObviZo.Core;

namespace ObviZo.Tests;

public class FeihuaTests
{
    [Theory]
    [InlineData("zh-CN")]
    [InlineData("en")]
    public void Job39_shipped_book_gives_a_seed_in_each_pack(string locale)
    {
        var book = FeihuaBook.LoadFromAssets(TestDb.ShippedAssets());

        Assert.NotNull(book.PickSeed(FeihuaRules.PackFor(locale), new Random(1)));
    }

    [Fact]
    public void Round_accepts_a_seed_line_rejects_one_without_and_refuses_a_repeat()
    {
        // Each book line is pack, seed and verse, separated by tabs; all four verses here hold 月.
        var book = FeihuaBook.Parse("zh\t月\t举头望明月，低头思故乡\nzh\t月\t床前明月光，疑是地上霜\n" +
                                    "zh\t月\t海上生明月，天涯共此时\nzh\t月\t明月松间照，清泉石上流\n");
        var seed = book.PickSeed("zh", new Random(1));
        Assert.Equal("月", seed);
        var used = new HashSet<string>();

        Assert.Equal(FeihuaReject.Ok, FeihuaRules.Check("月落乌啼霜满天", seed!, used, english: false));
        Assert.Equal(FeihuaReject.NoSeed, FeihuaRules.Check("白日依山尽", seed!, used, english: false));
        // UseKey strips punctuation, so the next line differs from this one only in its marks and
        // still counts as a repeat.
        used.Add(FeihuaRules.UseKey("月落乌啼霜满天", english: false));
        Assert.Equal(FeihuaReject.Repeat, FeihuaRules.Check("月落乌啼，霜满天！", seed!, used, english: false));
    }

    [Fact]
    public void Fox_has_no_line_once_every_book_line_of_the_seed_is_used()
    {
        var book = FeihuaBook.Parse("zh\t月\t举头望明月，低头思故乡\nzh\t月\t床前明月光，疑是地上霜\n");
        var used = new HashSet<string>();

        var line = book.PickLine("zh", "月", used, new Random(1));
        Assert.NotNull(line);
        used.Add(FeihuaRules.UseKey(line!, english: false));
        // With the first pick in "used", this pick must return the other verse, which leaves no
        // unused line for 月.
        used.Add(FeihuaRules.UseKey(book.PickLine("zh", "月", used, new Random(1))!, english: false));

        Assert.Null(book.PickLine("zh", "月", used, new Random(1)));
    }

    [Fact]
    public void Fox_reply_is_parsed_into_its_line_and_talk()
    {
        // The reply marks the line with "接：" and the talk with "话："; the verse must hold the seed
        // 月.
        var ok = FeihuaTalk.TryParse("接：海上生明月，天涯共此时\n话：小满又接上了，哼。", "月", english: false,
            out var talk, out var line);

        Assert.True(ok);
        // The parsed line gains a closing full stop that the raw reply lacked.
        Assert.Equal("海上生明月，天涯共此时。", line);
        Assert.Equal("小满又接上了，哼。", talk);
    }
}
