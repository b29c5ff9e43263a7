/*
 * Holds one rank step of a character, matching a character_ranks row: level, display name and the
 * merit it requires.
 */
namespace ObviZo.Database
{
    public class CharacterRank
    {
        public int Id { get; set; }
        public string CharacterId { get; set; } = "";
        public int RankLevel { get; set; }
        public string RankName { get; set; } = "";
        public double RequiredMerit { get; set; }
        public string? AppearanceDesc { get; set; }
    }
}
