using System.Text.Json.Serialization;

namespace ObviZo.Core;

/// <summary>A mod folder's mod.json.</summary>
public class ModManifest
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("author")]
    public string? Author { get; set; }

    [JsonPropertyName("version")]
    public string? Version { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("characters")]
    public List<ModCharacter> Characters { get; set; } = new();
}

/// <summary>A character that a mod adds, or that replaces a built-in one.</summary>
public class ModCharacter
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("type")]
    public string Type { get; set; } = "";

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("replace_builtin")]
    public bool ReplaceBuiltin { get; set; }

    [JsonPropertyName("ranks")]
    public List<ModRank> Ranks { get; set; } = new();

    /// <summary>Dialogue type to its lines.</summary>
    [JsonPropertyName("dialogues")]
    public Dictionary<string, List<string>> Dialogues { get; set; } = new();
}
