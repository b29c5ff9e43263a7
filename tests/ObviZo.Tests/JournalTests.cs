using ObviZo.Core;

namespace ObviZo.Tests;

[Collection("static")]
public class JournalTests
{
    [Fact]
    public void Job28_new_day_gets_fresh_page_and_blank_or_date_title_is_stored_empty()
    {
        I18n.ResetToHans();
        using var t = new TestDb();
        var dao = t.Repo.Journal;

        Assert.True(JournalBook.NeedsFreshPage(dao.Latest(), "2025-04-10"));
        var page = dao.AddPage("2025-04-10");
        Assert.False(JournalBook.NeedsFreshPage(dao.Latest(), "2025-04-10"));
        Assert.True(JournalBook.NeedsFreshPage(dao.Latest(), "2025-04-11"));

        // An untitled page shows its date line; saving that line back stores nothing.
        string dateLine = JournalBook.DisplayTitle(page.Title, page.Day);
        Assert.StartsWith("4月10日", dateLine);
        Assert.False(dao.SaveTitle(page.Id, JournalBook.StoredTitle(dateLine, page.Day)));

        Assert.True(dao.SaveTitle(page.Id, JournalBook.StoredTitle("春游 ", page.Day)));
        Assert.Equal("春游", JournalBook.DisplayTitle(dao.Get(page.Id).Title, page.Day));

        // Clearing the box blanks the stored title and the date line comes back.
        Assert.True(dao.SaveTitle(page.Id, JournalBook.StoredTitle("  ", page.Day)));
        Assert.Equal(dateLine, JournalBook.DisplayTitle(dao.Get(page.Id).Title, page.Day));
    }
}
