/*
 * Checks the habit statistics calculations against a fixed Thursday, 3 December 2026 at 15:00. It
 * covers week starts, history bars, weekday frequency, targets, streaks and duration formatting.
 * The last two tests render the summary component and the home habit panel to check the counts
 * that `State` feeds them.
 */
using Bunit;
using OpenHabitTracker.Blazor.Components;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;
using OpenHabitTracker.Data.Statistics;
using OpenHabitTracker.Query;

namespace OpenHabitTracker.Tests;

public class StatisticsTests : AppTest
{
    // A Thursday.
    private static readonly DateTime _now = new(2026, 12, 3, 15, 0, 0);

    /// <summary>
    /// Each completion lasts 30 minutes and has a quantity of 2. That makes Time and Quantity sums
    /// easy to predict, for example 2 completions give 60 minutes and 4 units.
    /// </summary>
    private static HabitModel Habit(Period period, int count, params DateTime[] done) => new()
    {
        RepeatPeriod = period,
        RepeatCount = count,
        TimesDone = done.Select(x => new TimeModel { StartedAt = x, CompletedAt = x.AddMinutes(30), Quantity = 2 }).ToList()
    };

    [Fact]
    public void CalendarParams_GivesTheWeeksFirstDayOnOrBefore()
    {
        // From Thursday 3 December, a Monday start gives 30 November, a Sunday start gives 29
        // November, and a Thursday start gives the same day.
        Assert.Equal(new DateTime(2026, 11, 30), CalendarParams.GetFirstDayOfWeek(DayOfWeek.Monday, _now));
        Assert.Equal(new DateTime(2026, 11, 29), CalendarParams.GetFirstDayOfWeek(DayOfWeek.Sunday, _now));
        Assert.Equal(new DateTime(2026, 12, 3), CalendarParams.GetFirstDayOfWeek(DayOfWeek.Thursday, _now));
    }

    [Fact]
    public void GetHistory_BarsOfEachPeriodWithValueAndTarget()
    {
        var daily = Habit(Period.Days, 1, new(2026, 12, 1, 8, 0, 0), new(2026, 12, 1, 20, 0, 0), new(2026, 12, 3, 9, 0, 0));

        // The month runs up to today, giving three daily bars. 1 December was done twice, 2
        // December not at all and 3 December once. A once-a-day habit has a target of 1 for each
        // day.
        var days = HabitStatistics.GetHistory(daily, StatisticsPeriod.DaysOfMonth, DayOfWeek.Monday, _now);
        Assert.Equal([2.0, 0, 1], days.Select(x => x.Value));
        Assert.Equal([1.0, 1, 1], days.Select(x => x.Expected!.Value));

        var weekly = Habit(Period.Weeks, 2, new(2026, 11, 30, 8, 0, 0), new(2026, 12, 2, 8, 0, 0));
        var week = HabitStatistics.GetHistory(weekly, StatisticsPeriod.Week, DayOfWeek.Monday, _now);
        Assert.Equal(7, week.Count);
        Assert.Equal(new DateTime(2026, 11, 30), week[0].Start);
        // A day is shorter than one repeat of a weekly habit: no target.
        Assert.All(week, x => Assert.Null(x.Expected));
        var weeks = HabitStatistics.GetHistory(weekly, StatisticsPeriod.DaysOfWeek, DayOfWeek.Monday, _now);
        // DaysOfWeek gives one bar for the current week: 2 done against a weekly target of 2.
        Assert.Equal((2.0, 2.0), (weeks.Single().Value, weeks.Single().Expected!.Value));
        // Today has 24 hourly bars and MonthOfYears has 12 monthly bars. The Quarter count of 14
        // matches the weeks from Monday 28 September to Monday 28 December that overlap the fourth
        // quarter.
        Assert.Equal(24, HabitStatistics.GetHistory(weekly, StatisticsPeriod.Today, DayOfWeek.Monday, _now).Count);
        Assert.Equal(12, HabitStatistics.GetHistory(weekly, StatisticsPeriod.MonthOfYears, DayOfWeek.Monday, _now).Count);
        Assert.Equal(14, HabitStatistics.GetHistory(weekly, StatisticsPeriod.Quarter, DayOfWeek.Monday, _now).Count);

        // A quantity habit adds up its quantities, a time habit its minutes.
        weekly.DisplayMetric = DisplayMetric.Quantity;
        Assert.Equal(4, HabitStatistics.GetHistory(weekly, StatisticsPeriod.YearMonths, DayOfWeek.Monday, _now).Single().Value);
        weekly.DisplayMetric = DisplayMetric.Time;
        // The two 30-minute completions add up to 60 minutes, which formats as "1:00" in hours and
        // minutes.
        Assert.Equal(60, HabitStatistics.GetHistory(weekly, StatisticsPeriod.Week, DayOfWeek.Monday, _now).Sum(x => x.Value));
        Assert.Equal("1:00", HabitStatistics.Format(weekly, 60));
        // A duration of a day or more keeps its whole hours.
        Assert.Equal("30:40", HabitStatistics.Format(weekly, 1840));
    }

