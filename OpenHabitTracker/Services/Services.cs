/*
 * Small services that turn shared client state into what views need. Priorities become localized
 * labels; a session search term is joined with the current settings into query parameters.
 * Categories and habits are read straight from the injected ClientState, and habit filtering uses
 * those query parameters.
 */
using Microsoft.Extensions.Localization;
using OpenHabitTracker.App;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;
using OpenHabitTracker.Query;

namespace OpenHabitTracker.Services;

public interface IPriorityService
{
    string GetPriorityTitle(Priority priority);
}

public class PriorityService(IStringLocalizer loc) : IPriorityService
{
    /// <summary>
    /// None, MinusTwo and MinusOne use phrase keys; any other priority uses its enum name as the
    /// lookup key.
    /// </summary>
    public string GetPriorityTitle(Priority priority) => loc[priority switch
    {
        Priority.None => "No priority",
        Priority.MinusTwo => "Lowest",
        Priority.MinusOne => "Lower",
        _ => priority.ToString()
    }];
}

public interface ISearchFilterService
{
    string? SearchTerm { get; set; }

    QueryParameters GetQueryParameters(SettingsModel settings);
}

/// <summary>Holds one session's search text; the filter and the sort come from the settings.</summary>
public class SearchFilterService : ISearchFilterService
{
    public string? SearchTerm { get; set; }

    /// <summary>
    /// Built fresh on each call, so a changed search term or settings take effect on the next
    /// query.
    /// </summary>
    public QueryParameters GetQueryParameters(SettingsModel settings) => new()
    {
        SearchTerm = SearchTerm,
        CategoryFilterDisplay = settings.CategoryFilterDisplay,
        HiddenCategoryIds = settings.HiddenCategoryIds,
        SelectedCategoryId = settings.SelectedCategoryId,
        SortBy = settings.SortBy
    };
}

public interface ICategoryService
{
    /// <summary>Null until loaded.</summary>
    IReadOnlyCollection<CategoryModel>? Categories { get; }
}

public class CategoryService(ClientState clientState) : ICategoryService
{
    /// <summary>
    /// Reads the live dictionary's values, so this is never null here despite the nullable type.
    /// </summary>
    public IReadOnlyCollection<CategoryModel>? Categories => clientState.Categories.Values;
}

public interface IHabitService
{
    IReadOnlyCollection<HabitModel>? Habits { get; }

    /// <summary>The habits that the search, the filter and the sort leave.</summary>
    IEnumerable<HabitModel> GetHabits();

    Task LoadAllTimesDone();
}

public class HabitService(ClientState clientState, ISearchFilterService searchFilterService) : IHabitService
{
    public IReadOnlyCollection<HabitModel>? Habits => clientState.Habits.Values;

    /// <summary>
    /// Settings are read at each call, so filtering follows the latest hidden categories, selection
    /// and sort.
    /// </summary>
    public IEnumerable<HabitModel> GetHabits()
        => clientState.Habits.Values.FilterHabits(searchFilterService.GetQueryParameters(clientState.Settings));

    /// <summary>The data file holds every completion, so they are loaded with the habits.</summary>
    public Task LoadAllTimesDone() => Task.CompletedTask;
}
