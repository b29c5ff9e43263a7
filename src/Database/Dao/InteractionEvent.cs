/*
 * Plain data holder for one interaction event row, with empty-string defaults for its text fields.
 */
namespace ObviZo.Database.Dao;

public sealed class InteractionEvent
{
    public long Id        { get; set; }
    public string CharacterId { get; set; } = "";
    public string EventType   { get; set; } = "";
    public string Summary     { get; set; } = "";
    public string CreatedAt   { get; set; } = "";
}
