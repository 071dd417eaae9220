using OpenHabitTracker.App;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace OpenHabitTracker.Backup.Habitica;

/// <summary>
/// Imports tasks and completion history from a Habitica JSON export
/// or a Habitica API user response.
/// </summary>
public class HabiticaImport
{
    // Habitica's weekday keys, in the order of the Weekdays flags.
    private static readonly string[] _weekdays = ["m", "t", "w", "th", "f", "s", "su"];

    /// <summary>
    /// The local functions below capture offset, dayStart and tagNames. Those values are filled
    /// first, so every conversion and category lookup sees the final settings.
    /// </summary>
    public async Task<ImportedData> ReadDataFile(Stream stream)
    {
        using JsonDocument json = await JsonDocument.ParseAsync(stream);

        JsonElement root = json.RootElement;
        // When the root has an object-valued "data" property, all fields are read from inside it;
        // otherwise they are read from the root itself.
        JsonElement data = root.TryGetProperty("data", out JsonElement inner)
                        && inner.ValueKind == JsonValueKind.Object
                         ? inner
                         : root;

        // Habitica stores timestamps in UTC; they are shifted to the user's local time
        // with the exported timezone offset.
        TimeSpan offset = TimeSpan.Zero;
        TimeSpan dayStart = TimeSpan.Zero; // user's "Day Start" preference (0..23 hours)
        if (data.TryGetProperty("preferences", out JsonElement prefs))
        {
            // Example: timezoneOffset -60 gives an offset of +1 hour, so 08:00 UTC becomes 09:00
            // local.
            if (Int(prefs, "timezoneOffset") is int minutes)
            {
                // Habitica reports minutes *behind* UTC (GMT+1 -> -60).
                offset = TimeSpan.FromMinutes(-minutes);
            }

            if (Int(prefs, "dayStart") is int hours)
            {
                // The hour count is used as given, with no range check here.
                dayStart = TimeSpan.FromHours(hours);
            }
        }

        // Only tags with both a string id and a string name are kept; a repeated id keeps the last
        // name seen.
        Dictionary<string, string> tagNames = [];
        if (data.TryGetProperty("tags", out JsonElement tags) && tags.ValueKind == JsonValueKind.Array)
        {
            foreach (JsonElement tag in tags.EnumerateArray())
            {
                if (String(tag, "id") is string id && String(tag, "name") is string name)
                {
                    tagNames[id] = name;
                }
            }
        }

        DateTime now = DateTime.Now; // converted timestamps are already local

        // The uncategorized category is always first in the result, even if nothing ends up in it.
        CategoryModel uncategorized = new();
        Dictionary<string, CategoryModel> categoriesByTag = [];
        List<CategoryModel> categories = [uncategorized];

        if (!data.TryGetProperty("tasks", out JsonElement tasks))
        {
            throw new InvalidDataException("The file has no tasks");
        }

        // Creates one category per tag id on first use and appends it in order of first
        // appearance, so later tasks with the same tag share it.
        CategoryModel CategoryOf(JsonElement task)
        {
            if (!task.TryGetProperty("tags", out JsonElement taskTags)
                || taskTags.ValueKind != JsonValueKind.Array)
            {
                return uncategorized;
            }

            // Use the first tag that still exists on the user.
            string? tagId = taskTags.EnumerateArray()
                                  .Select(x => x.GetString())
                                  .FirstOrDefault(x => x != null && tagNames.ContainsKey(x));
            // This happens when the task's tags array is empty or none of its ids is among the
            // user's tags.
            if (tagId == null)
            {
                return uncategorized;
            }

            if (!categoriesByTag.TryGetValue(tagId, out CategoryModel? category))
            {
                category = new CategoryModel { Title = tagNames[tagId] };
                categoriesByTag[tagId] = category;
                categories.Add(category);
            }

            return category;
        }

        // Adds the offset and marks the kind Unspecified, so later code treats the value as
        // neither UTC nor system local.
        DateTime Local(DateTime utc) => DateTime.SpecifyKind(utc + offset, DateTimeKind.Unspecified);

        // The day a scoring counts for, honouring the user's day start.
        DateTime Day(DateTime utc) => (Local(utc) - dayStart).Date;

        // Example: with dayStart 4 hours, a local scoring at 03:30 shifts to 23:30, so it counts
        // for the previous date, at noon.
        TimeModel Scored(DateTime utc) => Completion(Day(utc));

        // One day per scoring up recorded in a history entry.
        IEnumerable<DateTime> ScoredUpDays(JsonElement entry)
            => Enumerable.Repeat(Day(Date(entry, "date")!.Value),
                                 Int(entry, "scoredUp")!.Value);

        foreach (JsonElement todo in Array(tasks, "todos"))
        {
            TaskModel task = new()
            {
                Title = String(todo, "text")?.Trim() ?? string.Empty,
                Items = Checklist(todo, doneAt: now),
                CreatedAt = Date(todo, "createdAt") is DateTime createdAt ? Local(createdAt) : now,
                UpdatedAt = Date(todo, "updatedAt") is DateTime updatedAt ? Local(updatedAt) : now
            };

            // Reminder times, earliest first.
            List<DateTime> clockTimes = [.. ReminderClockTimes(todo).OrderBy(x => x)];

            // dueDay is the local calendar date, so a due time of 23:00 UTC with a +2 hour offset
            // lands on the next date.
            if (Date(todo, "date") is DateTime due)
            {
                DateTime dueDay = Local(due).Date;

                // A reminder on the due day gives the time; otherwise the date-only sentinel.
                task.PlannedAt = clockTimes.Where(x => x.Date == dueDay)
                                           .Select(x => (DateTime?)x)
                                           .FirstOrDefault()
                              ?? dueDay + TaskModel.DateOnlySentinel;
            }
            else if (clockTimes.Count > 0)
            {
                // Reminder without a due date: planned at the earliest reminder.
                task.PlannedAt = clockTimes[0];
            }

            if (todo.TryGetProperty("completed", out JsonElement done)
                && done.ValueKind == JsonValueKind.True)
            {
                task.CompletedAt = Date(todo, "dateCompleted") is DateTime completedAt
                    ? Local(completedAt) : task.UpdatedAt;
            }

            CategoryOf(todo).Tasks.Add(task);
        }

        foreach (JsonElement daily in Array(tasks, "dailys"))
        {
            (int timesPerPeriod, int everyX, Period period) = DailyFrequency(daily);
            // Local is passed as a delegate because the static helper cannot see the offset
            // captured here.
            HabitModel habit = NewHabit(daily, now, Local);
            habit.RepeatCount = timesPerPeriod;
            habit.RepeatInterval = everyX;
            habit.RepeatPeriod = period;
            // StartAt must be set before SetDays, because yearly repeats take their month and day
            // from it.
            habit.StartAt = Date(daily, "startDate") is DateTime start
                ? Local(start).Date : null;
            SetDays(habit, daily);
            // A null doneAt leaves every daily checklist item not done, whatever its completed
            // flag says.
            habit.Items = Checklist(daily, null);

            // The earliest reminder time is the time the daily is planned at.
            habit.PlannedTime = ReminderClockTimes(daily).Select(x => (TimeOnly?)TimeOnly.FromDateTime(x))
                                                         .Min();

            // Each completed history entry with a readable date gives one completion; entries
            // without a date are dropped by OfType.
            habit.TimesDone = History(daily)
                .Where(x => x.TryGetProperty("completed", out JsonElement done)
                         && done.ValueKind == JsonValueKind.True)
                .Select(x => Date(x, "date"))
                .OfType<DateTime>()
                .Select(Scored).ToList();

            Finish(habit);
            CategoryOf(daily).Habits.Add(habit);
        }

        // Habits: each history entry counts its scorings up.
        foreach (JsonElement habitTask in Array(tasks, "habits"))
        {
            // An entry missing scoredUp compares as null > 0, which is false, so it is skipped. An
            // entry with scoredUp 3 gives three noon completions on the same day.
            HabitModel habit = NewHabit(habitTask, now, Local);
            habit.TimesDone = History(habitTask)
                .Where(x => Int(x, "scoredUp") > 0)
                .SelectMany(ScoredUpDays)
                .Select(Completion).ToList();

            Finish(habit);
            CategoryOf(habitTask).Habits.Add(habit);
        }

        // Completions are matched against existing history by day only.
        MergeOptions options = new() { MatchCompletionsByDay = true };
        // MatchCompletionsByDay tells the merge to compare completions by day only.
        return new ImportedData(categories, options);
    }