    [Fact]
    public void GetFrequency_CountsEachWeekdayOfTheLastTwelveMonths()
    {
        // `GetFrequency` gives 84 cells, 12 months by 7 weekdays, starting with January 2026 and
        // Monday. 4 December 2025 is outside those twelve months, so only 2 completions count.
        var habit = Habit(Period.Days, 1, new(2026, 12, 3, 8, 0, 0), new(2026, 11, 26, 8, 0, 0), new(2025, 12, 4, 8, 0, 0));

        var cells = HabitStatistics.GetFrequency(habit, DayOfWeek.Monday, _now);

        Assert.Equal(84, cells.Count);
        Assert.Equal(new DateTime(2026, 1, 1), cells[0].Month);
        Assert.Equal(DayOfWeek.Monday, cells[0].DayOfWeek);
        Assert.Equal(1, cells.Single(x => x.Month == new DateTime(2026, 12, 1) && x.DayOfWeek == DayOfWeek.Thursday).Value);
        Assert.Equal(1, cells.Sum(x => x.Month.Month == 11 ? x.Value : 0));
        Assert.Equal(2, cells.Sum(x => x.Value));
    }

    [Fact]
    public void GetTargetRows_WithAndWithoutATarget()
    {
        // Two completions fall on 3 December, one on 1 December.
        var weekly = Habit(Period.Weeks, 2, new(2026, 12, 1, 8, 0, 0), new(2026, 12, 3, 8, 0, 0), new(2026, 12, 3, 9, 0, 0));

        var rows = HabitStatistics.GetTargetRows(weekly, DayOfWeek.Monday, _now);

        Assert.Equal([StatisticsPeriod.Today, StatisticsPeriod.Week, StatisticsPeriod.Month, StatisticsPeriod.Quarter, StatisticsPeriod.Year], rows.Select(x => x.Period));
        // Today has no target, because a day is shorter than one repeat of a weekly habit.
        Assert.Equal((2.0, (double?)null), (rows[0].Actual, rows[0].Target));
        // This week has 3 done against a target of 2 over one period, so the fraction is 1.5.
        Assert.Equal((3.0, 2.0, 1.0, 1.5), (rows[1].Actual, rows[1].Target!.Value, rows[1].Periods, rows[1].Fraction));
        // Pace is the share of the week gone: 3 days and 15 hours out of 168 hours.
        Assert.Equal((3 * 24 + 15) / (7 * 24.0), rows[1].Pace, 6);
        // The month's target scales the weekly target by weeks: 31/7 × 2.
        Assert.Equal(31 / 7.0 * 2, rows[2].Target!.Value, 6);
    }

