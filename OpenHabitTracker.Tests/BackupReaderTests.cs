/*
 * Checks format detection and the importers for other apps against sample files. Detection gets a
 * file name and the raw bytes and has to tell formats apart by content. Each importer reads a
 * stream, and its result is checked for category order, habit settings, completions and which
 * categories are hidden. The stream, zip and database helpers come from TestFiles.
 */
using System.Text;
using OpenHabitTracker.Backup;
using OpenHabitTracker.Backup.Habitica;
using OpenHabitTracker.Backup.Habitify;
using OpenHabitTracker.Backup.HabitNow;
using OpenHabitTracker.Backup.Loop;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;
using static OpenHabitTracker.Tests.TestFiles;

namespace OpenHabitTracker.Tests;

public class BackupReaderTests
{
    /// <summary>
    /// Shared by the importers; the expected category titles show that it returns each key
    /// unchanged.
    /// </summary>
    private static readonly KeyLocalizer _loc = new();

    [Theory]
    [InlineData("a.json", """{"Settings":{}}""", ImportFormat.Json)]
    [InlineData("a.txt", "ContentType\tCategory\tTitle\nNote\t\tx", ImportFormat.Tsv)]
    [InlineData("a.yaml", "---\nCategories:\n- Title: x", ImportFormat.Yaml)]
    [InlineData("a.md", "# Home\n## Note", ImportFormat.Markdown)]
    [InlineData("a.json", """{"tasks":{"dailys":[]}}""", ImportFormat.Habitica)]
    [InlineData("a.json", """{"other":1}""", ImportFormat.Unknown)]
    [InlineData("a.json", "{ broken", ImportFormat.Unknown)]
    [InlineData("a.md", "plain text", ImportFormat.Unknown)]
    public void Detect_TellsTextFormatsByContent(string filename, string text, ImportFormat expected)
    {
        // The .txt case shows that a TSV header is recognized whatever the extension. JSON with a
        // tasks object counts as the other app's export rather than a backup, and malformed JSON
        // or text without headings gives Unknown instead of throwing.
        Assert.Equal(expected, ImportFormatDetector.Detect(filename, Encoding.UTF8.GetBytes(text)));
    }

    [Fact]
    public void Detect_TellsBinaryAndAppFormats()
    {
        // The name "x" gives no hint, so the databases and the zip are told apart by content
        // alone.
        Assert.Equal(ImportFormat.LoopHabitTrackerDatabase, ImportFormatDetector.Detect("x", LoopDatabase()));
        Assert.Equal(ImportFormat.LoopHabitTrackerBackupZip, ImportFormatDetector.Detect("x", LoopCsvZip()));
        Assert.Equal(ImportFormat.HabitifyDatabase, ImportFormatDetector.Detect("x", Habitify()));
        Assert.Equal(ImportFormat.HabitNow, ImportFormatDetector.Detect("x", Encoding.UTF8.GetBytes(HabitNow)));
        Assert.Equal(ImportFormat.Habitica, ImportFormatDetector.Detect("x", Encoding.UTF8.GetBytes(Habitica)));
        // A SQLite file with an unrelated table is not taken for any app's database.
        Assert.Equal(ImportFormat.Unknown, ImportFormatDetector.Detect("x", Sqlite("CREATE TABLE t (a INTEGER)")));
        // A zip that only holds a Habits.csv without proper rows is not enough for a backup zip.
        Assert.Equal(ImportFormat.Unknown, ImportFormatDetector.Detect("x", Zip(("Habits.csv", "x"))));
        // The extension only breaks ties: a .yaml file whose content is a JSON backup stays JSON.
        Assert.Equal(ImportFormat.Json, ImportFormatDetector.Detect("a.yaml", Encoding.UTF8.GetBytes("{\"Categories\":[]}")));
    }

