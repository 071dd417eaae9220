using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.App;

/// <summary>What a backup reader read, with how it is to be merged.</summary>
public record ImportedData(List<CategoryModel> Categories, MergeOptions Options);

public class MergeOptions
{
    /// <summary>A completion matches one on the same day instead of one at the same time.</summary>
    public bool MatchCompletionsByDay { get; init; }

    /// <summary>Categories that end up hidden after the merge.</summary>
    public IReadOnlyCollection<CategoryModel> HiddenCategories { get; init; } = [];
}

public record ImportCounts(int Categories, int Notes, int Tasks, int Habits, int Items, int Completions)
{
    public bool IsEmpty => Categories + Notes + Tasks + Habits + Items + Completions == 0;
}
