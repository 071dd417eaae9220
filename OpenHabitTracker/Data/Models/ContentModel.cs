namespace OpenHabitTracker.Data.Models;

/// <summary>The base of notes, tasks and habits.</summary>
public abstract class ContentModel
{
    public long Id { get; set; }

    /// <summary>0 means no category.</summary>
    public long CategoryId { get; set; }

    public string Title { get; set; } = string.Empty;

    /// <summary>A Bootstrap background class such as bg-info-subtle.</summary>
    public string Color { get; set; } = string.Empty;

    public Priority Priority { get; set; }

    public DateTime CreatedAt { get; set; }

    public DateTime UpdatedAt { get; set; }

    /// <summary>Set while the item is in the trash.</summary>
    public DateTime? DeletedAt { get; set; }
}

public class NoteModel : ContentModel
{
    public string Content { get; set; } = string.Empty;

    /// <summary>Whether the content is written in Markdown.</summary>
    public bool Markdown { get; set; }
}

public class TaskModel : ContentModel
{
    /// <summary>The time of day that marks a planned day without a time.</summary>
    public static readonly TimeSpan DateOnlySentinel = TimeSpan.FromTicks(TimeSpan.TicksPerDay - 1);

    public DateTime? PlannedAt { get; set; }

    public DateTime? CompletedAt { get; set; }

    public List<ItemModel> Items { get; set; } = [];
}

public class ItemModel
{
    public string Title { get; set; } = string.Empty;

    public DateTime? DoneAt { get; set; }
}

public class TimeModel
{
    public DateTime StartedAt { get; set; }

    public DateTime? CompletedAt { get; set; }

    public double? Quantity { get; set; }
}

public class CategoryModel
{
    public long Id { get; set; }

    /// <summary>An imported category with no title stands for "no category".</summary>
    public string Title { get; set; } = string.Empty;

    public CompletionRule CompletionRule { get; set; }

    public List<NoteModel> Notes { get; set; } = [];

    public List<TaskModel> Tasks { get; set; } = [];

    public List<HabitModel> Habits { get; set; } = [];
}

public class SettingsModel
{
    public DayOfWeek FirstDayOfWeek { get; set; } = DayOfWeek.Monday;

    public bool ShowGroupedByCategory { get; set; }

    public Ratio SelectedRatio { get; set; }

    public FilterDisplay CategoryFilterDisplay { get; set; }

    public List<long> HiddenCategoryIds { get; set; } = [];

    public long? SelectedCategoryId { get; set; }

    public Sort SortBy { get; set; }
}