    [Fact]
    public async Task LoopImport_ReadsHabitsCompletionsAndArchive()
    {
        var data = await new LoopImport(_loc).ReadDataFile(Stream(LoopDatabase()));

        // The untitled category comes first and the archived one last.
        Assert.Equal(["", "Archived"], data.Categories.Select(x => x.Title));
        var walk = data.Categories[0].Habits[0];
        var run = data.Categories[0].Habits[1];
        Assert.Equal(("Walk", 3, Period.Weeks, DisplayMetric.ToDo, "bg-info-subtle"),
            (walk.Title, walk.RepeatCount, walk.RepeatPeriod, walk.DisplayMetric, walk.Color));
        // The skip marker is no completion; the manual check is kept at midday.
        Assert.Equal([new DateTime(2026, 1, 1, 12, 0, 0)], walk.TimesDone.Select(x => x.StartedAt));
        // A numeric habit gets the Quantity metric, with its unit added to the title in
        // parentheses.
        Assert.Equal(("Run (km)", DisplayMetric.Quantity, 5.0, 2.5),
            (run.Title, run.DisplayMetric, run.TargetQuantity, run.TimesDone.Single().Quantity));
        Assert.Equal("Old", data.Categories[1].Habits.Single().Title);
        Assert.Same(data.Categories[1], data.Options.HiddenCategories.Single());
        // This import asks for completions to be matched by day on merge.
        Assert.True(data.Options.MatchCompletionsByDay);
    }

    [Fact]
    public async Task LoopCsvImport_ReadsHabitsAndTheirCheckmarks()
    {
        var data = await new LoopCsvImport(_loc).ReadDataFile(Stream(LoopCsvZip()));

        Assert.Equal(["", "Mind", "Archived"], data.Categories.Select(x => x.Title));
        var read = data.Categories[1].Habits.Single();
        // The last time done is the latest manual check, at midday.
        Assert.Equal(("Read", "bg-info-subtle", new DateTime(2026, 1, 3, 12, 0, 0)), (read.Title, read.Color, read.LastTimeDoneAt));
        // Only manual checks count, sorted by date.
        Assert.Equal([2, 3], read.TimesDone.Select(x => x.StartedAt.Day));
        var swim = data.Categories[2].Habits.Single();
        // A numeric habit in the archive keeps its target and its weekly count.
        Assert.Equal(("Swim (laps)", 2, Period.Weeks, 2.0), (swim.Title, swim.RepeatCount, swim.RepeatPeriod, swim.TargetQuantity));
        Assert.Equal([3.0], swim.TimesDone.Select(x => x.Quantity!.Value));
        Assert.Same(data.Categories[2], data.Options.HiddenCategories.Single());
    }

    [Fact]
    public async Task LoopCsvImport_RefusesAZipWithoutHabits()
    {
        // A zip without habits is refused rather than read as empty.
        await Assert.ThrowsAsync<InvalidDataException>(() => new LoopCsvImport(_loc).ReadDataFile(Stream(Zip(("a.txt", "x")))));
    }

    [Fact]
    public async Task HabiticaImport_ReadsTodosDailysHabitsAndTags()
    {
        var data = await new HabiticaImport().ReadDataFile(Stream(Habitica));

        Assert.Equal(["", "Health"], data.Categories.Select(x => x.Title));
        var task = data.Categories[1].Tasks.Single();
        // The completion keeps its clock time, while a date-only due date becomes midnight plus
        // the date-only sentinel.
        Assert.Equal(("Buy milk", new DateTime(2026, 1, 2, 11, 0, 0)), (task.Title, task.CompletedAt));
        Assert.Equal(new DateTime(2026, 1, 5) + TaskModel.DateOnlySentinel, task.PlannedAt);
        Assert.NotNull(task.Items.Single().DoneAt);
        var stretch = data.Categories[0].Habits[0];
        // A daily on Monday, Wednesday and Friday becomes three times per week on those days.
        Assert.Equal((Period.Weeks, 3, Weekdays.Monday | Weekdays.Wednesday | Weekdays.Friday),
            (stretch.RepeatPeriod, stretch.RepeatCount, stretch.RepeatWeekdays));
        Assert.Equal([new DateTime(2026, 1, 1, 12, 0, 0)], stretch.TimesDone.Select(x => x.StartedAt));
        // Two scorings up on one day give two completions.
        Assert.Equal(2, data.Categories[0].Habits[1].TimesDone.Count);
    }

