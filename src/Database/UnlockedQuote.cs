namespace ObviZo.Database
{
    /// <summary>
    /// A null SourceMilestoneId means the quote does not come from a milestone, or its milestone
    /// was deleted by a forced reseed.
    /// </summary>
    public class UnlockedQuote
    {
        public long Id { get; set; }
        public string QuoteText { get; set; } = "";
        public string Category { get; set; } = "";
        public string UnlockDate { get; set; } = "";
        public long? SourceMilestoneId { get; set; }
    }
}
