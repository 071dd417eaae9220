using System.Globalization;
using OpenHabitTracker.Data.Models;
using OpenHabitTracker.Query;

namespace OpenHabitTracker.Data.Statistics;

public enum StatisticsPeriod { DaysOfMonth, DaysOfWeek, WeekOfYears, MonthOfYears, YearMonths, Today, Week, Month, Quarter, Year }

/// <summary>The value done on one day of the week in one month.</summary>
public record FrequencyCell(DateTime Month, DayOfWeek DayOfWeek, double Value);

/// <summary>One bar of the history: the value done from Start until the next bar, against the target for that span.</summary>
public record HistoryBucket(DateTime Start, double Value, double? Expected, string Label);

/// <summary>
/// The value done so far in a period (Actual), the target for the whole period (Target), how many
/// repeats of the habit the period spans (Periods), the part of it that has passed (Pace) and Actual
/// over Target (Fraction).
/// </summary>
public record TargetRow(StatisticsPeriod Period, double Actual, double? Target, double Periods, double Pace, double Fraction);

public static class HabitStatistics
{
    private const double DaysPerMonth = 365.25 / 12;

    /// <summary>The bars of a period, oldest first, ending with the bar that holds now.</summary>
    public static List<HistoryBucket> GetHistory(HabitModel habit, StatisticsPeriod period, DayOfWeek firstDayOfWeek, DateTime now)
    {
        // The long graphs start at the first completion, and show at least the current span.
        var first = habit.TimesDone.Count > 0 ? habit.TimesDone.Min(x => x.StartedAt) : now;
        first = first > now ? now : first;
        var today = now.Date;
        var year = new DateTime(now.Year, 1, 1);
        var quarter = QuarterOf(now);
        var week = CalendarParams.GetFirstDayOfWeek(firstDayOfWeek, now);

        var (start, end, step, label) = period switch
        {
            StatisticsPeriod.DaysOfMonth => (new DateTime(first.Year, first.Month, 1), today.AddDays(1), (Func<DateTime, DateTime>)(x => x.AddDays(1)), "d"),
            StatisticsPeriod.DaysOfWeek => (CalendarParams.GetFirstDayOfWeek(firstDayOfWeek, first), week.AddDays(7), x => x.AddDays(7), "d"),
            StatisticsPeriod.WeekOfYears or StatisticsPeriod.MonthOfYears => (new DateTime(first.Year, 1, 1), MonthOf(now).AddMonths(1), x => x.AddMonths(1), "MMMM yyyy"),
            StatisticsPeriod.YearMonths => (new DateTime(first.Year, 1, 1), year.AddYears(1), x => x.AddYears(1), "yyyy"),
            StatisticsPeriod.Today => (today, today.AddDays(1), x => x.AddHours(1), "t"),
            StatisticsPeriod.Week => (week, week.AddDays(7), x => x.AddDays(1), "D"),
            StatisticsPeriod.Month => (MonthOf(now), MonthOf(now).AddMonths(1), x => x.AddDays(1), "d"),
            StatisticsPeriod.Quarter => (quarter, quarter.AddMonths(3), x => x.AddDays(7), "d"),
            _ => (year, year.AddYears(1), x => x.AddMonths(1), "MMMM yyyy"),
        };

        var buckets = new List<HistoryBucket>();
        for (var from = start; from < end; from = step(from))
        {
            // A week of the quarter ends with the quarter.
            var to = step(from) < end ? step(from) : end;
            buckets.Add(new HistoryBucket(from, ValueBetween(habit, from, to), Target(habit, from, to), from.ToString(label)));
        }

        return buckets;
    }

    /// <summary>For each of the last twelve months and each day of the week, the value done on those days.</summary>
    public static List<FrequencyCell> GetFrequency(HabitModel habit, DayOfWeek firstDayOfWeek, DateTime now)
    {
        var cells = new List<FrequencyCell>();
        for (var month = MonthOf(now).AddMonths(-11); month <= MonthOf(now); month = month.AddMonths(1))
        {
            var done = habit.TimesDone.Where(x => MonthOf(x.StartedAt) == month).ToList();
            for (int row = 0; row < 7; row++)
            {
                var day = (DayOfWeek)(((int)firstDayOfWeek + row) % 7);
                cells.Add(new FrequencyCell(month, day, done.Where(x => x.StartedAt.DayOfWeek == day).Sum(x => Value(habit, x))));
            }
        }

        return cells;
    }

