/*
 * Renders a habit's best streaks as rows, each with a start date, a bar whose length is the
 * streak's count relative to the longest streak shown, and an end date. OnParametersSet fills
 * _streaks and _max from Habit.AllStreaks, and BuildRenderTree only reads those two fields, so
 * Blazor's usual call of OnParametersSet before each render keeps the bars in step with the habit.
 * With no streaks, one localized placeholder line takes the place of the bars.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;

namespace OpenHabitTracker.Blazor.Components
{
    /// <summary>
    /// Best streaks of a habit as a list of bars from start to end date, each scaled to the longest one shown.
    /// One page of the statistics carousel.
    /// </summary>
    public class HabitStreaksComponent : ComponentBase
    {
        override protected void BuildRenderTree(RenderTreeBuilder __builder)
        {
            __builder.OpenElement(0, "div");
            __builder.AddAttribute(1, "class", "px-1 border rounded-0");
            __builder.OpenElement(2, "div");
            __builder.AddAttribute(3, "class", "fw-bold");
            __builder.AddContent(4, Loc["Best streaks"]);
            __builder.CloseElement();
            __builder.AddMarkupContent(5, "\n\n    ");
            __builder.OpenElement(6, "div");
            __builder.AddAttribute(7, "class", "py-3");
            // With an empty list _max is 0, so this branch also keeps the width formula below from
            // running without rows.
            if (_streaks.Count == 0)
            {
                __builder.OpenElement(8, "small");
                __builder.AddContent(9, Loc["Nothing to show yet"]);
                __builder.CloseElement();
            }
            else
            {
                foreach (var streak in _streaks)
                {
                    __builder.OpenElement(10, "div");
                    __builder.AddAttribute(11, "class", "d-flex align-items-center gap-1 my-1");
                    // Keying by the streak object lets Blazor match rows by streak rather than by
                    // position when the list is rebuilt.
                    __builder.SetKey(streak);
                    __builder.OpenElement(12, "small");
                    __builder.AddAttribute(13, "class", "text-nowrap");
                    __builder.AddAttribute(14, "style", "width: 5.5rem;");
                    __builder.AddContent(15, streak.From.ToShortDateString());
                    __builder.CloseElement();
                    __builder.AddMarkupContent(16, "\n\n                    ");
                    __builder.OpenElement(17, "div");
                    __builder.AddAttribute(18, "class", "flex-grow-1 bg-body-secondary border position-relative");
                    __builder.AddAttribute(19, "style", "height: 18px;");
                    __builder.OpenElement(20, "div");
                    __builder.AddAttribute(21, "class", "bg-primary");
                    // The ratio is relative to the longest streak shown, not an absolute length.
                    // For example, with _max 8 a streak of 2 gives 0.25, and the longest streak
                    // gives 1. The _max > 0 check avoids dividing by zero when every count is 0.
                    __builder.AddAttribute(22, "style", "width: " + ChartCss.Pct(_max > 0 ? (double)streak.Count / _max : 0) + "%; height: 100%; opacity: 0.55;");
                    __builder.CloseElement();
                    __builder.AddMarkupContent(23, "\n                        ");
                    __builder.OpenElement(24, "small");
                    __builder.AddAttribute(25, "class", "position-absolute top-0 start-0 end-0 text-center text-nowrap");
                    __builder.AddAttribute(26, "style", "font-size: 0.7rem; line-height: 18px;");
                    // Count and unit sit over the bar, absolutely positioned, so the text spans
                    // the full track width whatever the fill width.
                    __builder.AddContent(27, streak.Count);
                    __builder.AddContent(28, " ");
                    // The unit's localization key comes from both the habit's repeat period and
                    // this streak's count.
                    __builder.AddContent(29, Loc[Data.Statistics.HabitStatistics.GetStreakUnitKey(Habit.RepeatPeriod, streak.Count)]);
                    __builder.CloseElement();
                    __builder.CloseElement();
                    __builder.AddMarkupContent(30, "\n\n                    ");
                    __builder.OpenElement(31, "small");
                    __builder.AddAttribute(32, "class", "text-nowrap");
                    __builder.AddAttribute(33, "style", "width: 5.5rem;");
                    __builder.AddContent(34, streak.To.ToShortDateString());
                    __builder.CloseElement();
                    __builder.CloseElement();
                }
            }
            __builder.CloseElement();
            __builder.CloseElement();
        }

        /// <summary>
        /// Upper bound on rows shown; fewer appear when the habit has fewer streaks.
        /// </summary>
        const int _maxRows = 10;

        [Inject]
        IStringLocalizer Loc { get; set; } = default!;

        [EditorRequired, Parameter] public HabitModel Habit { get; set; } = default!;

        List<Streak> _streaks = new List<Streak>();
        /// <summary>
        /// Largest Count among _streaks, used as the 100% reference for every bar.
        /// </summary>
        int _max;

        protected override void OnParametersSet()
        {
            // The first `_maxRows` streaks, the one that started last on top.
            _streaks = Habit.AllStreaks.Take(_maxRows).OrderByDescending(x => x.From).ToList();
            // Enumerable.Max throws on an empty sequence, hence the explicit 0 when no streaks
            // were taken.
            _max = _streaks.Count == 0 ? 0 : _streaks.Max(x => x.Count);
        }
    }
}
