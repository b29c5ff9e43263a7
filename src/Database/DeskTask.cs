namespace ObviZo.Database
{
    /// <summary>A row of desk_tasks.</summary>
    public class DeskTask
    {
        public long Id { get; set; }
        public string Title { get; set; } = "";
        public string DueDate { get; set; } = "";
        public bool IsDone { get; set; }
        public string CreatedAt { get; set; } = "";
        public string? DoneAt { get; set; }
    }
}