    private static HabitModel NewHabit(JsonElement task, DateTime now, Func<DateTime, DateTime> local)
        => new()
        {
            Title = String(task, "text")?.Trim() ?? string.Empty,
            CreatedAt = Date(task, "createdAt") is DateTime createdAt ? local(createdAt) : now,
            UpdatedAt = Date(task, "updatedAt") is DateTime updatedAt ? local(updatedAt) : now
        };

    /// <summary>
    /// Sorting puts the latest completion last, so LastTimeDoneAt takes it; with no completions it
    /// stays null.
    /// </summary>
    private static void Finish(HabitModel habit)
    {
        habit.TimesDone = habit.TimesDone.OrderBy(x => x.StartedAt).ToList();
        habit.LastTimeDoneAt = habit.TimesDone.LastOrDefault()?.CompletedAt;
    }

    /// <summary>
    /// Bit i of the weekday mask matches _weekdays[i]. Example: "m" and "f" true sets bits 0 and 4,
    /// giving 17.
    /// </summary>
    private static void SetDays(HabitModel habit, JsonElement daily)
    {
        Weekdays repeat = default;
        if (daily.TryGetProperty("repeat", out JsonElement r)
            && r.ValueKind == JsonValueKind.Object)
        {
            for (int i = 0; i < _weekdays.Length; i++)
            {
                if (r.TryGetProperty(_weekdays[i], out JsonElement on)
                    && on.ValueKind == JsonValueKind.True)
                {
                    repeat |= (Weekdays)(1 << i);
                }
            }
        }

        // Other frequencies, such as daily or a missing value, set no day fields here.
        switch (String(daily, "frequency"))
        {
            case "weekly":
                habit.RepeatWeekdays = repeat;
                break;

            case "monthly":
                MonthWeeks weeks = default;
                // Week numbers 0 to 3 map to bits 0 to 3, 4 maps to Last, and any other value is
                // ignored.
                foreach (int week in Numbers(daily, "weeksOfMonth"))
                {
                    if (week is >= 0 and <= 3)
                    {
                        weeks |= (MonthWeeks)(1 << week); // first..fourth -> bits 0..3
                    }
                    else if (week == 4)
                    {
                        weeks |= MonthWeeks.Last; // Habitica's fifth week means the last week
                    }
                }

                // Any element in weeksOfMonth, even a non-number, selects week mode over
                // daysOfMonth.
                if (Array(daily, "weeksOfMonth").Any())
                {
                    habit.RepeatMonthWeeks = weeks;
                    habit.RepeatWeekdays = repeat;
                }
                else
                {
                    // Example: daysOfMonth [1, 15] sets bits 0 and 14, giving 16385; values
                    // outside 1 to 31 are dropped.
                    habit.RepeatMonthDays = Numbers(daily, "daysOfMonth")
                        .Where(day => day is >= 1 and <= 31)
                        .Aggregate(0, (days, day) => days | (1 << (day - 1)));
                }

                break;

            case "yearly":
                // Example: a start on the 14th of March sets Months bit 2 and day bit 13. Without
                // a StartAt, no yearly fields are set.
                if (habit.StartAt is DateTime start)
                {
                    habit.RepeatMonths = (Months)(1 << (start.Month - 1));
                    habit.RepeatMonthDays = 1 << (start.Day - 1);
                }

                break;
        }

        habit.KeepRepeatCountInStep(save: false);
    }

