/*
 * Checks that a habit's repeat count follows the days picked in its schedule, and how `GetRatio`
 * compares the time since last done with the desired interval or with the average gap between
 * completions.
 */
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.Tests;

public class HabitModelTests
{
    /// <summary>
    /// `RepeatCount` starts at 5 and becomes the number of days picked in one period. Bits 0b101
    /// give 2 month days. Two weekdays in the first and last weeks give 2×2=4. Two month days in
    /// three months give 2×3=6. With nothing picked, or with the Days period, the count stays 5.
    /// </summary>
    [Theory]
    [InlineData(Period.Weeks, Weekdays.Monday | Weekdays.Friday, MonthWeeks.None, 0, Months.None, 2)]
    [InlineData(Period.Months, Weekdays.None, MonthWeeks.None, 0b101, Months.None, 2)]
    [InlineData(Period.Months, Weekdays.Monday | Weekdays.Tuesday, MonthWeeks.First | MonthWeeks.Last, 0, Months.None, 4)]
    [InlineData(Period.Years, Weekdays.None, MonthWeeks.None, 0b11, Months.March | Months.June | Months.May, 6)]
    [InlineData(Period.Weeks, Weekdays.None, MonthWeeks.None, 0, Months.None, 5)]
    [InlineData(Period.Days, Weekdays.Monday, MonthWeeks.None, 0, Months.None, 5)]
    public void KeepRepeatCountInStep_CountsTheChosenDays(Period period, Weekdays weekdays, MonthWeeks weeks, int monthDays, Months months, int expected)
    {
        var habit = new HabitModel { RepeatCount = 5, RepeatPeriod = period, RepeatWeekdays = weekdays, RepeatMonthWeeks = weeks, RepeatMonthDays = monthDays, RepeatMonths = months };

        habit.KeepRepeatCountInStep(save: false);

        Assert.Equal(expected, habit.RepeatCount);
        // `save: false` leaves `UpdatedAt` at its default, and `save: true` sets it.
        Assert.Equal(default, habit.UpdatedAt);
        habit.KeepRepeatCountInStep(save: true);
        Assert.NotEqual(default, habit.UpdatedAt);
    }

    [Fact]
    public void GetRatio_MeasuresAgainstDesiredOrAverageInterval()
    {
        var now = DateTime.Now;
        var habit = new HabitModel
        {
            RepeatCount = 2, RepeatPeriod = Period.Days, LastTimeDoneAt = now.AddHours(-6),
            TimesDone = [new() { StartedAt = now.AddHours(-30) }, new() { StartedAt = now.AddHours(-6) }]
        };

        // Twice a day wants a completion every 12 hours: 6 hours is half of that.
        Assert.InRange(habit.GetRatio(Ratio.ElapsedToDesired), 49.9, 50.1);
        // The two completions were 24 hours apart.
        Assert.InRange(habit.GetRatio(Ratio.ElapsedToAverage), 24.9, 25.1);
    }
}
