using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.App;
using OpenHabitTracker.Data.Models;
using OpenHabitTracker.Data.Statistics;

namespace OpenHabitTracker.Blazor.Components
{
    /// <summary>
    /// How far the habit is towards its target in each period - today, week, month, quarter, year - as a
    /// stacked bar: the first part shows what is reached of what is asked so far, the second what lies ahead of
    /// it. One page of the statistics carousel. A row with no target only shows the period's value.
    /// </summary>
    public class HabitTargetComponent : ComponentBase
    {
        /// <summary>
        /// Same rule as every render tree: literal sequence numbers, unique and constant per source
        /// position.
        /// </summary>
        override protected void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "px-1 border rounded-0");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "fw-bold");
            __builder.AddContent(4, Loc["Target"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(5, "\n\n    ");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "py-3");
            foreach (var row in _rows)
            {
                __builder.OpenElement(8, "div");
                __builder.AddAttribute(9, "class", "d-flex align-items-center gap-2 my-1");
                __builder.OpenElement(10, "small");
                __builder.AddAttribute(11, "class", "text-nowrap");
                __builder.AddAttribute(12, "style", "width: 4.5rem;");
                __builder.AddContent(13, Loc[PeriodLabel(row.Period)]);
                __builder.CloseElement();
                // A row without a target gets no bar and no spoken label.
                if (!row.Target.HasValue)
                {
                    __builder.OpenElement(14, "small");
                    __builder.AddAttribute(15, "class", "flex-grow-1");
                    __builder.AddContent(16, Data.Statistics.HabitStatistics.Format(Habit, row.Actual));
                    __builder.CloseElement();
                }
                else
                {
                    __builder.OpenElement(17, "div");
                    __builder.AddAttribute(18, "class", "d-flex flex-grow-1 bg-body-secondary border position-relative");
                    __builder.AddAttribute(19, "style", "height: 20px;");
                    __builder.AddAttribute(20, "role", "img");
                    // With role img, readers announce this label instead of the inner bars and
                    // text. The label reads Target.Value, so it is built only in this branch,
                    // where a target exists.
                    __builder.AddAttribute(21, "aria-label", RowAriaLabel(row));
                    __builder.OpenElement(22, "div");
                    __builder.AddAttribute(23, "class", "bg-primary");
                    __builder.AddAttribute(24, "style", "width: " + ChartCss.Pct(Reached(row)) + "%; opacity: 0.55;");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(25, "\n                        ");
                    __builder.OpenElement(26, "div");
                    __builder.AddAttribute(27, "class", "bg-success");
                    __builder.AddAttribute(28, "style", "width: " + ChartCss.Pct(Ahead(row)) + "%; opacity: 0.55;");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(29, "\n\n                        ");
                    __builder.OpenElement(30, "small");
                    __builder.AddAttribute(31, "class", "position-absolute top-0 start-0 end-0 text-center text-nowrap");
                    __builder.AddAttribute(32, "style", "font-size: 0.75rem; line-height: 20px;");
                    // One localized format, with the value as first argument and the target as
                    // second.
                    __builder.AddContent(33, Loc["Value of target", Data.Statistics.HabitStatistics.Format(Habit, row.Actual), Data.Statistics.HabitStatistics.Format(Habit, row.Target.Value)]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
                __builder.CloseElement();
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

        [Inject]
        IStringLocalizer Loc { get; set; } = default!;

        [Inject]
        ClientState ClientState { get; set; } = default!;

        [EditorRequired, Parameter] public HabitModel Habit { get; set; } = default!;

        List<TargetRow> _rows = new List<TargetRow>();

        /// <summary>
        /// Rows depend on the current local time and the first-day-of-week setting. They are
        /// rebuilt each time parameters are set.
        /// </summary>
        protected override void OnParametersSet()
            => _rows = HabitStatistics.GetTargetRows(Habit, ClientState.Settings.FirstDayOfWeek, DateTime.Now);

        // The whole bar is the target, or the value reached where that goes past it. Up to what is asked so far
        // the bar is primary, beyond that success. A row spanning at least two target periods asks for the pace
        // so far; otherwise it asks for the whole target.
        bool ShowsPace(TargetRow row) => row.Periods >= 2.0;
        /// <summary>
        /// Fraction 0.6 with Pace 0.5 over at least two periods gives Reached 0.5 and Ahead 0.1.
        /// Asking the whole target instead gives Reached 0.6 and Ahead 0, with the rest left as
        /// empty track.
        /// </summary>
        double Asked(TargetRow row) => ShowsPace(row) ? row.Pace : 1.0;

        /// <summary>
        /// Never below 1, so the two parts together fill at most the whole track. Past the target,
        /// Fraction 1.5 with Asked 1 gives Reached 1/1.5 ≈ 0.67 and Ahead 0.5/1.5 ≈ 0.33, together
        /// the full bar.
        /// </summary>
        double Scale(TargetRow row) => Math.Max(1, row.Fraction);
        double Reached(TargetRow row) => Math.Min(row.Fraction, Asked(row)) / Scale(row);
        /// <summary>
        /// Zero until the fraction passes what is asked.
        /// </summary>
        double Ahead(TargetRow row) => Math.Max(0, row.Fraction - Asked(row)) / Scale(row);

        string PeriodLabel(StatisticsPeriod period) => period switch
        {
            StatisticsPeriod.Today => "Today",
            StatisticsPeriod.Week => "Week",
            StatisticsPeriod.Month => "Month",
            StatisticsPeriod.Quarter => "Quarter",
            StatisticsPeriod.Year => "Year",
            _ => ""
        };

        // Read out for the bar: the period, then the value against the target.
        string RowAriaLabel(TargetRow row)
            => Loc[PeriodLabel(row.Period)] + ": "
            + Loc["Value of target", Data.Statistics.HabitStatistics.Format(Habit, row.Actual),
                Data.Statistics.HabitStatistics.Format(Habit, row.Target!.Value)];
    }
}
