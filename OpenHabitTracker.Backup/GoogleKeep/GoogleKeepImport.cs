/*
 * Turns a takeout zip of notes into imported categories. Every JSON entry is read once and sorted
 * into notes and task lists, and the tasks are indexed by id so that a note can look up the task
 * it links to. Each note that is not trashed then goes to one category. It becomes a habit when
 * its linked task recurs, a task when it is a list or has a current scheduled time, and a note
 * otherwise. The archived category is made only when an archived note appears, and it is returned
 * as hidden in the merge options.
 */
using System.IO.Compression;
using System.Text.Json;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.App;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.Backup.GoogleKeep;

/// <summary>
/// Reads a Google Keep takeout (a zip archive): notes, list notes and, through the Tasks JSON of
/// the takeout, the tasks that notes link to.
/// </summary>
public class GoogleKeepImport(IStringLocalizer loc)
{
    /// <summary>
    /// The whole archive is held in memory for the call. Entries are read in a first pass and notes
    /// are placed in a second, so every task is indexed before any note looks one up.
    /// </summary>
    public async Task<ImportedData> ReadDataFile(Stream stream)
    {
        // A zip archive needs to seek, and a plain input stream may not allow that.
        using var buffer = new MemoryStream();
        await stream.CopyToAsync(buffer);
        using var archive = new ZipArchive(buffer);

        var notes = new List<GoogleKeepNote>();
        var tasks = new Dictionary<string, (GoogleTask Task, GoogleTaskRecurrence? Recurrence)>();

        // Only JSON entries are read, matched without regard to case; attachments and other files
        // in the archive are skipped.
        foreach (var entry in archive.Entries.Where(x => x.FullName.EndsWith(".json", StringComparison.OrdinalIgnoreCase)))
        {
            using var reader = new StreamReader(entry.Open());
            var json = await reader.ReadToEndAsync();

            // An entry that is neither a note nor a task list is ignored.
            if (GoogleKeepNote.IsNote(json))
            {
                notes.Add(JsonSerializer.Deserialize<GoogleKeepNote>(json)!);
            }
            else if (GoogleTaskLists.IsTaskLists(json))
            {
                foreach (var list in JsonSerializer.Deserialize<GoogleTaskLists>(json)!.Items)
                {
                    foreach (var task in list.Items)
                    {
                        // A later task with the same id replaces an earlier one. The recurrence is
                        // looked up only in the task's own list and is null when none matches.
                        tasks[task.Id] = (task, list.Recurrences.FirstOrDefault(x => x.Id == task.TaskRecurrenceId));
                    }
                }
            }
        }

        // The untitled category is always first in the result, even when no note lands in it.
        var uncategorized = new CategoryModel();
        CategoryModel? archived = null;
        var categoriesByLabel = new Dictionary<string, CategoryModel>();
        var categories = new List<CategoryModel>(1) { uncategorized };

        foreach (var note in notes.Where(x => !x.IsTrashed))
        {
            var category = uncategorized;
            // Archiving wins over labels, so an archived note with a label still goes to the
            // archived category.
            if (note.IsArchived)
            {
                if (archived is null)
                {
                    archived = new CategoryModel { Title = loc["Archived"] };
                    categories.Add(archived);
                }

                category = archived;
            }
            else if (note.Labels.FirstOrDefault()?.Name is { Length: > 0 } label)
            {
                // Only the first label counts, and a label with an empty name leaves the note
                // uncategorized; notes with equal label names share one category.
                if (!categoriesByLabel.TryGetValue(label, out category))
                {
                    category = categoriesByLabel[label] = new CategoryModel { Title = label };
                    categories.Add(category);
                }
            }

            // Example: 1700000000123456 microseconds become 1700000000123 milliseconds, with the
            // last three digits dropped, and then local time.
            var createdAt = FromMicroseconds(note.CreatedTimestampUsec);
            var updatedAt = FromMicroseconds(note.UserEditedTimestampUsec);
            // An unknown task id maps to a default tuple whose Task is null, which the filter
            // skips. So linked is the first linked task found, or a tuple of nulls.
            var linked = note.Tasks.Select(x => tasks.TryGetValue(x.Id, out var task) ? task : default)
                                   .FirstOrDefault(x => x.Task is not null);
            var scheduled = linked.Task?.ScheduledTime.FirstOrDefault(x => x.Current);

            // A recurring linked task makes a habit even when the note is a list, and its list
            // items are kept without done times.
            if (linked.Recurrence is not null)
            {
                var habit = new HabitModel
                {
                    Title = note.Title.Trim(),
                    Items = Items(note, null),
                    CreatedAt = createdAt,
                    UpdatedAt = updatedAt
                };
                SetRepeat(habit, linked.Recurrence.Schedule.Interval);
                category.Habits.Add(habit);
            }
            else if (note.ListContent is not null || scheduled is not null)
            {
                // A list note, or a note with a current scheduled time, becomes a task; its
                // checked items take the note's last edit as their done time.
                var task = new TaskModel
                {
                    Title = note.Title.Trim(),
                    Items = Items(note, updatedAt),
                    CreatedAt = createdAt,
                    UpdatedAt = updatedAt
                };
                if (scheduled is not null)
                {
                    // A UTC start is turned into local time; a start of any other kind is kept as
                    // it is.
                    task.PlannedAt = scheduled.Start.Kind == DateTimeKind.Utc ? scheduled.Start.ToLocalTime() : scheduled.Start;
                }

                category.Tasks.Add(task);
            }
            else
            {
                // Content is converted from the HTML text when there is any; otherwise the plain
                // text is used, or an empty string when that is absent. Both are marked as
                // Markdown.
                category.Notes.Add(new NoteModel
                {
                    Title = note.Title.Trim(),
                    Content = string.IsNullOrEmpty(note.TextContentHtml)
                        ? note.TextContent ?? string.Empty
                        : GoogleKeepMarkdown.FromHtml(note.TextContentHtml),
                    Markdown = true,
                    CreatedAt = createdAt,
                    UpdatedAt = updatedAt
                });
            }
        }

        // Only the archived category, when one was made, is hidden on merge.
        var options = new MergeOptions
        {
            HiddenCategories = archived is not null ? [archived] : []
        };

        return new ImportedData(categories, options);
    }

