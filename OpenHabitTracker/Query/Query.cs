using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.Query;

public static class CalendarParams
{
    /// <summary>The week's first day on or before the date.</summary>
    public static DateTime GetFirstDayOfWeek(DayOfWeek firstDayOfWeek, DateTime date)
        => date.Date.AddDays(-(((int)date.DayOfWeek - (int)firstDayOfWeek + 7) % 7));
}

public class QueryParameters
{
    public string? SearchTerm { get; set; }

    public FilterDisplay CategoryFilterDisplay { get; set; }

    public ICollection<long> HiddenCategoryIds { get; set; } = [];

    public long? SelectedCategoryId { get; set; }

    public Sort SortBy { get; set; }
}

public static class QueryExtensions
{
    /// <summary>Not deleted, the search text in the title, the category filter, then the sort.</summary>
    public static IEnumerable<T> Filter<T>(this IEnumerable<T> items, QueryParameters parameters) where T : ContentModel
    {
        var result = items.Where(x => x.DeletedAt is null);

        if (parameters.SearchTerm?.Trim() is { Length: > 0 } term)
        {
            result = result.Where(x => x.Title.Contains(term, StringComparison.CurrentCultureIgnoreCase)
                || x is NoteModel note && note.Content.Contains(term, StringComparison.CurrentCultureIgnoreCase));
        }

        // Hidden categories are left out of the results; otherwise only the selected category is
        // shown, and every category when none is selected.
        if (parameters.CategoryFilterDisplay == FilterDisplay.IncludedInResults)
        {
            result = result.Where(x => !parameters.HiddenCategoryIds.Contains(x.CategoryId));
        }
        else if (parameters.SelectedCategoryId is long selected)
        {
            result = result.Where(x => x.CategoryId == selected);
        }

        return parameters.SortBy switch
        {
            Sort.Title => result.OrderBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase),
            Sort.CreatedAt => result.OrderByDescending(x => x.CreatedAt),
            Sort.UpdatedAt => result.OrderByDescending(x => x.UpdatedAt),
            _ => result.OrderByDescending(x => x.Priority).ThenBy(x => x.Title, StringComparer.CurrentCultureIgnoreCase)
        };
    }

    public static IEnumerable<HabitModel> FilterHabits(this IEnumerable<HabitModel> habits, QueryParameters parameters)
        => habits.Filter(parameters);
}
