/*
 * Drives the app's Razor pages through bUnit and checks that each edit reaches both the live
 * `State` and the saved data file. `State`, `DataFile`, `RenderHome` and `OpenPage` come from
 * `AppTest`. Most steps act on one section of the home layout, found by its `aria-label`. A step
 * is then checked in one of two ways. Reading the in-memory model proves the view changed it.
 * Building a new `ClientState` from `DataFile` proves the change was written to disk at once, with
 * no separate save step.
 */
using Bunit;
using OpenHabitTracker.App;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.Tests;

public class ContentPageTests : AppTest
{
    /// <summary>
    /// Joins the trimmed text of each row's expand button with "|", so one string checks both which
    /// rows show and their order; an empty section gives "". Skipping the section's first child
    /// leaves out the header, whose collapse button also carries `aria-expanded`.
    /// </summary>
    private static string Rows(IRenderedComponent<Blazor.Layout.MainLayout> home, string section)
        => string.Join("|", home.FindAll($"section[aria-label={section}] > div.p-1:not(:first-child) button[aria-expanded]").Select(x => x.TextContent.Trim()));

    [Fact]
    public void Notes_AddEditAndDeleteToTheTrash()
    {
        // The category must exist before rendering so that the Category select offers it.
        var work = State.AddCategory("Work");
        var home = RenderHome();

        home.Find("button[aria-label='Add Notes']").Click();
        home.Find("section[aria-label=Notes] input[placeholder=Title]").Change("Idea");
        home.Find("section[aria-label=Notes] textarea").Change("Some text");
        home.Find("section[aria-label=Notes] select[aria-label=Priority]").Change("High");
        // The Category select takes the category id as a string.
        home.Find("section[aria-label=Notes] select[aria-label=Category]").Change(work.Id.ToString());

        // Reading a new `ClientState` from `DataFile` shows that each `Change` above was saved as
        // it happened.
        var note = new ClientState(DataFile).Notes.Values.Single();
        Assert.Equal(("Idea", "Some text", Priority.High, work.Id), (note.Title, note.Content, note.Priority, note.CategoryId));
        // `Assert.Same` proves the note in `State.Notes` is the same object as the one listed
        // under its category, so setting `CategoryId` also files the note in that category's list.
        Assert.Same(State.Notes[note.Id], State.Categories[work.Id].Notes.Single());

        home.Find("section[aria-label=Notes] button.btn-outline-danger").Click();
        // Delete only sets `DeletedAt`: the note stays in the file, and `Rows` shows the section
        // empty.
        Assert.NotNull(new ClientState(DataFile).Notes.Values.Single().DeletedAt);
        Assert.Equal("", Rows(home, "Notes"));
    }

    [Fact]
    public void Tasks_PlanItemsDoneAndUndone()
    {
        var home = RenderHome();

        home.Find("button[aria-label='Add Tasks']").Click();
        home.Find("section[aria-label=Tasks] input[placeholder=Title]").Change("Pay");
        home.Find("section[aria-label=Tasks] input[type=date]").Change("2026-12-20");
        var task = State.Tasks.Values.Single();
        // A date with no time is stored as the day plus `TaskModel.DateOnlySentinel`. Setting the
        // time then replaces the sentinel, giving exactly 09:30.
        Assert.Equal(new DateTime(2026, 12, 20) + TaskModel.DateOnlySentinel, task.PlannedAt);
        home.Find("section[aria-label=Tasks] input[type=time]").Change("09:30");
        Assert.Equal(new DateTime(2026, 12, 20, 9, 30, 0), task.PlannedAt);

        home.Find("section[aria-label=Tasks] input[placeholder='New item']").Change("Rent");
        // The primary button adds the item typed into "New item". Ticking its checkbox sets
        // `DoneAt`, and the new `ClientState` shows that this was saved.
        home.Find("section[aria-label=Tasks] button.btn-outline-primary").Click();
        home.Find("section[aria-label=Tasks] .form-check-input").Change(true);
        Assert.NotNull(new ClientState(DataFile).Tasks.Values.Single().Items.Single(x => x.Title == "Rent").DoneAt);

        // After the task is marked done, the same place holds a "Mark undone" button, and clicking
        // it clears `CompletedAt` again.
        home.Find("section[aria-label=Tasks] button[aria-label='Mark done']").Click();
        Assert.NotNull(task.CompletedAt);
        home.Find("section[aria-label=Tasks] button[aria-label='Mark undone']").Click();
        Assert.Null(task.CompletedAt);

        home.Find("section[aria-label=Tasks] button.btn-outline-danger").Click();
        Assert.NotNull(task.DeletedAt);
    }

