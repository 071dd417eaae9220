using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.App;
using OpenHabitTracker.Data.Models;
using OpenHabitTracker.Data.Statistics;

namespace OpenHabitTracker.Blazor.Components;

/// <summary>
/// Shows a completion history graph of a habit.
/// </summary>
public partial class HabitHistoryComponent : ComponentBase
{
    [Inject]
    private IJsInterop JsInterop { get; set; } = null!;

    [Inject]
    private IStringLocalizer Loc { get; set; } = null!;

    [Inject]
    private ClientState ClientState { get; set; } = null!;

    private List<HistoryBucket> _buckets = [];
    private StatisticsPeriod _period;
    private bool _periodPicked;
    private const int _chartHeight = 120;
    private double _max;
    private ElementReference _scrollRef;
    private bool _scrollToEnd;

    /// <summary>
    /// The habit to show the history of.
    /// </summary>
    [EditorRequired]
    [Parameter]
    public HabitModel Habit { get; set; } = null!;

    protected override void OnParametersSet()
    {
        // Keeps the period the user chose when the parent passes parameters again; until then the
        // period follows the habit's repeat period.
        if (!_periodPicked)
        {
            _period = HabitStatistics.FromRepeatPeriod(Habit.RepeatPeriod);
        }

        Refresh();
    }

    /// <summary>
    /// Changes the period of the graph.
    /// </summary>
    /// <param name="period">The new period.</param>
    private void OnPeriodChanged(StatisticsPeriod period)
    {
        _period = period;
        _periodPicked = true;
        Refresh();
    }

    private void Refresh()
    {
        _buckets = HabitStatistics.GetHistory(
            Habit, _period, ClientState.Settings.FirstDayOfWeek, DateTime.Now
        );
        _max = _buckets.Count == 0 ? 0 : _buckets.Max(x => x.Value);
        // Each new set of bars scrolls to the right end after the next render.
        _scrollToEnd = true;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The flag is cleared before the await, so one refresh scrolls only once. Id is null until
        // the element reference is attached.
        if (_scrollToEnd && _buckets.Count > 0 && _scrollRef.Id != null)
        {
            _scrollToEnd = false;
            // This value is past any content width. The browser clamps scrollLeft to its maximum,
            // so this reaches the right end.
            await JsInterop.SetElementProperty(_scrollRef, "scrollLeft", 999999);
        }
    }

    /// <summary>
    /// Gets the month a bar should be labelled with, if any.
    /// </summary>
    /// <param name="bucket">The bar.</param>
    /// <param name="index">The position of the bar.</param>
    private DateTime? LabelledMonth(HistoryBucket bucket, int index)
    {
        // In a year graph the bar already is a month.
        if (_period is StatisticsPeriod.WeekOfYears or StatisticsPeriod.MonthOfYears)
            return bucket.Start;

        // A day of month graph labels the first of every month only.
        if (_period is StatisticsPeriod.DaysOfMonth)
        {
            // The first bar is labelled even mid-month, so the axis always starts with a month.
            if (bucket.Start.Day == 1 || index == 0) return bucket.Start;

            return null;
        }

        // A week graph labels the day of the week that falls to a new month, if any,
        // and the first bar with its first day.
        if (_period is StatisticsPeriod.DaysOfWeek)
        {
            // Checks the seven days from the bar's start for the first of a month.
            for (int i = 0; i < 7; i++)
            {
                if (bucket.Start.AddDays(i).Day == 1)
                    return bucket.Start.AddDays(i);
            }

            return index == 0 ? bucket.Start : null;
        }

        return null;
    }

    /// <summary>
    /// Gets the label of the month axis for a bar.
    /// </summary>
    /// <param name="bucket">The bar.</param>
    /// <param name="index">The position of the bar.</param>
    private string AxisMonth(HistoryBucket bucket, int index)
    {
        if (_period == StatisticsPeriod.YearMonths)
            return "";

        return LabelledMonth(bucket, index)?.ToString("MMM") ?? "";
    }

    /// <summary>
    /// Gets the label of the year axis for a bar.
    /// </summary>
    /// <param name="bucket">The bar.</param>
    /// <param name="index">The position of the bar.</param>
    private string AxisYear(HistoryBucket bucket, int index)
    {
        if (_period == StatisticsPeriod.YearMonths)
            return bucket.Start.ToString("yyyy");

        DateTime? month = LabelledMonth(bucket, index);

        // The year is shown when the year changes or the graph starts from it.
        if (month is not null && month.Value.Month == 1 || index == 0)
            return month?.ToString("yyyy") ?? "";

        return "";
    }

    private string BucketAriaLabel(HistoryBucket bucket)
    {
        string value = HabitStatistics.Format(Habit, bucket.Value);

        if (bucket.Expected is not null)
        {
            return $"{bucket.Label}: {Loc["Value of target", value, HabitStatistics.Format(Habit, bucket.Expected.Value)]}";
        }

        return $"{bucket.Label}: {value}";
    }
}
