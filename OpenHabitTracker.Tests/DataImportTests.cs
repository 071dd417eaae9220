/*
 * Uploads backups of every supported format to the Data page and checks the import summary and
 * what reaches the data file. An upload fills a summary table with a found count and a new count
 * for each kind of content. The primary button then merges and saves, and the secondary one
 * cancels. A second upload of the same file must find nothing new. The last test calls
 * `State.CountNew` and `State.Merge` directly to pin down how imported content is matched to
 * existing content.
 */
using System.Text;
using Bunit;
using Microsoft.AspNetCore.Components.Forms;
using OpenHabitTracker.App;
using OpenHabitTracker.Blazor.Pages;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;
using static OpenHabitTracker.Tests.TestFiles;
using DataPage = OpenHabitTracker.Blazor.Pages.Data;

namespace OpenHabitTracker.Tests;

public class DataImportTests : AppTest
{
    /// <summary>
    /// The settings point at category id 5 as both hidden and selected. After the merge they must
    /// point at the id the category receives in this state, not at 5.
    /// </summary>
    private const string JsonBackup = """
        {"Settings":{"FirstDayOfWeek":"Sunday","HiddenCategoryIds":[5],"SelectedCategoryId":5},
         "Categories":[{"Id":5,"Title":"Home","Notes":[{"Title":"N","Content":"x"}],
                        "Habits":[{"Title":"H","TimesDone":[{"StartedAt":"2026-01-01T08:00:00"}]}]}]}
        """;

    /// <summary>
    /// Each case pairs a file name with its bytes, and both are passed on upload. The Google Keep
    /// bytes come from `GoogleKeepImportTests.Takeout`.
    /// </summary>
    public static TheoryData<string, byte[]> Backups() => new()
    {
        { "loop.db", LoopDatabase() },
        { "loop.zip", LoopCsvZip() },
        { "habitica.json", Encoding.UTF8.GetBytes(Habitica) },
        { "habitify.db", Habitify() },
        { "backup.hn", Encoding.UTF8.GetBytes(HabitNow) },
        { "takeout.zip", GoogleKeepImportTests.Takeout() },
        { "backup.json", Encoding.UTF8.GetBytes(JsonBackup) },
        { "backup.yaml", Encoding.UTF8.GetBytes("Categories:\n- Title: Home\n  Tasks:\n  - Title: T\n    PlannedAt: 2026-01-05T09:00:00\n    Items:\n    - Title: I\n") },
        { "backup.tsv", Encoding.UTF8.GetBytes("ContentType\tCategory\tTitle\tContent\nNote\tHome\tN\tText\nHabit\t\tH\t\n") },
        { "backup.md", Encoding.UTF8.GetBytes("# Home\n## N\nline one\n\n## M\n") },
    };

    /// <summary>
    /// Uses bUnit's `InputFile` upload, the same path a file chosen by the user takes.
    /// </summary>
    private static void Upload(IRenderedComponent<DataPage> data, string name, byte[] bytes)
        => data.FindComponent<InputFile>().UploadFiles(InputFileContent.CreateFromBinary(bytes, name));

    [Theory]
    [MemberData(nameof(Backups))]
    public void Import_MergesABackupOnceAndOnlyOnce(string name, byte[] bytes)
    {
        var data = Render<DataPage>();

        Upload(data, name, bytes);
        // Column 2 of the summary is the found count and column 3 the new count. Into an empty
        // state everything found must be new, and something must be found.
        var found = data.FindAll("[data-import-summary] tbody td:nth-child(2)").Sum(x => int.Parse(x.TextContent));
        var fresh = data.FindAll("[data-import-summary] tbody td:nth-child(3)").Sum(x => int.Parse(x.TextContent));
        Assert.True(fresh > 0);
        Assert.Equal(found, fresh);
        data.Find("[data-import-summary] .btn-primary").Click();

        var saved = new ClientState(DataFile);
        // Saved content whose `CategoryId` is 0 belongs to no category. It is gathered into a
        // placeholder `CategoryModel` so that `ClientState.Count` sees it beside the real
        // categories. The sum of all six counts must equal what the summary reported as found.
        Assert.Equal(found, ClientState.Count([.. saved.Categories.Values, new CategoryModel { Notes = [.. saved.Notes.Values.Where(x => x.CategoryId == 0)], Tasks = [.. saved.Tasks.Values.Where(x => x.CategoryId == 0)], Habits = [.. saved.Habits.Values.Where(x => x.CategoryId == 0)] }]) is var c
            ? c.Categories + c.Notes + c.Tasks + c.Habits + c.Items + c.Completions : 0);

        // A second upload of the same bytes must report 0 new in every row. JSON is left out of
        // the "nothing new" check, because its summary still offers the merge button then.
        Upload(data, name, bytes);
        Assert.All(data.FindAll("[data-import-summary] tbody td:nth-child(3)"), x => Assert.Equal("0", x.TextContent));
        if (name != "backup.json")
        {
            Assert.Contains("Nothing new to import.", data.Markup);
            Assert.Empty(data.FindAll("[data-import-summary] .btn-primary"));
        }
    }

