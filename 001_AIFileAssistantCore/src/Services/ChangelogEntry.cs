using System.Text.Json;
using System.Text.Json.Serialization;

namespace AIFileAssistant.Core.Services;

/// <summary>
/// Platform neutral changelog entry model shared by all UI shells.
/// </summary>
public sealed class ChangelogEntry
{
    /// <summary>
    /// JSON names are lowercase; Summary has no mapping and uses its C# name, which matters when
    /// matching case-sensitively.
    /// </summary>
    [JsonPropertyName("date")]
    public string Date { get; init; } = "";

    [JsonPropertyName("platforms")]
    public IReadOnlyList<string> Platforms { get; init; } = Array.Empty<string>();

    [JsonPropertyName("type")]
    public string Type { get; init; } = "";

    public string Summary { get; init; } = "";

    /// <summary>
    /// Optional English text; null when the JSON has no "en" field.
    /// </summary>
    [JsonPropertyName("en")]
    public string? En { get; init; }
}