    /// <summary>
    /// Skips elements that are not numbers or do not fit an int.
    /// </summary>
    private static IEnumerable<int> Numbers(JsonElement element, string name)
        => Array(element, name)
         .Where(x => x.ValueKind == JsonValueKind.Number && x.TryGetInt32(out _))
         .Select(x => x.GetInt32());

    private static (int timesPerPeriod, int everyX, Period period) DailyFrequency(JsonElement daily)
    {
        // A missing everyX, or a value below 1, becomes 1.
        int everyX = Math.Max(1, Int(daily, "everyX") ?? 1);

        // Counts the weekdays marked true; when repeat is missing or not an object, all 7 days
        // count.
        int repeat = daily.TryGetProperty("repeat", out JsonElement days)
                  && days.ValueKind == JsonValueKind.Object
                   ? _weekdays.Count(day => days.TryGetProperty(day, out JsonElement on)
                                         && on.ValueKind == JsonValueKind.True)
                   : 7;

        int daysOfMonth = Array(daily, "daysOfMonth").Count();
        int weeksOfMonth = Array(daily, "weeksOfMonth").Count();

        // Example: monthly with weeksOfMonth [0, 2] and Monday and Wednesday on gives 2 × 2 = 4
        // per month. Here daysOfMonth counts raw array elements, not only valid numbers.
        return String(daily, "frequency") switch
        {
            "weekly" => (Math.Max(1, repeat), everyX, Period.Weeks),
            "monthly" => (Math.Max(daysOfMonth > 0 ? daysOfMonth : weeksOfMonth * repeat, 1)
                        , everyX
                        , Period.Months),

            "yearly" => (1, everyX, Period.Years),
            _ => (1, everyX, Period.Days),
        };
    }

