/*
 * A note's text, position and size, matching a sticky_notes row; Width 240, Height 220 and
 * IsVisible true mirror the column defaults.
 */
namespace ObviZo.Database
{
    public class StickyNote
    {
        public long Id { get; set; }
        public string Body { get; set; } = "";
        public double PosX { get; set; }
        public double PosY { get; set; }
        public double Width { get; set; } = 240;
        public double Height { get; set; } = 220;
        public bool IsVisible { get; set; } = true;
        public string CreatedAt { get; set; } = "";
        public string UpdatedAt { get; set; } = "";
    }
}
