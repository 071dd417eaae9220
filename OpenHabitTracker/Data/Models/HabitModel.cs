using System.Numerics;

namespace OpenHabitTracker.Data.Models;

public class HabitModel : ContentModel
{
    public int RepeatCount { get; set; } = 1;

    public int RepeatInterval { get; set; } = 1;

    public Period RepeatPeriod { get; set; }

    public Weekdays RepeatWeekdays { get; set; }

    public MonthWeeks RepeatMonthWeeks { get; set; }

    /// <summary>Day 1 of the month is bit 0, day 31 bit 30.</summary>
    public int RepeatMonthDays { get; set; }

    public Months RepeatMonths { get; set; }

    public DisplayMetric DisplayMetric { get; set; }

    public double TargetQuantity { get; set; } = 1;

    public TimeOnly? Duration { get; set; }

    public DateTime? StartAt { get; set; }

    public TimeOnly? PlannedTime { get; set; }

    public DateTime? LastTimeDoneAt { get; set; }

    public List<ItemModel> Items { get; set; } = [];

    public List<TimeModel> TimesDone { get; set; } = [];

    /// <summary>
    /// Where days are chosen, the repeat count follows them: the weekdays of a week; the days of
    /// a month, or its weeks times weekdays; the months times days of a year.
    /// </summary>
    public void KeepRepeatCountInStep(bool save)
    {
        int weekdays = BitOperations.PopCount((uint)RepeatWeekdays);
        int monthDays = BitOperations.PopCount((uint)RepeatMonthDays);
        int count = RepeatPeriod switch
        {
            Period.Weeks => weekdays,
            Period.Months when monthDays > 0 => monthDays,
            Period.Months => BitOperations.PopCount((uint)RepeatMonthWeeks) * weekdays,
            Period.Years => BitOperations.PopCount((uint)RepeatMonths) * monthDays,
            _ => 0
        };

        if (count > 0)
        {
            RepeatCount = count;
        }

        if (save)
        {
            UpdatedAt = DateTime.Now;
        }
    }

    /// <summary>The desired time between two completions.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public TimeSpan DesiredInterval => TimeSpan.FromDays(RepeatPeriod switch
    {
        Period.Weeks => 7,
        Period.Months => 30,
        Period.Years => 365,
        _ => 1
    } * Math.Max(1, RepeatInterval) / (double)Math.Max(1, RepeatCount));

    /// <summary>
    /// The time elapsed since the last completion (or since the habit was created) in percent of
    /// the desired or of the average interval: under 80 on track, 80 to 100 due soon, 100 and over
    /// overdue.
    /// </summary>
    public double GetRatio(Ratio ratio)
    {
        var elapsed = DateTime.Now - (LastTimeDoneAt ?? CreatedAt);
        var interval = DesiredInterval;

        if (ratio == Ratio.ElapsedToAverage && TimesDone.Count > 1)
        {
            var first = TimesDone.Min(x => x.StartedAt);
            var last = TimesDone.Max(x => x.StartedAt);
            if (last > first)
            {
                interval = (last - first) / (TimesDone.Count - 1);
            }
        }

        return elapsed / interval * 100;
    }

    /// <summary>
    /// The runs of back-to-back repeats in which the habit reached its repeat count, longest first.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public List<Streak> AllStreaks
    {
        get
        {
            var interval = Math.Max(1, RepeatInterval);
            var reached = TimesDone
                .GroupBy(x => RepeatIndex(x.StartedAt) / interval)
                .Where(x => x.Count() >= RepeatCount)
                .OrderBy(x => x.Key)
                .ToList();

            var streaks = new List<Streak>();
            for (int i = 0; i < reached.Count; i++)
            {
                int start = i;
                while (i + 1 < reached.Count && reached[i + 1].Key == reached[i].Key + 1)
                {
                    i++;
                }

                streaks.Add(new Streak(reached[start].Min(x => x.StartedAt).Date, reached[i].Max(x => x.StartedAt).Date, i - start + 1));
            }

            return streaks.OrderByDescending(x => x.Count).ThenByDescending(x => x.From).ToList();
        }
    }

    /// <summary>The number of the day, the week (from Monday), the month or the year of a date.</summary>
    private long RepeatIndex(DateTime date) => RepeatPeriod switch
    {
        Period.Weeks => (date.Date.Ticks / TimeSpan.TicksPerDay) / 7,
        Period.Months => date.Year * 12L + date.Month - 1,
        Period.Years => date.Year,
        _ => date.Date.Ticks / TimeSpan.TicksPerDay
    };
}
