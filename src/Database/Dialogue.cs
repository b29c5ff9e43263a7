/*
 * One line of dialogue matching a dialogues row; Weight defaults to 1, and MinRank and MinAffinity
 * to 0, as their columns do.
 */
namespace ObviZo.Database
{
    public class Dialogue
    {
        public long Id { get; set; }
        public string CharacterId { get; set; } = "";
        public string DialogueType { get; set; } = "";
        public string Text { get; set; } = "";
        public int MinRank { get; set; }
        public int Weight { get; set; } = 1;
        public string? TimePeriod { get; set; }
        public int MinAffinity { get; set; }
        public string? SourceId { get; set; }
    }
}
