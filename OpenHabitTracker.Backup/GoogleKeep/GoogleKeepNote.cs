/*
 * Describes one note of a Google Keep takeout for System.Text.Json, with each property bound by
 * its JSON name, and IsNote lets a caller tell a note file from other JSON before deserializing
 * it. Properties absent from the JSON keep their defaults, so Title is empty and Labels and Tasks
 * are empty lists, while both text forms and ListContent stay null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenHabitTracker.Backup.GoogleKeep;

/// <summary>A note JSON file of a Google Keep takeout.</summary>
public class GoogleKeepNote
{
    /// <summary>
    /// A note has the trashed flag and the edit timestamp that every Keep note carries. Malformed
    /// JSON returns false instead of throwing.
    /// </summary>
    internal static bool IsNote(string json)
    {
        try
        {
            // Disposing the document releases its pooled memory, and nothing read from it is used
            // after the method returns.
            using var document = JsonDocument.Parse(json);

            // TryGetProperty throws on a non-object element, so the object check must come first;
            // for an array or plain value the && stops before either lookup.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("isTrashed", out _) &&
                document.RootElement.TryGetProperty("userEditedTimestampUsec", out _);
        }
        catch (JsonException)
        {
            return false;
        }
    }

    [JsonPropertyName("title")]
    public string Title { get; set; } = string.Empty;
    [JsonPropertyName("textContent")]
    public string? TextContent { get; set; }
    [JsonPropertyName("textContentHtml")]
    public string? TextContentHtml { get; set; }
    [JsonPropertyName("listContent")]
    public List<KeepListItem>? ListContent { get; set; }
    [JsonPropertyName("labels")]
    public List<KeepLabel> Labels { get; set; } = new List<KeepLabel>();
    [JsonPropertyName("isTrashed")]
    public bool IsTrashed { get; set; }
    [JsonPropertyName("isArchived")]
    public bool IsArchived { get; set; }
    /// <summary>Microseconds since the Unix epoch.</summary>
    [JsonPropertyName("createdTimestampUsec")]
    public long CreatedTimestampUsec { get; set; }
    [JsonPropertyName("userEditedTimestampUsec")]
    public long UserEditedTimestampUsec { get; set; }
    [JsonPropertyName("tasks")]
    public List<KeepTask> Tasks { get; set; } = new List<KeepTask>();
}

public class KeepListItem
{
    [JsonPropertyName("text")]
    public string Text { get; set; } = string.Empty;
    [JsonPropertyName("isChecked")]
    public bool IsChecked { get; set; }
}

public class KeepLabel
{
    [JsonPropertyName("name")]
    public string Name { get; set; } = string.Empty;
}