    [Fact]
    public async Task HabiticaImport_WithoutTasksThrows()
    {
        // A document without tasks throws instead of giving an empty import.
        await Assert.ThrowsAsync<InvalidDataException>(() => new HabiticaImport().ReadDataFile(Stream("{\"data\":{}}")));
    }

    [Fact]
    public async Task HabitifyImport_ReadsGoalsLogsRemindersAndArchive()
    {
        var data = await new HabitifyImport(_loc).ReadDataFile(Stream(Habitify()));

        var run = data.Categories[0].Habits.Single();
        // The latest goal (5 km) wins and the 2000 m log is converted to 2 km.
        Assert.Equal(("Run (km)", DisplayMetric.Quantity, 5.0, 2, Weekdays.Monday | Weekdays.Wednesday),
            (run.Title, run.DisplayMetric, run.TargetQuantity, run.RepeatCount, run.RepeatWeekdays));
        Assert.Equal([2.0], run.TimesDone.Select(x => x.Quantity!.Value));
        // The reminder becomes the planned time, and the start date is kept.
        Assert.Equal((new TimeOnly(7, 15), "bg-danger-subtle", new DateTime(2026, 1, 1)), (run.PlannedTime, run.Color, run.StartAt));
        var read = data.Categories[1].Habits.Single();
        // An archived habit keeps its interval of 2 and has no planned time.
        Assert.Equal(("Archived", "Read", 2, DisplayMetric.Sequence, null), (data.Categories[1].Title, read.Title, read.RepeatInterval, read.DisplayMetric, read.PlannedTime));
        Assert.Single(read.TimesDone);
        Assert.Same(data.Categories[1], data.Options.HiddenCategories.Single());
    }

    [Fact]
    public async Task HabitNowImport_ReadsCategoriesHabitsTasksAndEntries()
    {
        var data = await new HabitNowImport(_loc).ReadDataFile(Stream(HabitNow));

        // The untitled category comes first, then the file's categories, and Archived last.
        Assert.Equal(["", "Sports", "Mine", "Archived"], data.Categories.Select(x => x.Title));
        var run = data.Categories[1].Habits.Single();
        Assert.Equal(("Run (km)", DisplayMetric.Quantity, 5.0, Weekdays.Monday | Weekdays.Wednesday, 2, Priority.Medium, new TimeOnly(7, 30)),
            (run.Title, run.DisplayMetric, run.TargetQuantity, run.RepeatWeekdays, run.RepeatCount, run.Priority, run.PlannedTime));
        // Each entry becomes its own completion with its own quantity.
        Assert.Equal([3.0, 1.0], run.TimesDone.Select(x => x.Quantity!.Value));
        var meditate = data.Categories[2].Habits.Single();
        Assert.Equal((DisplayMetric.Time, new TimeOnly(0, 10)), (meditate.DisplayMetric, meditate.Duration));
        // A timed entry spans five minutes from start to completion, apart from the habit's
        // ten-minute duration.
        Assert.Equal(TimeSpan.FromMinutes(5), meditate.TimesDone.Single().CompletedAt - meditate.TimesDone.Single().StartedAt);
        var task = data.Categories[2].Tasks.Single();
        Assert.Equal((new DateTime(2026, 1, 10, 9, 15, 0), new DateTime(2026, 1, 11, 12, 0, 0)), (task.PlannedAt, task.CompletedAt));
        var old = data.Categories[3].Habits.Single();
        // The archived habit repeats by months on the days set in its mask and has no planned
        // time.
        Assert.Equal((16385, 2, Period.Months, null), (old.RepeatMonthDays, old.RepeatCount, old.RepeatPeriod, old.PlannedTime));
        Assert.Same(data.Categories[3], data.Options.HiddenCategories.Single());
    }
}
