/*
 * Process-wide totals matching the single global_stats row, which the schema pins to id 1.
 */
namespace ObviZo.Database
{
    public class GlobalStats
    {
        public double TotalMerit { get; set; }
        public long TotalRuntimeSeconds { get; set; }
        public string InstallDate { get; set; } = "";
        public string? LastActiveCharacter { get; set; }
    }
}