    /// <summary>Checked items of a list are done at the note's last edit.</summary>
    private static List<ItemModel> Items(GoogleKeepNote note, DateTime? doneAt)
        => (note.ListContent ?? []).Select(x => new ItemModel
        {
            Title = x.Text.Trim(),
            DoneAt = x.IsChecked ? doneAt : null
        }).ToList();

    /// <summary>Daily, weekly on its days, monthly or yearly, every interval_multiplier periods.</summary>
    private static void SetRepeat(HabitModel habit, Interval interval)
    {
        // A multiplier of zero or below becomes 1.
        habit.RepeatInterval = Math.Max(1, interval.IntervalMultiplier);
        if (interval.Weekly is not null)
        {
            // Example: WEDNESDAY parses to 3, and (3 + 6) % 7 is 2, so it sets bit 2. Names that
            // don't parse are dropped.
            habit.RepeatPeriod = Period.Weeks;
            // The days are named (MONDAY ...); Monday is bit 0 and Sunday bit 6.
            habit.RepeatWeekdays = interval.Weekly.DayOfWeek
                .Select(day => Enum.TryParse<DayOfWeek>(day, ignoreCase: true, out var parsed) ? (int)parsed : -1)
                .Where(day => day >= 0)
                .Aggregate(Weekdays.None, (weekdays, day) => weekdays | (Weekdays)(1 << ((day + 6) % 7)));
        }
        else
        {
            // Monthly is checked before yearly, and an interval with neither repeats by days.
            habit.RepeatPeriod = interval.Monthly is not null ? Period.Months
                : interval.Yearly is not null ? Period.Years
                : Period.Days;
        }

        // It runs last, so it sees the final interval, period and weekdays.
        habit.KeepRepeatCountInStep(save: false);
    }

    /// <summary>
    /// Integer division drops the part below a millisecond, and the result is in the machine's
    /// local time zone.
    /// </summary>
    private static DateTime FromMicroseconds(long microseconds)
        => DateTimeOffset.FromUnixTimeMilliseconds(microseconds / 1000).LocalDateTime;
}