    [Fact]
    public void Habits_EditRepeatAndMarkDoneWithQuantity()
    {
        var home = RenderHome();

        home.Find("button[aria-label='Add Habits']").Click();
        home.Find("section[aria-label=Habits] select[aria-label=Period]").Change("Weeks");
        // Inputs 0 and 2 of the weekday group are Monday and Wednesday. Choosing two days also
        // sets `RepeatCount` to 2.
        home.FindAll("section[aria-label=Habits] [role=group] input")[0].Change(true);
        home.FindAll("section[aria-label=Habits] [role=group] input")[2].Change(true);
        var habit = State.Habits.Values.Single();
        Assert.Equal((2, Weekdays.Monday | Weekdays.Wednesday), (habit.RepeatCount, habit.RepeatWeekdays));
        // Never done and just created: on track.
        Assert.Contains("on track", home.Find("section[aria-label=Habits] .visually-hidden").TextContent);

        // With the Quantity metric, "Mark done" opens the quantity modal instead of recording at
        // once. The first mark is confirmed with 2.5. The second is cancelled, so exactly one
        // completion of 2.5 is saved and the modal is gone.
        home.Find("section[aria-label=Habits] select[aria-label='Display metric']").Change("Quantity");
        home.Find("section[aria-label=Habits] input[aria-label='Target quantity']").Change("3");
        home.Find("section[aria-label=Habits] button[aria-label='Mark done']").Click();
        home.Find("#quantity-modal-input").Change("2.5");
        home.Find("#quantity-modal-ok").Click();
        home.Find("section[aria-label=Habits] button[aria-label='Mark done']").Click();
        home.Find("button.btn-close[aria-label=Cancel]").Click();

        Assert.Equal([2.5], new ClientState(DataFile).Habits.Values.Single().TimesDone.Select(x => x.Quantity));
        Assert.Empty(home.FindAll("#quantity-modal"));
    }

    [Fact]
    public void Habits_ShowHowDueEachIs()
    {
        var now = DateTime.Now;
        // Both habits keep the default repeat. Last done 21 hours ago reads "due soon" and 30
        // hours ago reads "overdue", and the list shows Late before Soon.
        State.Add(new HabitModel { Title = "Soon", CreatedAt = now.AddDays(-1), LastTimeDoneAt = now.AddHours(-21) });
        State.Add(new HabitModel { Title = "Late", CreatedAt = now.AddDays(-3), LastTimeDoneAt = now.AddHours(-30) });

        var labels = RenderHome().FindAll("section[aria-label=Habits] .visually-hidden").Select(x => x.TextContent).ToList();

        Assert.Equal(["overdue", "due soon"], labels);
    }

    [Fact]
    public void Home_CollapsesAndGroupsByCategory()
    {
        var health = State.AddCategory("Health");
        State.Add(new NoteModel { Title = "Loose" });
        State.Add(new NoteModel { Title = "Run", CategoryId = health.Id });
        var home = RenderHome();

        // Clicking the bold section header collapses the list and sets `aria-expanded` to "false".
        // A second click opens it again before the grouping test.
        Assert.Equal("Loose|Run", Rows(home, "Notes"));
        home.Find("section[aria-label=Notes] button.fw-bold").Click();
        Assert.Equal("", Rows(home, "Notes"));
        Assert.Equal("false", home.Find("section[aria-label=Notes] button.fw-bold").GetAttribute("aria-expanded"));
        home.Find("section[aria-label=Notes] button.fw-bold").Click();

        OpenPage(home, "Settings");
        // Once grouped, Health comes before the "No category" group, so Run now comes before
        // Loose.
        home.Find("#grouped").Change(true);
        Assert.Equal(["Health", "No category"], home.FindAll("section[aria-label=Notes] div.fw-semibold").Select(x => x.TextContent));
        Assert.Equal("Run|Loose", Rows(home, "Notes"));
    }

    [Fact]
    public void Search_FilterAndSortRuleHomesLists()
    {
        var health = State.AddCategory("Health");
        State.Add(new NoteModel { Title = "Apple", Priority = Priority.Low });
        State.Add(new NoteModel { Title = "Banana", Priority = Priority.High, CategoryId = health.Id });
        var home = RenderHome();
        // The default order shows the High-priority Banana before the Low-priority Apple.
        Assert.Equal("Banana|Apple", Rows(home, "Notes"));

        OpenPage(home, "Search, Filter, Sort");
        // Search reacts to `Input`, not `Change`. "app" finds "Apple", so matching ignores case,
        // and clearing the text brings back both notes.
        home.Find("input[type=search]").Input("app");
        Assert.Equal("Apple", Rows(home, "Notes"));
        home.Find("input[type=search]").Input("");
        home.Find("#sort-by").Change("Title");
        Assert.Equal("Apple|Banana", Rows(home, "Notes"));
        // Unchecking Health's "shown" box hides Banana. With `OnlyVisible` set, choosing Health in
        // the aside's Category select gives only Banana, even though that category was just
        // unchecked.
        home.Find($"#shown-{health.Id}").Change(false);
        Assert.Equal("Apple", Rows(home, "Notes"));
        home.Find("#filter-display").Change("OnlyVisible");
        home.Find("aside select[aria-label=Category]").Change(health.Id.ToString());
        Assert.Equal("Banana", Rows(home, "Notes"));
    }
}
