namespace ObviZo.Database
{
    /// <summary>A row of chat_messages.</summary>
    public class ChatMessage
    {
        public long Id { get; set; }
        public string Role { get; set; } = "";
        public string Content { get; set; } = "";
        public string? CharacterId { get; set; }
        public string CreatedAt { get; set; } = "";
    }
}
