/*
 * Holds one rank's data for System.Text.Json, with each attribute mapping a property to a
 * snake_case key.
 */
using System.Text.Json.Serialization;

namespace ObviZo.Core;

public class ModRank
{
    [JsonPropertyName("level")]
    public int Level { get; set; }

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("required_merit")]
    public double RequiredMerit { get; set; }

    [JsonPropertyName("idle_frames")]
    public List<string> IdleFrames { get; set; } = new();

    [JsonPropertyName("active_frames")]
    public List<string> ActiveFrames { get; set; } = new();

    [JsonPropertyName("levelup_frames")]
    public List<string> LevelupFrames { get; set; } = new();

    /// <summary>
    /// Unlike the frame lists, this stays null when the key is absent, so callers must check it
    /// before use.
    /// </summary>
    [JsonPropertyName("reaction_frames")]
    public Dictionary<string, List<string>>? ReactionFrames { get; set; }
}
