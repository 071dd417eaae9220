/*
 * Renders the menu, the pages it opens and the trash, settings, categories and about pages. It
 * checks their effect on the state and on the saved data file. `RenderHome` and `OpenPage` show
 * pages in an aside beside the home sections. `Render` shows a single page alone.
 */
using Bunit;
using OpenHabitTracker.App;
using OpenHabitTracker.Blazor.Pages;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.Tests;

public class MenuPageTests : AppTest
{
    [Fact]
    public void Menu_OpensEachPageBesideHome()
    {
        var home = RenderHome();

        // Each item opens an aside headed by its title, while the home Notes section stays
        // rendered.
        foreach (var (item, title) in new[] { ("Trash", "Trash"), ("Search, Filter, Sort", "Search, Filter, Sort"), ("Settings", "Settings"),
                     ("Categories", "Categories"), ("Data", "Data"), ("Account", "Account"), ("About", "About") })
        {
            OpenPage(home, item);
            Assert.Equal(title, home.Find("aside h5").TextContent);
            Assert.NotEmpty(home.FindAll("section[aria-label=Notes]"));
        }

        home.Find("aside .btn-close").Click();
        Assert.Empty(home.FindAll("aside"));
    }

    [Fact]
    public void Menu_ArrowHomeAndEndKeysMoveTheFocus()
    {
        var menu = Render<Menu>();
        var items = menu.FindAll("[role=menuitem]");
        // Keyboard focus moves between the seven items; the focused one has `tabindex` "0".
        // ArrowUp from the first item wraps to the last, ArrowDown from the last wraps to the
        // first, End then ArrowLeft reaches index 5, and Home goes back to 0.
        Assert.Equal(7, items.Count);

        menu.Find("[role=menu]").KeyDown("ArrowUp");
        Assert.Equal("0", menu.FindAll("[role=menuitem]")[6].GetAttribute("tabindex"));
        menu.Find("[role=menu]").KeyDown("ArrowDown");
        Assert.Equal("0", menu.FindAll("[role=menuitem]")[0].GetAttribute("tabindex"));
        menu.Find("[role=menu]").KeyDown("End");
        menu.Find("[role=menu]").KeyDown("ArrowLeft");
        Assert.Equal("0", menu.FindAll("[role=menuitem]")[5].GetAttribute("tabindex"));
        menu.Find("[role=menu]").KeyDown("Home");
        Assert.Equal("0", menu.FindAll("[role=menuitem]")[0].GetAttribute("tabindex"));
        // Each of the five key presses moved focus once through `ohtInterop.focusElement`.
        Assert.Equal(5, JSInterop.Invocations.Count(x => x.Identifier == "ohtInterop.focusElement"));
    }

    [Fact]
    public void Trash_RestoresDeletesAndEmpties()
    {
        var now = DateTime.Now;
        State.Add(new NoteModel { Title = "Kept", DeletedAt = now });
        State.Add(new TaskModel { Title = "Gone", DeletedAt = now });
        State.Add(new HabitModel { Title = "Later", DeletedAt = now });
        var trash = Render<Trash>();

        // Kept is restored, Gone is deleted for good, and Later stays in the trash.
        trash.FindAll("li").Single(x => x.TextContent.Contains("Kept")).QuerySelector("button.btn-outline-primary")!.Click();
        trash.FindAll("li").Single(x => x.TextContent.Contains("Gone")).QuerySelector("button.btn-outline-danger")!.Click();
        var saved = new ClientState(DataFile);
        Assert.Null(saved.Notes.Values.Single().DeletedAt);
        Assert.Empty(saved.Tasks);
        Assert.Single(saved.Habits);

        // Emptying the trash removes Later from the file. The restored Kept note survives in
        // `State`.
        trash.Find("button.btn-outline-danger.my-1").Click();
        Assert.Empty(new ClientState(DataFile).Habits);
        Assert.Single(State.Notes);
    }

    [Fact]
    public void Settings_AreKeptInTheDataFile()
    {
        var settings = Render<Settings>();

        settings.Find("#first-day").Change("Sunday");
        settings.Find("#grouped").Change(true);
        // Each setting is saved as soon as it changes, with no save button.
        settings.Find("#ratio").Change("ElapsedToAverage");

        var saved = new ClientState(DataFile).Settings;
        Assert.Equal((DayOfWeek.Sunday, true, Ratio.ElapsedToAverage), (saved.FirstDayOfWeek, saved.ShowGroupedByCategory, saved.SelectedRatio));
    }

    [Fact]
    public void Categories_AddRenameRuleAndDelete()
    {
        var categories = Render<Categories>();

        // The category is misspelled on purpose so that renaming it can be checked.
        categories.Find("input[placeholder='New category']").Change("Helth");
        categories.Find("button.btn-primary").Click();
        var category = State.Categories.Values.Single();
        State.Add(new HabitModel { Title = "Run", CategoryId = category.Id });
        categories.Find("input[aria-label=Title]").Change("Health");
        categories.Find("select[aria-label='Completion rule']").Change("AnyHabit");
        Assert.Equal(("Health", CompletionRule.AnyHabit), (new ClientState(DataFile).Categories.Values.Single().Title, new ClientState(DataFile).Categories.Values.Single().CompletionRule));

        // Deleting the category removes it from the file but keeps its habit, whose `CategoryId`
        // drops to 0.
        categories.Find("button.btn-outline-danger").Click();
        var saved = new ClientState(DataFile);
        Assert.Empty(saved.Categories);
        Assert.Equal(0, saved.Habits.Values.Single().CategoryId);
    }

    [Fact]
    public void About_ShowsTheNameAndVersion()
    {
        var about = Render<About>();

        Assert.Contains("OpenHabitTracker", about.Markup);
        // Requires a version of three dotted numbers, without pinning its value.
        Assert.Matches(@"Version \d+\.\d+\.\d+", about.Markup);
    }
}
