/*
 * Imports backed-up categories into the client state and reports how much an import holds or would
 * add. Count tallies the raw import, while Merge matches each category, note, task, habit, item
 * and completion against what exists, adds only the unmatched ones and maps the backup's settings
 * onto local category ids. CountNew runs Merge on a state rebuilt from a serialized snapshot
 * instead of on this one.
 */
using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.App;

public partial class ClientState
{
    /// <summary>Everything an import holds.</summary>
    public static ImportCounts Count(List<CategoryModel> categories)
    {
        // Flattens the notes, tasks and habits of every category, so a category with an empty
        // title is not counted itself but its content and items still are.
        var content = categories.SelectMany(x => x.Notes.Concat<ContentModel>(x.Tasks).Concat(x.Habits)).ToList();
        return new ImportCounts(
            categories.Count(x => x.Title.Length > 0),
            categories.Sum(x => x.Notes.Count),
            categories.Sum(x => x.Tasks.Count),
            categories.Sum(x => x.Habits.Count),
            content.Sum(x => ItemsOf(x).Count),
            categories.Sum(x => x.Habits.Sum(h => h.TimesDone.Count)));
    }

    /// <summary>What Merge would add, counted by merging into a copy of the state.</summary>
    public ImportCounts CountNew(List<CategoryModel> categories, SettingsModel? settings, MergeOptions options)
    {
        // Writing a snapshot and reading it back into a new ClientState gives Merge its own
        // collections to add to, so its counts are what a real merge would add here.
        using var buffer = new MemoryStream();
        JsonBackup.Write(buffer, Snapshot());
        buffer.Position = 0;
        return new ClientState(buffer).Merge(categories, settings, options);
    }

    /// <summary>
    /// Merges imported categories into the state and counts what it adds. A category matches by
    /// title (no title is no category); a note, task or habit by title within its category; an
    /// item by title within its parent; a completion by its start, or by its day where the options
    /// say so. Hidden categories end up hidden and imported settings replace the current ones.
    /// </summary>
    public ImportCounts Merge(List<CategoryModel> categories, SettingsModel? settings, MergeOptions options)
    {
        int newCategories = 0, newNotes = 0, newTasks = 0, newHabits = 0, newItems = 0, newCompletions = 0;
        // Maps each titled imported category object to its local id; untitled categories are never
        // entered, so they cannot be hidden or selected through the settings.
        var categoryIds = new Dictionary<CategoryModel, long>();
        var now = DateTime.Now;

        foreach (var imported in categories)
        {
            // Content of an untitled category is matched and stored under category id 0.
            long categoryId = 0;
            if (imported.Title.Length > 0)
            {
                var existing = Categories.Values.FirstOrDefault(x => x.Title == imported.Title);
                if (existing is null)
                {
                    newCategories++;
                    existing = AddCategory(imported.Title);
                    existing.CompletionRule = imported.CompletionRule;
                }

                categoryId = categoryIds[imported] = existing.Id;
            }

            foreach (var item in imported.Notes.Concat<ContentModel>(imported.Tasks).Concat(imported.Habits))
            {
                // A match also needs the same runtime type, so a task titled like an existing note
                // is added as new; when titles repeat, the first match wins.
                var match = AllContent.FirstOrDefault(x => x.GetType() == item.GetType() && x.CategoryId == categoryId && x.Title == item.Title);
                if (match is null)
                {
                    // The discarded switch only bumps a counter; content that is neither a note
                    // nor a task counts as a habit.
                    _ = item switch { NoteModel => newNotes++, TaskModel => newTasks++, _ => newHabits++ };
                    newItems += ItemsOf(item).Count;
                    newCompletions += (item as HabitModel)?.TimesDone.Count ?? 0;
                    item.CategoryId = categoryId;
                    Add(item);
                    continue;
                }

                var items = ItemsOf(match);
                var freshItems = ItemsOf(item).Where(x => !items.Any(y => y.Title == x.Title)).ToList();
                newItems += freshItems.Count;
                // With MatchCompletionsByDay, an imported completion started at 08:00 is skipped
                // if one started at 21:00 on the same date exists; otherwise only an identical
                // StartedAt matches.
                var freshTimes = item is HabitModel habit && match is HabitModel matchedHabit
                    ? habit.TimesDone.Where(x => !matchedHabit.TimesDone.Any(y => options.MatchCompletionsByDay ? y.StartedAt.Date == x.StartedAt.Date : y.StartedAt == x.StartedAt)).ToList()
                    : [];
                newCompletions += freshTimes.Count;
                if (freshItems.Count + freshTimes.Count > 0)
                {
                    items.AddRange(freshItems);
                    if (match is HabitModel target)
                    {
                        // Sorting by StartedAt makes the last entry the latest start;
                        // LastTimeDoneAt takes its CompletedAt and keeps the old value when there
                        // is none.
                        target.TimesDone = target.TimesDone.Concat(freshTimes).OrderBy(x => x.StartedAt).ToList();
                        target.LastTimeDoneAt = target.TimesDone.LastOrDefault()?.CompletedAt ?? target.LastTimeDoneAt;
                    }

                    // UpdatedAt changes only when something was actually added.
                    match.UpdatedAt = now;
                }
            }
        }

        // Without imported settings the current Settings stay, and only the hidden categories
        // below are added to them.
        if (settings is not null)
        {
            // The backup's category ids become the ids its categories have here.
            var ids = categories.Where(categoryIds.ContainsKey).GroupBy(x => x.Id).ToDictionary(x => x.Key, x => categoryIds[x.First()]);
            // Example: backup category Id 7 titled Work merges into local Work with Id 3, so ids
            // is {7: 3}, hidden [7, 9] becomes [3] and a selected 9 becomes null; backup
            // categories sharing an Id use the first.
            Settings = new SettingsModel
            {
                FirstDayOfWeek = settings.FirstDayOfWeek,
                ShowGroupedByCategory = settings.ShowGroupedByCategory,
                SelectedRatio = settings.SelectedRatio,
                CategoryFilterDisplay = settings.CategoryFilterDisplay,
                HiddenCategoryIds = settings.HiddenCategoryIds.Where(ids.ContainsKey).Select(x => ids[x]).ToList(),
                SelectedCategoryId = settings.SelectedCategoryId is long selected && ids.TryGetValue(selected, out var id) ? id : null,
                SortBy = settings.SortBy
            };
        }

        // Hidden imported categories are added to whichever Settings is now current, without
        // duplicates; untitled ones have no id and are skipped.
        foreach (var hidden in options.HiddenCategories)
        {
            if (categoryIds.TryGetValue(hidden, out var id) && !Settings.HiddenCategoryIds.Contains(id))
            {
                Settings.HiddenCategoryIds.Add(id);
            }
        }

        return new ImportCounts(newCategories, newNotes, newTasks, newHabits, newItems, newCompletions);
    }

    /// <summary>
    /// Notes have no items and get a fresh empty list; for tasks and habits the model's own list is
    /// returned, so adding to it changes the model.
    /// </summary>
    private static List<ItemModel> ItemsOf(ContentModel item) => item switch
    {
        TaskModel task => task.Items,
        HabitModel habit => habit.Items,
        _ => []
    };
}