    [Fact]
    public void AllStreaks_RunsOfRepeatsThatReachedTheCount()
    {
        // Days 1–3, 5–6 and 9 give streaks of 3, 2 and 1 days.
        var habit = Habit(Period.Days, 1, [.. new[] { 1, 2, 3, 5, 6, 9 }.Select(day => new DateTime(2026, 12, day, 8, 0, 0))]);

        Assert.Equal([new Streak(new(2026, 12, 1), new(2026, 12, 3), 3), new Streak(new(2026, 12, 5), new(2026, 12, 6), 2), new Streak(new(2026, 12, 9), new(2026, 12, 9), 1)],
            habit.AllStreaks);

        // Twice a day is reached only on the days done twice.
        habit.RepeatCount = 2;
        // A second completion on 2 December makes it the only day done twice.
        habit.TimesDone.Add(new TimeModel { StartedAt = new(2026, 12, 2, 20, 0, 0) });
        Assert.Equal([new Streak(new(2026, 12, 2), new(2026, 12, 2), 1)], habit.AllStreaks);
        Assert.Equal("day", HabitStatistics.GetStreakUnitKey(Period.Days, 1));
        // The unit key is singular for one and plural for more.
        Assert.Equal("weeks", HabitStatistics.GetStreakUnitKey(Period.Weeks, 2));
    }

    [Fact]
    public void HabitsStatistics_SummarisesTheWeekWithAndWithoutGrouping()
    {
        var today = DateTime.Now;
        var health = State.AddCategory("Health");
        // With `AnyHabit`, Health counts as complete once Run is done, even though Swim is not.
        health.CompletionRule = CompletionRule.AnyHabit;
        State.Add(new HabitModel { Title = "Run", CategoryId = health.Id, TimesDone = [new() { StartedAt = today }], LastTimeDoneAt = today });
        State.Add(new HabitModel { Title = "Swim", CategoryId = health.Id });
        State.Add(new HabitModel { Title = "Read" });

        var summary = Render<HabitsStatisticsComponent>();
        // Without grouping, the summary counts all three habits: 1 done.
        Assert.Equal("1 out of 3 done", summary.Find("p.text-warning").TextContent);

        State.Settings.ShowGroupedByCategory = true;
        // The component only re-reads the settings when it is rendered again with
        // `PageStateChanged`.
        summary.Render(p => p.Add(x => x.PageStateChanged, true));
        // The one category, Health, is complete. Health shows 1 of 2 done and the uncategorized
        // Read shows 0 of 1, each in its own colour.
        Assert.Equal("1 of 1 categories complete", summary.Find("p.mb-2").TextContent);
        Assert.Equal("1 out of 2 done", summary.Find("p.text-success").TextContent);
        Assert.Equal("0 out of 1 done", summary.Find("p.text-danger").TextContent);
    }

    [Fact]
    public void Habits_SelectedHabitShowsItsStatisticsOneAtATime()
    {
        State.Add(new HabitModel { Title = "Run", TimesDone = [new() { StartedAt = DateTime.Now }], LastTimeDoneAt = DateTime.Now });
        var home = RenderHome();
        Assert.Contains("1 out of 1 done", home.Find("section[aria-label=Habits]").TextContent);

        // Selecting the habit opens its statistics, one panel at a time. Next moves from History
        // to Frequency to Best streaks. Three steps back from Best streaks land on Target.
        home.Find("section[aria-label=Habits] > div.p-1:not(:first-child) button[aria-expanded]").Click();
        Assert.Contains("History", home.Find("section[aria-label=Habits]").TextContent);
        home.Find("button[aria-label='Next statistics']").Click();
        Assert.Contains("Frequency", home.Find("section[aria-label=Habits]").TextContent);
        home.Find("button[aria-label='Next statistics']").Click();
        Assert.Contains("Best streaks", home.Find("section[aria-label=Habits]").TextContent);
        home.Find("button[aria-label='Previous statistics']").Click();
        home.Find("button[aria-label='Previous statistics']").Click();
        home.Find("button[aria-label='Previous statistics']").Click();
        Assert.Contains("Target", home.Find("section[aria-label=Habits]").TextContent);

        // Marking it done again raises today's count above its target, shown as "2 of 1".
        home.Find("section[aria-label=Habits] button[aria-label='Mark done']").Click();
        Assert.Contains("2 of 1", home.Find("section[aria-label=Habits]").TextContent);
    }
}