    [Fact]
    public void Import_ShowsTheCountsAndTheSettingsNote()
    {
        // The existing Home category and habit H, with the same completion, leave only note N as
        // new: rows read as name, found, new.
        State.Add(new HabitModel { Title = "H", CategoryId = State.AddCategory("Home").Id, TimesDone = [new() { StartedAt = new(2026, 1, 1, 8, 0, 0) }] });
        var data = Render<DataPage>();

        Upload(data, "backup.json", Encoding.UTF8.GetBytes(JsonBackup));

        Assert.Equal(["Categories 1 0", "Notes 1 1", "Habits 1 0", "Completions 1 0"],
            data.FindAll("[data-import-summary] tbody tr").Select(x => string.Join(" ", x.Children.Select(c => c.TextContent))));
        Assert.Contains("JSON (.json): backup.json", data.Markup);
        Assert.Contains("The settings will be replaced.", data.Markup);
        data.Find("[data-import-summary] .btn-primary").Click();

        var saved = new ClientState(DataFile);
        var home = saved.Categories.Values.Single();
        // The backup's category id 5 is replaced by the new `home.Id` in both the selected and the
        // hidden settings.
        Assert.Equal((DayOfWeek.Sunday, home.Id), (saved.Settings.FirstDayOfWeek, saved.Settings.SelectedCategoryId));
        Assert.Equal([home.Id], saved.Settings.HiddenCategoryIds);
        Assert.Equal(["H", "N"], saved.AllContent.Select(x => x.Title).Order());
    }

    [Fact]
    public void Import_CancelAndUnknownFilesChangeNothing()
    {
        var data = Render<DataPage>();

        // Cancelling closes the summary. An unknown file shows the "not a backup" alert. A Loop
        // zip with empty CSV files is taken as that format but fails to read. Since nothing was
        // merged, `DataFile` is never created.
        Upload(data, "backup.md", Encoding.UTF8.GetBytes("# Home\n## N\n"));
        data.Find("[data-import-summary] .btn-secondary").Click();
        Assert.Empty(data.FindAll("[data-import-summary]"));

        Upload(data, "photo.png", [0x89, 0x50, 0x4E, 0x47]);
        Assert.Equal("The file is not a backup that can be imported.", data.Find("[role=alert]").TextContent);
        Upload(data, "loop.zip", Zip(("Habits.csv", ""), ("Checkmarks.csv", "")));
        Assert.Equal("The file could not be read.", data.Find("[role=alert]").TextContent);
        Assert.False(File.Exists(DataFile));
    }

    [Fact]
    public void Merge_MatchesByTitleWithinCategoryAndParent()
    {
        var work = State.AddCategory("Work");
        var task = new TaskModel { Title = "T", CategoryId = work.Id, Items = [new() { Title = "A" }] };
        State.Add(task);
        State.Add(new HabitModel { Title = "H", TimesDone = [new() { StartedAt = new(2026, 1, 1, 8, 0, 0) }] });
        var archived = new CategoryModel { Title = "Archived" };
        // Builds new objects on each call, so every `CountNew` and `Merge` below gets the same
        // untouched input.
        List<CategoryModel> Imported() =>
        [
            new() { Title = "Work", Tasks = [new() { Title = "T", Items = [new() { Title = "A" }, new() { Title = "B" }] }] },
            // The same title in no category is another task.
            new() { Tasks = [new() { Title = "T" }], Habits = [new() { Title = "H", TimesDone = [new() { StartedAt = new(2026, 1, 1, 20, 0, 0) }, new() { StartedAt = new(2026, 1, 2, 8, 0, 0) }] }] },
            archived,
            new() { Title = "Archived", Notes = [new() { Title = "N" }, new() { Title = "N" }] },
        ];

        // With `MatchCompletionsByDay`, the imported 20:00 completion on 1 January matches the
        // existing 08:00 one, leaving only 2 January as new. Without it both are new, so the last
        // count goes from 1 to 2. Listing `archived` as hidden makes the merged Archived category
        // hidden.
        var byDay = new MergeOptions { MatchCompletionsByDay = true, HiddenCategories = [archived] };
        Assert.Equal(new ImportCounts(1, 1, 1, 0, 1, 1), State.CountNew(Imported(), null, byDay));
        Assert.Equal(new ImportCounts(1, 1, 1, 0, 1, 2), State.CountNew(Imported(), null, new MergeOptions()));
        Assert.Equal(new ImportCounts(1, 1, 1, 0, 1, 1), State.Merge(Imported(), null, byDay));

        // Task T in Work is matched by title within its category, so item A matches and only B is
        // appended. The same title in no category counts as a separate task.
        Assert.Equal(["A", "B"], task.Items.Select(x => x.Title));
        Assert.Equal(2, State.Habits.Values.Single().TimesDone.Count);
        var archive = State.Categories.Values.Single(x => x.Title == "Archived");
        Assert.Equal([archive.Id], State.Settings.HiddenCategoryIds);
        // Counting the same input again after the merge gives all zeros, so merging twice adds
        // nothing.
        Assert.Equal(new ImportCounts(0, 0, 0, 0, 0, 0), State.CountNew(Imported(), null, byDay));
    }
}
