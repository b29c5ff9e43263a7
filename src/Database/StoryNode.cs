/*
 * One story node matching a story_nodes row, unique per character, act and node index; MinAffinity
 * defaults to 1 and MinDay to 0, like their columns.
 */
namespace ObviZo.Database
{
    public class StoryNode
    {
        public long Id { get; set; }
        public string CharacterId { get; set; } = "";
        public int Act { get; set; }
        public int NodeIndex { get; set; }
        public string Title { get; set; } = "";
        public string Content { get; set; } = "";
        public int MinDay { get; set; }
        public int MinAffinity { get; set; } = 1;
        public bool IsUnlocked { get; set; }
        public string? UnlockedDate { get; set; }
    }
}
