/*
 * Builds a Google Keep takeout zip and checks format detection and the conversion of Keep notes,
 * labels, archived notes, lists and linked Google Tasks. Notes become notes, tasks or habits,
 * grouped into categories by label. Keep notes that point to task ids take their schedule or
 * recurrence from `Tasks.json`.
 */
using System.Text;
using OpenHabitTracker.Backup;
using OpenHabitTracker.Backup.GoogleKeep;
using OpenHabitTracker.Data;
using static OpenHabitTracker.Tests.TestFiles;

namespace OpenHabitTracker.Tests;

public class GoogleKeepImportTests
{
    /// <summary>
    /// Adds fixed trash flags and timestamps to each note. `Trim` drops the braces around `fields`
    /// so they join into the same JSON object.
    /// </summary>
    private static string Note(string fields) => "{\"isTrashed\":false,\"userEditedTimestampUsec\":1767225600000000,\"createdTimestampUsec\":1767225600000000," + fields.Trim('{', '}') + "}";

    /// <summary>
    /// Gym and Call link to `Tasks.json` by task id. t1 has recurrence r1, and t2 has two scheduled
    /// times, with only the second marked current.
    /// </summary>
    public static byte[] Takeout() => Zip(
        ("Takeout/Keep/Idea.json", Note("""{"title":"Idea","textContent":"x","textContentHtml":"<p><b>Bold</b> text</p>","labels":[{"name":"Work"}]}""")),
        ("Takeout/Keep/Shopping.json", Note("""{"title":"Shopping","listContent":[{"text":"Milk","isChecked":true},{"text":"Bread","isChecked":false}]}""")),
        ("Takeout/Keep/Old.json", Note("""{"title":"Old","textContent":"plain","isArchived":true}""")),
        ("Takeout/Keep/Gone.json", Note("""{"title":"Gone","textContent":"x","isTrashed":true}""").Replace("\"isTrashed\":false,", "")),
        ("Takeout/Keep/Gym.json", Note("""{"title":"Gym","textContent":"","tasks":[{"id":"t1"}]}""")),
        ("Takeout/Keep/Call.json", Note("""{"title":"Call","textContent":"","tasks":[{"id":"t2"}]}""")),
        ("Takeout/Tasks/Tasks.json", """
            {"kind":"tasks#taskLists","items":[{"items":[
              {"id":"t1","task_recurrence_id":"r1","scheduled_time":[]},
              {"id":"t2","scheduled_time":[{"current":false,"start":"2026-02-01T08:00:00"},{"current":true,"start":"2026-02-03T09:30:00"}]}],
             "recurrences":[{"id":"r1","schedule":{"interval":{"weekly":{"day_of_week":["MONDAY","THURSDAY"]},"interval_multiplier":2}}}]}]}
            """));

    [Fact]
    public void Detect_TellsAKeepTakeout()
    {
        Assert.Equal(ImportFormat.GoogleKeep, ImportFormatDetector.Detect("takeout.zip", Takeout()));
        // A zip of JSON entries where one entry is broken is not taken as a takeout.
        Assert.Equal(ImportFormat.Unknown, ImportFormatDetector.Detect("takeout.zip", Zip(("a.json", "{\"title\":\"x\"}"), ("b.json", "{ broken"))));
    }

    [Fact]
    public async Task ReadDataFile_ReadsNotesListsLabelsArchiveAndRecurringTasks()
    {
        var data = await new GoogleKeepImport(new KeyLocalizer()).ReadDataFile(Stream(Takeout()));

        var byTitle = data.Categories.ToDictionary(x => x.Title);
        // Unlabelled notes go to the category with an empty title. Archived notes go to an
        // "Archived" category, which is also the one listed as hidden.
        Assert.Equal(["", "Archived", "Work"], data.Categories.Select(x => x.Title).Order());
        // The note's HTML content is used, turned into Markdown, in place of its plain text.
        Assert.Equal("**Bold** text", byTitle["Work"].Notes.Single().Content);
        Assert.Equal("plain", byTitle["Archived"].Notes.Single().Content);
        Assert.Same(byTitle["Archived"], data.Options.HiddenCategories.Single());

        var top = byTitle[""];
        Assert.DoesNotContain(top.Notes, x => x.Title == "Gone");
        // A list note becomes a task whose items follow `isChecked`: checked items get a `DoneAt`.
        var shopping = top.Tasks.Single(x => x.Title == "Shopping");
        Assert.Equal([true, false], shopping.Items.Select(x => x.DoneAt is not null));
        // `PlannedAt` comes from the scheduled time marked current, not from the first one.
        Assert.Equal(new DateTime(2026, 2, 3, 9, 30, 0), top.Tasks.Single(x => x.Title == "Call").PlannedAt);

        // A recurring task becomes a habit: weekly, with an interval multiplier of 2. Its two
        // weekdays make a `RepeatCount` of 2.
        var gym = top.Habits.Single();
        Assert.Equal(("Gym", Period.Weeks, 2, Weekdays.Monday | Weekdays.Thursday, 2),
            (gym.Title, gym.RepeatPeriod, gym.RepeatInterval, gym.RepeatWeekdays, gym.RepeatCount));
    }
}