    /// <summary>A row for today, the week, the month, the quarter and the year that hold now.</summary>
    public static List<TargetRow> GetTargetRows(HabitModel habit, DayOfWeek firstDayOfWeek, DateTime now)
    {
        var week = CalendarParams.GetFirstDayOfWeek(firstDayOfWeek, now);
        var quarter = QuarterOf(now);
        var year = new DateTime(now.Year, 1, 1);

        return new (StatisticsPeriod Period, DateTime Start, DateTime End)[]
        {
            (StatisticsPeriod.Today, now.Date, now.Date.AddDays(1)),
            (StatisticsPeriod.Week, week, week.AddDays(7)),
            (StatisticsPeriod.Month, MonthOf(now), MonthOf(now).AddMonths(1)),
            (StatisticsPeriod.Quarter, quarter, quarter.AddMonths(3)),
            (StatisticsPeriod.Year, year, year.AddYears(1)),
        }.Select(row =>
        {
            var actual = ValueBetween(habit, row.Start, row.End);
            var target = Target(habit, row.Start, row.End);
            return new TargetRow(row.Period, actual, target, Periods(habit, row.Start, row.End),
                (now - row.Start) / (row.End - row.Start),
                target > 0 ? actual / target.Value : 0);
        }).ToList();
    }

    /// <summary>A count, a quantity, or a duration in minutes shown as hours and minutes.</summary>
    public static string Format(HabitModel habit, double value) => habit.DisplayMetric switch
    {
        DisplayMetric.Quantity => value.ToString("0.##", CultureInfo.CurrentCulture),
        DisplayMetric.Time => string.Format(CultureInfo.CurrentCulture, "{0}:{1:00}", (long)Math.Round(value) / 60, (long)Math.Round(value) % 60),
        _ => value.ToString("0", CultureInfo.CurrentCulture)
    };

    /// <summary>The history period that a habit opens with.</summary>
    public static StatisticsPeriod FromRepeatPeriod(Period period) => period switch
    {
        Period.Weeks => StatisticsPeriod.DaysOfWeek,
        Period.Months => StatisticsPeriod.MonthOfYears,
        Period.Years => StatisticsPeriod.YearMonths,
        _ => StatisticsPeriod.DaysOfMonth
    };

    public static string GetStreakUnitKey(Period period, int count) => period switch
    {
        Period.Weeks => "week",
        Period.Months => "month",
        Period.Years => "year",
        _ => "day"
    } + (count == 1 ? "" : "s");

    /// <summary>A completion counts one, its quantity, or its duration in minutes.</summary>
    private static double Value(HabitModel habit, TimeModel time) => habit.DisplayMetric switch
    {
        DisplayMetric.Quantity => time.Quantity ?? 1,
        DisplayMetric.Time => time.CompletedAt is DateTime completed ? (completed - time.StartedAt).TotalMinutes : 0,
        _ => 1
    };

    private static double ValueBetween(HabitModel habit, DateTime from, DateTime to)
        => habit.TimesDone.Where(x => x.StartedAt >= from && x.StartedAt < to).Sum(x => Value(habit, x));

    /// <summary>How many repeats of the habit the span holds.</summary>
    private static double Periods(HabitModel habit, DateTime from, DateTime to)
    {
        // Whole calendar months are counted as such, so that every month is one monthly repeat.
        double months = from.Day == 1 && to.Day == 1 && from.TimeOfDay == TimeSpan.Zero && to.TimeOfDay == TimeSpan.Zero
            ? (to.Year - from.Year) * 12 + to.Month - from.Month
            : (to - from).TotalDays / DaysPerMonth;
        double repeats = habit.RepeatPeriod switch
        {
            Period.Weeks => (to - from).TotalDays / 7,
            Period.Months => months,
            Period.Years => months / 12,
            _ => (to - from).TotalDays
        };
        return repeats / Math.Max(1, habit.RepeatInterval);
    }

    /// <summary>The target for the span, null where the span is shorter than one repeat or the habit has none.</summary>
    private static double? Target(HabitModel habit, DateTime from, DateTime to)
    {
        double? perRepeat = habit.DisplayMetric switch
        {
            DisplayMetric.Quantity => habit.RepeatCount * habit.TargetQuantity,
            DisplayMetric.Time => habit.Duration is TimeOnly duration ? habit.RepeatCount * duration.ToTimeSpan().TotalMinutes : null,
            _ => habit.RepeatCount
        };
        var periods = Periods(habit, from, to);
        return periods >= 1 - 1e-9 ? periods * perRepeat : null;
    }

    private static DateTime MonthOf(DateTime date) => new(date.Year, date.Month, 1);

    private static DateTime QuarterOf(DateTime date) => new(date.Year, (date.Month - 1) / 3 * 3 + 1, 1);
}
