using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.App;
using OpenHabitTracker.Data.Models;
using OpenHabitTracker.Data.Statistics;

namespace OpenHabitTracker.Blazor.Components;

/// <summary>
/// Shows when a habit is completed, as a seasonal heat map with days of week in the rows
/// and months in the columns.
/// </summary>
public partial class HabitFrequencyComponent : ComponentBase
{
    /// <summary>
    /// The habit to show the frequency of.
    /// </summary>
    [EditorRequired]
    [Parameter]
    public HabitModel Habit { get; set; } = null!;

    [Inject]
    private IStringLocalizer Loc { get; set; } = null!;

    [Inject]
    private ClientState ClientState { get; set; } = null!;

    /// <summary>
    /// Day of week abbreviations that <see cref="IStringLocalizer"/> can find correct
    /// translation for using indexes of the array. Week starts from sunday.
    /// </summary>
    private readonly string[] _days = ["Su", "Mo", "Tu", "We", "Th", "Fr", "Sa"];

    private List<FrequencyCell> _cells = [];
    private List<DateTime> _months = [];
    private const double _maxDot = 18.0;
    private double _max;

    protected override void OnParametersSet()
    {
        _cells = HabitStatistics.GetFrequency(
            Habit, ClientState.Settings.FirstDayOfWeek, DateTime.Now
        );
        _months = _cells.Select(x => x.Month).Distinct().ToList();
        // Max throws on an empty list, so no cells means a maximum of 0.
        _max = _cells.Count == 0 ? 0 : _cells.Max(x => x.Value);
    }

    /// <summary>
    /// Gets the value of a frequency cell.
    /// </summary>
    /// <param name="month">First day of the month.</param>
    /// <param name="dayOfWeek">Day of week.</param>
    private double Value(DateTime month, DayOfWeek dayOfWeek)
    {
        return _cells.FirstOrDefault(x => x.Month == month && x.DayOfWeek == dayOfWeek)?.Value ?? 0;
    }

    /// <summary>
    /// Gets the diameter of the dot, in pixels.
    /// </summary>
    /// <param name="value">Completed value of the cell.</param>
    private double Size(double value)
    {
        // No dot for zero or negative values, and no division by a zero maximum.
        if (value <= 0 || _max <= 0) return 0;

        // The square root makes the dot's area, not its diameter, follow the value, and any done
        // value gets at least 4 px. Example: a quarter of the maximum gives 18 × 0.5 = 9 px.
        return Math.Max(4, _maxDot * Math.Sqrt(value / _max));
    }
}
