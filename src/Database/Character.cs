namespace ObviZo.Database
{
    /// <summary>
    /// A row of characters; the property defaults match the table defaults.
    /// </summary>
    public class Character
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Type { get; set; } = "";
        public string? Description { get; set; }
        public bool IsUnlocked { get; set; }
        public int CurrentRank { get; set; }
        public double TotalMerit { get; set; }
        public string CreatedAt { get; set; } = "";
        public string? UnlockDate { get; set; }
        public string? LastActive { get; set; }
        public int AffinityLevel { get; set; } = 1;
        public double AffinityPoints { get; set; }
        public int ConsecutiveDays { get; set; }
        public string? LastLoginDate { get; set; }
    }
}
