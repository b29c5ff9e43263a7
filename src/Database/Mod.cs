namespace ObviZo.Database
{
    /// <summary>A row of mods; a new mod is enabled, as the table default says.</summary>
    public class Mod
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Author { get; set; }
        public string? Version { get; set; }
        public string? Description { get; set; }
        public string InstallPath { get; set; } = "";
        public bool IsEnabled { get; set; } = true;
        public string InstallDate { get; set; } = "";
        public string? WorkshopId { get; set; }
    }
}
