/*
 * A merit threshold and its reward for one character, matching a milestones row, with IsReached
 * and ReachedDate mapping is_reached and reached_date.
 */
namespace ObviZo.Database
{
    public class Milestone
    {
        public long Id { get; set; }
        public string CharacterId { get; set; } = "";
        public double Threshold { get; set; }
        public string RewardText { get; set; } = "";
        public string RewardCategory { get; set; } = "";
        public bool IsReached { get; set; }
        public string? ReachedDate { get; set; }
    }
}
