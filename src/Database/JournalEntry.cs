namespace ObviZo.Database
{
    /// <summary>A page of the journal, a row of journal_pages.</summary>
    public class JournalEntry
    {
        public long Id { get; set; }
        public int PageNo { get; set; }
        public string Day { get; set; } = "";
        public string Title { get; set; } = "";
        public string Body { get; set; } = "";
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
        public int FoldOffset { get; set; }
        public string? FoldUpdatedAt { get; set; }
    }
}
