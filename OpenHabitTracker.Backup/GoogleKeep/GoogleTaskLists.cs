/*
 * Describes the JSON of a Google Tasks export for System.Text.Json. The classes reach from the
 * top-level collection of lists down to each task's scheduled times and each recurrence's
 * interval. IsTaskLists recognises such a file by its kind value without binding it to these
 * classes.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace OpenHabitTracker.Backup.GoogleKeep;

#region GoogleTaskFile
/// <summary>
/// Binds only the id of a task.
/// </summary>
public class KeepTask
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
}


public class GoogleTaskLists
{
    internal static bool IsTaskLists(string json)
    {
        try
        {
            // Parsing inside the try makes malformed text return false instead of throwing; the
            // using disposes the document.
            using var document = JsonDocument.Parse(json);

            // Requires an object root whose kind is the string tasks#taskLists; the ValueKind
            // check keeps GetString from throwing on a non-string kind, which also gives false.
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("kind", out var kind) &&
                kind.ValueKind == JsonValueKind.String && kind.GetString() == "tasks#taskLists";
        }
        catch (JsonException)
        {
            return false;
        }
    }

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = string.Empty;
    [JsonPropertyName("items")]
    public List<GoogleTaskList> Items { get; set; } = new List<GoogleTaskList>();
}
#endregion

#region Task List JSON Classes
public class GoogleTaskList
{
    [JsonPropertyName("items")]
    public List<GoogleTask> Items { get; set; } = new List<GoogleTask>();
    [JsonPropertyName("recurrences")]
    public List<GoogleTaskRecurrence> Recurrences { get; set; } = new List<GoogleTaskRecurrence>() ;
}

public class GoogleTask
{
    /// <summary>
    /// Null when the task JSON has no recurrence id.
    /// </summary>
    [JsonPropertyName("task_recurrence_id")]
    public string? TaskRecurrenceId { get; set; }
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;
    [JsonPropertyName("scheduled_time")]
    public List<ScheduledTime> ScheduledTime { get; set; } = new List<ScheduledTime>();
}

public class ScheduledTime
{
    [JsonPropertyName("current")]
    public bool Current { get; set; }
    [JsonPropertyName("start")]
    public DateTime Start { get; set; }
}

public class GoogleTaskRecurrence
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = string.Empty;

    [JsonPropertyName("schedule")]
    public Schedule Schedule { get; set; } = new Schedule();
}
public class Schedule
{
    [JsonPropertyName("interval")]
    public Interval Interval { get; set; } = new Interval();
}

public class Interval
{
    /// <summary>
    /// Daily, monthly and yearly are kept as raw JSON, so only their presence is typed; weekly is
    /// bound to its list of day names.
    /// </summary>
    [JsonPropertyName("daily")]
    public JsonElement? Daily { get; set; }

    [JsonPropertyName("weekly")]
    public WeeklyInterval? Weekly { get; set; }

    [JsonPropertyName("monthly")]
    public JsonElement? Monthly { get; set; }

    [JsonPropertyName("yearly")]
    public JsonElement? Yearly { get; set; }

    /// <summary>
    /// Stays 1 when the JSON has no multiplier.
    /// </summary>
    [JsonPropertyName("interval_multiplier")]
    public int IntervalMultiplier { get; set; } = 1;
}

public class WeeklyInterval
{
    [JsonPropertyName("day_of_week")]
    public List<string> DayOfWeek { get; set; } = new List<string>();
}
#endregion
