using System.Globalization;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.App;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.Backup.HabitNow;

/// <summary>
/// Imports HabitNow's "Export Data (Full version with history)" file into the app's data model.
/// </summary>
/// <remarks>
/// The file holds groups of records: C records name the categories, H records are the activities (habits and tasks)
/// and X records are the activities' entries. Activities without a known category go to an untitled category.
/// Archived habits go to the "Archived" category, which is hidden after the import.
/// </remarks>
public class HabitNowImport(IStringLocalizer loc)
{
    /// <summary>
    /// Reads HabitNow's export file and returns the imported data.
    /// </summary>
    /// <param name="stream">The export file's content.</param>
    /// <returns>The imported data, as the categories (with their habits and tasks) to import.</returns>
    public async Task<ImportedData> ReadDataFile(Stream stream)
    {
        using StreamReader reader = new StreamReader(stream);
        // The text before the first '{' is dropped, and each group is keyed by its first letter.
        // Only the first group per letter is kept, so a repeated letter is ignored. Records inside
        // a group are split on '|', with empty ones removed.
        Dictionary<char, string[]> records =
            (await reader.ReadToEndAsync()).Trim().Split('{')
            .Skip(1).Where(x => x.Length > 0).GroupBy(x => x[0]).ToDictionary(g => g.Key, g => g.First().Substring(1).Split('|', StringSplitOptions.RemoveEmptyEntries));
        Dictionary<string, string> categoryNames = records.GetValueOrDefault<char, string[]>('C', []).Select(x => x.Split(';'))
            .Where(x => x.Length >= 3).ToDictionary(x => x[0], x => CategoryName(x[2]));
        List<string[]> activities = records.GetValueOrDefault<char, string[]>('H', []).Select(x => x.Split(';')).Where(x => x.Length >= 10).ToList();
        ILookup<string, string[]> entriesByActivityId = records.GetValueOrDefault<char, string[]>('X', []).Select(x => x.Split(';')).Where(x => x.Length >= 3).ToLookup(x => x[0]);
        // One timestamp is shared by every created item, so all of them get equal CreatedAt and
        // UpdatedAt values.
        DateTime now = DateTime.Now;
        CategoryModel uncategorized = new CategoryModel();
        CategoryModel? archived = null;
        Dictionary<string, CategoryModel> categoriesById = new Dictionary<string, CategoryModel>();
        List<CategoryModel> categories = [uncategorized];
        // A category is created on first use, so categories that hold no imported activity are
        // never added. Ids missing from the C records fall back to the untitled category. That
        // category is always first in the list, even when it stays empty.
        CategoryModel CategoryFor(string categoryId)
        {
            if (!categoryNames.TryGetValue(categoryId, out var title)) return uncategorized;
            if (!categoriesById.TryGetValue(categoryId, out var category))
            {
                category = new CategoryModel { Title = title };
                categoriesById[categoryId] = category;
                categories.Add(category);
            }
            return category;
        }
        // Activities whose kind digit is '0' are habits. Rows whose second field differs only by
        // leading '-' characters form one group and become a single habit, so "7" and "-7" merge.
        var tracks = activities.Where(x => x[5].StartsWith('0')).GroupBy(x => x[1].TrimStart('-'));
        foreach (var group in tracks)
        {
            // The row without a leading '-' gives the habit its title, schedule and state. If
            // every row has one, the row with the latest date in field 6 is used. Rows with an
            // unparsable date sort before dated rows, so they are chosen only when no row has a
            // date.
            string[] present = group.FirstOrDefault(x => !x[1].StartsWith('-')) ?? group.OrderBy(x => ToDate(x[6], 0)).Last();
            // Min skips null dates, so StartAt is null only when no row in the group has a valid
            // date.
            HabitModel habit = ToHabit(present, group.Min(x => ToDate(x[6], 0)), now);
            // Entries of every row in the group are merged into one history. Entries that aren't
            // completions become null and are dropped by OfType.
            habit.TimesDone = group.SelectMany(track => entriesByActivityId[track[0]])
                .Select(entry => ToCompletion(entry, habit.DisplayMetric)).OfType<TimeModel>().OrderBy(x => x.StartedAt).ToList();
            // TimesDone is sorted by StartedAt, so its last item is the latest day. For countdowns
            // CompletedAt is StartedAt plus the seconds.
            habit.LastTimeDoneAt = habit.TimesDone.LastOrDefault()?.CompletedAt;
            if (StateOf(present) == 'b')
            {
                // The archived category is created only for the first archived habit. Without one,
                // no such category exists and HiddenCategories stays empty.
                if (archived is null) categories.Add(archived = new CategoryModel { Title = (string)_loc["Archived"] });
                archived.Habits.Add(habit);
            }
            else CategoryFor(present[4]).Habits.Add(habit);
        }
        // Activities whose kind digit is '1' are tasks. Any other kind digit is skipped.
        foreach (string[] task in activities.Where(x => x[5].StartsWith('1')))
            CategoryFor(task[4]).Tasks.Add(ToTask(task, now));
        // Completions are matched by day because every imported completion is placed at midday.
        return new ImportedData(categories, new MergeOptions { MatchCompletionsByDay = true, HiddenCategories = archived is null ? [] : [archived] });
    }
    /// <summary>
    /// Maps HabitNow's built-in category ids to the app's localized titles.
    /// </summary>
    private static readonly Dictionary<string, string> _builtInCategories = new()
    {
        ["00cn_quit"] = "Quit",
        ["00cn_sports"] = "Sports",
        ["00cn_nutrition"] = "Nutrition",
        ["00cn_health"] = "Health",
        ["00cn_study"] = "Study",
        ["00cn_work"] = "Work",
        ["00cn_home"] = "Household",
        ["00cn_art"] = "Art",
        ["00cn_entertainment"] = "Entertainment",
        ["00cn_other"] = "Other",
        ["00cn_task"] = "Task",
        ["00cn_meditation"] = "Meditation",
        ["00cn_social"] = "Social",
        ["00cn_finance"] = "Finance",
        ["00cn_outdoor"] = "Outdoor"
    };
    private readonly IStringLocalizer _loc = loc;
    /// <summary>
    /// Gets the app's title of a HabitNow category (or its own name when it's not a built-in one).
    /// </summary>
    /// <param name="name">The category's name.</param>
    /// <returns>The category's title.</returns>
    private string CategoryName(string name) => _builtInCategories.TryGetValue(name, out string? title) ? (string)_loc[title] : name;
    /// <summary>
    /// Converts a repeat-able HabitNow activity into a habit.
    /// </summary>
    /// <param name="fields">The activity's fields.</param>
    /// <param name="startAt">The earliest date the habit has been scheduled, if known.</param>
    /// <param name="now">The date the habit is created.</param>
    /// <returns>The imported habit.</returns>
    private static HabitModel ToHabit(string[] fields, DateTime? startAt, DateTime now)
    {
        // Field 9 holds two codes: the first character is the repeat type and the second is the
        // aim passed to Frequency. Either one defaults to '0' when it is missing.
        char repeatType = fields[9].Length > 0 ? fields[9][0] : '0';
        char aim = fields[9].Length > 1 ? fields[9][1] : '0';
        // The counter name is appended to the title only for counter habits, as "Read (pages)".
        string countingName = fields.Length > 11 ? fields[11].Trim() : "";
        double parameter = fields.Length > 13 && double.TryParse(fields[13], NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : 0;
        var (count, interval, period) = Frequency(aim, fields.Length > 10 ? fields[10] : "", fields.Length > 12 ? fields[12] : "");
        HabitModel habit = new HabitModel
        {
            Title = countingName.Length > 0 && repeatType == '1' ? $"{fields[3].Trim()} ({countingName})" : fields[3].Trim(),
            Priority = ToPriority(fields[5]),
            RepeatCount = count, RepeatInterval = interval, RepeatPeriod = period,
            StartAt = startAt, CreatedAt = now, UpdatedAt = now
        };
        // A counter with a missing or non-positive target gets a target of 1.
        if (repeatType == '1') (habit.DisplayMetric, habit.TargetQuantity) = (DisplayMetric.POSITIVE_COUNTER, parameter > 0 ? parameter : 1);
        else if (repeatType == '6')
        {
            habit.DisplayMetric = DisplayMetric.COUNTDOWN;
            // The duration is capped at 86399 s because TimeOnly can't hold a whole day. For
            // example, 90000 s becomes 23:59:59.
            habit.Duration = parameter > 0 ? TimeOnly.FromTimeSpan(TimeSpan.FromSeconds(Math.Min(parameter, TimeSpan.FromDays(1).TotalSeconds - 1))) : null;
        }
        return habit;
    }
    /// <summary>
    /// Calculates how often a habit is repeated.
    /// </summary>
    /// <param name="repeat">The activity's repeat type.</param>
    /// <param name="parameter">The activity's repetition parameter for the activity's repeat type.</param>
    /// <param name="days">The weekdays the activity is repeated on.</param>
    /// <returns>The number of repetitions, interval and period to use.</returns>
    private static (int Count, int Interval, Period Period) Frequency(char repeat, string parameter, string days)
    {
        // This counts the listed weekdays: "1 3 5" gives 3. An empty list still counts as 1.
        int timesAWeek = Math.Max(1, days.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        switch (repeat)
        {
            case '1': return (timesAWeek, 1, Period.DAY);
            // The first character of the parameter selects the period and the rest is the count.
            // "13" means 3 times per week, and "03" means 3 per day. A count below 1 becomes 1.
            case '2' when parameter.Length > 1 && int.TryParse(parameter.AsSpan(1), out int times):
                return (Math.Max(1, times), 1, parameter[0] == '1' ? Period.WEEK : Period.DAY);
            case '4': return (timesAWeek, 1, Period.WEEK);
            // The parameter is a number of days and becomes the interval, with at least 1. An
            // unparsable value falls through to the default.
            case '7' when int.TryParse(parameter, out int daysSinceLast): return (1, Math.Max(1, daysSinceLast), Period.NONE);
            default: return (1, 1, Period.NONE);
        }
    }
    /// <summary>
    /// Converts one of an activity's entry lines into a completion.
    /// </summary>
    /// <param name="entry">The entry's fields (activity, date, state, parameter).</param>
    /// <param name="displayMetric">The habit's tracked metric.</param>
    /// <returns>The completion, or <see langword="null"/> for entries that aren't completed.</returns>
    private static TimeModel? ToCompletion(string[] entry, DisplayMetric displayMetric)
    {
        if (ToDate(entry[1], 0) is not DateTime day) return null;
        // Only the first two characters of the state are compared.
        string state = entry[2].Length >= 2 ? entry[2][..2] : entry[2];
        double? parameter = entry.Length > 3 && double.TryParse(entry[3], NumberStyles.Float, CultureInfo.InvariantCulture, out double value) ? value : null;
        // An "fd" entry always counts. An "fc" entry counts only when it has a numeric parameter
        // and the habit has a non-default metric.
        if (!(state == "fd" || state == "fc" && parameter is not null && displayMetric != default)) return null;
        DateTime time = Midday(day);
        return displayMetric switch
        {
            DisplayMetric.COUNTDOWN => new TimeModel { StartedAt = time, CompletedAt = time.AddSeconds(parameter ?? 0) },
            DisplayMetric.POSITIVE_COUNTER => new TimeModel { StartedAt = time, CompletedAt = time, Quantity = parameter ?? 1 },
            _ => new TimeModel { StartedAt = time, CompletedAt = time }
        };
    }
    /// <summary>
    /// Converts a work (task) activity into a task.
    /// </summary>
    /// <param name="fields">The activity's fields.</param>
    /// <param name="now">The date the task is created.</param>
    /// <returns>The imported task.</returns>
    private static TaskModel ToTask(string[] fields, DateTime now) => new TaskModel
    {
        Title = fields[3].Trim(), Priority = ToPriority(fields[5]),
        PlannedAt = ToDate(fields[6], 0) is { } due ? due.Date + TaskModel.DateOnlySentinel : null,
        CompletedAt = StateOf(fields) == 'd' && ToDate(fields[6], 4) is { } completedOn ? Midday(completedOn) : null,
        CreatedAt = now, UpdatedAt = now
    };
    /// <summary>
    /// Gets an activity's state ('b' = archived, 'd' = done), or 'a' when it's not set.
    /// </summary>
    /// <param name="fields">The activity's fields.</param>
    /// <returns>The activity's state.</returns>
    private static char StateOf(string[] fields) => fields[5].Length > 1 ? fields[5][1] : 'a';
    /// <summary>
    /// Converts a HabitNow priority code into the app's priority.
    /// </summary>
    /// <param name="kindStatePriority">The activity's kind, state and priority fields.</param>
    /// <returns>The habit's priority.</returns>
    private static Priority ToPriority(string kindStatePriority) => (kindStatePriority.Length > 2 && int.TryParse(kindStatePriority.AsSpan(2), out int code) ? code : 1) switch
    {
        <= 0 => Priority.NONE,
        1 => Priority.VERY_LOW,
        2 => Priority.LOW,
        3 => Priority.MEDIUM,
        4 => Priority.HIGH,
        _ => Priority.VERY_HIGH
    };
    /// <summary>
    /// Converts a HabitNow date (the decade as a letter, 'A' = 2010s, 'B' = 2020s, ..., followed by the year's digit,
    /// the month ('0' = January, ..., 'b' = December) and the day of month ('1', ..., '9' and 'a', ..., 'v') without delimiter).
    /// </summary>
    /// <param name="dates">The text containing the dates.</param>
    /// <param name="start">The starting index of the date.</param>
    /// <returns>The parsed date, or <see langword="null"/> when it's invalid.</returns>
    private static DateTime? ToDate(string dates, int start)
    {
        // For a task, the due date starts at index 0 of field 6 and the completion date at index
        // 4. Each date takes four characters.
        if (dates.Length < start + 4) return null;
        // For example, "B4a5" gives decade 2, so 2000 + 20 + 4 = 2024; the month is 'a' = 10 + 1 =
        // November and the day is 5. This yields 5 November 2024.
        int decade = dates[start] - 'A' + 1, year = dates[start + 1] - '0', month = Base32(dates[start + 2]) + 1, day = Base32(dates[start + 3]);
        // The day is checked against the real month length, so a date such as 30 February gives
        // null instead of throwing.
        return decade < 1 || year < 0 || year > 9 || month < 1 || month > 12 || day < 1 || day > DateTime.DaysInMonth(2000 + decade * 10 + year, month)
            ? null : new DateTime(2000 + decade * 10 + year, month, day);
    }
    /// <summary>
    /// Gets the value of a 32-based digit ('0-9' for values 0-9 and 'a-v' for values 10-31).
    /// </summary>
    /// <param name="digit">The 32-based digit's character.</param>
    /// <returns>The digit's value, or -1 when it's invalid.</returns>
    private static int Base32(char digit) => digit switch { >= '0' and <= '9' => digit - '0', >= 'a' and <= 'v' => digit - 'a' + 10, _ => -1 };
    /// <summary>
    /// Gets the midday of a day.
    /// </summary>
    /// <param name="day">The day which the midday belongs to.</param>
    /// <returns>The midday of the given day.</returns>
    private static DateTime Midday(DateTime day) => day.Date.AddHours(12);
}