    /// <summary>
    /// A null doneAt marks every item as not done; otherwise completed items get doneAt.
    /// </summary>
    private static List<ItemModel> Checklist(JsonElement task, DateTime? doneAt)
        => [.. Array(task, "checklist")
                .Select(item => new ItemModel
                {
                    Title = String(item, "text")?.Trim() ?? string.Empty,
                    DoneAt = doneAt is not null
                          && item.TryGetProperty("completed", out JsonElement done)
                          && done.ValueKind == JsonValueKind.True
                           ? doneAt
                           : null
                })];

    private static TimeModel Completion(DateTime day)
    {
        // Any time of day is discarded, and the start and end are set to noon of that date.
        DateTime moment = day.Date.AddHours(12);

        return new()
        {
            StartedAt = moment,
            CompletedAt = moment
        };
    }

    private static IEnumerable<JsonElement> History(JsonElement task) => Array(task, "history");

    /// <summary>
    /// A missing property, or one that is not an array, gives an empty sequence instead of
    /// throwing.
    /// </summary>
    private static IEnumerable<JsonElement> Array(JsonElement element, string name)
    {
        return element.TryGetProperty(name, out JsonElement array)
            && array.ValueKind == JsonValueKind.Array
             ? array.EnumerateArray()
             : [];
    }

    private static string? String(JsonElement element, string name)
        => (element.TryGetProperty(name, out JsonElement child)
         && child.ValueKind == JsonValueKind.String
             ? child.GetString() : null);

    /// <summary>
    /// Also gives null for fractional numbers or values outside the int range.
    /// </summary>
    private static int? Int(JsonElement element, string name)
        => (element.TryGetProperty(name, out JsonElement child)
         && child.ValueKind == JsonValueKind.Number
         && child.TryGetInt32(out int value) ? value : null);

    // Every reminder time, truncated to the minute.
    private static IEnumerable<DateTime> ReminderClockTimes(JsonElement task)
        => Array(task, "reminders")
            .Select(reminder => reminder.TryGetProperty("time", out JsonElement time)
                             && time.ValueKind == JsonValueKind.String
                             && time.TryGetDateTimeOffset(out DateTimeOffset moment)
                              ? (DateTime?)moment.DateTime
                              : null)
            .OfType<DateTime>()
            .Select(moment => new DateTime(moment.Year, moment.Month, moment.Day,
                                           moment.Hour, moment.Minute, 0));

    // Habitica stores timestamps as ISO strings or as epoch milliseconds.
    private static DateTime? Date(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement child))
        {
            return null;
        }

        // An ISO string with an offset is converted to UTC; one without an offset is read by
        // TryGetDateTimeOffset's own rules.
        if (child.ValueKind == JsonValueKind.String
            && child.TryGetDateTimeOffset(out DateTimeOffset moment))
        {
            return moment.UtcDateTime;
        }

        if (child.ValueKind == JsonValueKind.Number
            && child.TryGetInt64(out long milliseconds))
        {
            // A number is taken as milliseconds since the Unix epoch, in UTC.
            return DateTimeOffset.FromUnixTimeMilliseconds(milliseconds).UtcDateTime;
        }

        // Any other kind, such as null or a boolean, is treated as no date.
        return null;
    }
}
