/*
 * One character's counters for a single day, matching a daily_stats row, where each date and
 * character pair is unique.
 */
namespace ObviZo.Database
{
    public class DailyStats
    {
        public long Id { get; set; }
        public string Date { get; set; } = "";
        public string CharacterId { get; set; } = "";
        public double TotalMerit { get; set; }
        public long MouseClicks { get; set; }
        public long KeyboardStrokes { get; set; }
        public long FileOps { get; set; }
        public long ActiveSeconds { get; set; }
    }
}
