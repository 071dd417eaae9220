/*
 * Renders a weekly statistics panel for habits, showing how many were done this week and how their
 * ratios split into on track, due soon and overdue. OnInitializedAsync loads every habit's
 * completion times once and sets _loaded, and BuildRenderTree draws nothing until then.
 * GetHabitGroups chooses between one ungrouped list and per-category groups filtered by the client
 * settings. For each group, GetCompletionColor picks the text color of the done count, and
 * IsComplete decides whether a category counts toward the header's "categories complete" tally.
 */
using OpenHabitTracker.App;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;
using OpenHabitTracker.Query;
using OpenHabitTracker.Services;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;

namespace OpenHabitTracker.Blazor.Components
{
    public class HabitsStatisticsComponent : ComponentBase
    {
        /// <summary>
        /// Neither parameter value is read here; a new value arriving still sets parameters, and
        /// that re-renders the panel with fresh counts.
        /// </summary>
        [CascadingParameter(Name = "StateChanged")]
        public bool StateChanged { get; set; }

        [Parameter]
        public bool PageStateChanged { get; set; }

        [Inject]
        private IStringLocalizer Loc { get; set; }

        [Inject]
        private ClientState ClientState { get; set; }

        [Inject]
        private ISearchFilterService SearchFilterService { get; set; }

        [Inject]
        private ICategoryService CategoryService { get; set; }

        [Inject]
        private IHabitService HabitService { get; set; }

        /// <summary>
        /// The first render happens while LoadAllTimesDone is still awaited, so this flag keeps the
        /// panel empty until times are available.
        /// </summary>
        private bool _loaded = false;

        protected override async Task OnInitializedAsync()
        {
            // Once this await finishes and the method returns, Blazor renders again, this time
            // with _loaded true.
            await HabitService.LoadAllTimesDone();
            _loaded = true;
        }

        /// <summary>
        /// Each sequence number is a fixed literal tied to its position in the source, not to the
        /// loop iteration, so the diffing algorithm can match elements between renders; keep each
        /// one constant and unique when editing.
        /// </summary>
        protected override void BuildRenderTree(Microsoft.AspNetCore.Components.Rendering.RenderTreeBuilder __builder)
        {
            if (_loaded && HabitService.Habits != null)
            {
                var weekStart = CalendarParams.GetFirstDayOfWeek(ClientState.Settings.FirstDayOfWeek, DateTime.Today);
                // weekEnd is exclusive, while the header shows weekStart plus six days as the
                // inclusive last day; for a week starting on the 3rd, times before the 10th count
                // and the label ends on the 9th.
                var weekEnd = weekStart.AddDays(7);
                var groups = GetHabitGroups();
                var totalHabits = groups.Sum(g => g.Item2.Count);

                // When no group holds a habit, the whole panel, including the week header, is
                // omitted.
                if (totalHabits > 0)
                {
                    __builder.OpenElement(0, "div");
                    __builder.AddAttribute(1, "class", "p-2");
                    __builder.OpenElement(2, "p");
                    __builder.AddAttribute(3, "class", "fw-bold mb-1");
                    __builder.AddContent(4, Loc["This week"]);
                    __builder.AddContent(5, " (");
                    __builder.AddContent(6, weekStart.ToShortDateString());
                    __builder.AddMarkupContent(7, " – ");
                    __builder.AddContent(8, weekStart.AddDays(6).ToShortDateString());
                    __builder.AddContent(9, ")");
                    __builder.CloseElement();

                    if (ClientState.Settings.ShowGroupedByCategory)
                    {
                        // The uncategorized group has a null category, so it is left out of both
                        // the total and the complete count.
                        var categoryCount = groups.Count(g => g.Item1 != null);
                        var categoriesComplete = groups.Count(g => g.Item1 != null && IsComplete(g.Item2, g.Item1.CompletionRule, weekStart, weekEnd));
                        __builder.OpenElement(10, "p");
                        __builder.AddAttribute(11, "class", "mb-2");
                        __builder.AddContent(12, Loc["Categories complete", categoriesComplete, categoryCount]);
                        __builder.CloseElement();
                    }

                    foreach (var (category, habits) in groups)
                    {
                        // A habit counts as done when at least one of its times started inside the
                        // week; a null TimesDone list counts as not done.
                        var doneThisWeek = habits.Count(h =>
                            h.TimesDone?.Any(t => t.StartedAt >= weekStart && t.StartedAt < weekEnd) == true);
                        // The uncategorized group has no rule of its own, so it is judged as if
                        // every habit must be done.
                        var completionColor = GetCompletionColor(category?.CompletionRule ?? CompletionRule.AllHabits, doneThisWeek, habits.Count);

                        // The three counts use disjoint ratio bands: below 80 is on track, 80 up
                        // to but not including 100 is due soon, and 100 or more is overdue, so a
                        // ratio of 95 lands in due soon.
                        var onTrack = habits.Count(h => h.GetRatio(ClientState.Settings.SelectedRatio) < 80);
                        var dueSoon = habits.Count(h => { var r = h.GetRatio(ClientState.Settings.SelectedRatio); return r >= 80 && r < 100; });
                        var overdue = habits.Count(h => h.GetRatio(ClientState.Settings.SelectedRatio) >= 100);
                        // Max over nullable values skips nulls and yields null when no habit has a
                        // last time, which hides the line below.
                        var lastDone = habits.Max(h => h.LastTimeDoneAt);

                        __builder.OpenElement(13, "div");
                        __builder.AddAttribute(14, "class", ClientState.Settings.ShowGroupedByCategory ? "mb-3" : "");

                        if (ClientState.Settings.ShowGroupedByCategory)
                        {
                            __builder.OpenElement(15, "small");
                            __builder.AddAttribute(16, "class", "fw-semibold d-block");
                            __builder.AddContent(17, category?.Title ?? Loc["Uncategorized"]);
                            __builder.CloseElement();
                        }

                        __builder.OpenElement(18, "p");
                        __builder.AddAttribute(19, "class", "mb-1 text-" + completionColor);
                        __builder.AddContent(20, Loc["Done out of total", doneThisWeek, habits.Count]);
                        __builder.CloseElement();
                        __builder.AddMarkupContent(21, "\n                ");

                        __builder.OpenElement(22, "div");
                        __builder.AddAttribute(23, "class", "d-flex gap-2 mb-2");

                        __builder.OpenElement(24, "span");
                        __builder.AddAttribute(25, "class", "badge bg-success-subtle text-success-emphasis");
                        __builder.AddContent(26, onTrack);
                        __builder.AddContent(27, " ");
                        __builder.AddContent(28, Loc["on track"]);
                        __builder.CloseElement();

                        __builder.AddMarkupContent(29, "\n                    ");
                        __builder.OpenElement(30, "span");
                        __builder.AddAttribute(31, "class", "badge bg-warning-subtle text-warning-emphasis");
                        __builder.AddContent(32, dueSoon);
                        __builder.AddContent(33, " ");
                        __builder.AddContent(34, Loc["due soon"]);
                        __builder.CloseElement();

                        __builder.AddMarkupContent(35, "\n                    ");
                        __builder.OpenElement(36, "span");
                        __builder.AddAttribute(37, "class", "badge bg-danger-subtle text-danger-emphasis");
                        __builder.AddContent(38, overdue);
                        __builder.AddContent(39, " ");
                        __builder.AddContent(40, Loc["overdue"]);
                        __builder.CloseElement();

                        __builder.CloseElement();

                        if (lastDone.HasValue)
                        {
                            __builder.OpenElement(41, "p");
                            __builder.AddAttribute(42, "class", "mb-0");
                            __builder.AddContent(43, Loc["Last done"]);
                            __builder.AddContent(44, ": ");
                            __builder.AddContent(45, lastDone.Value.ToShortDateString());
                            __builder.AddContent(46, " ");
                            __builder.AddContent(47, lastDone.Value.ToShortTimeString());
                            __builder.CloseElement();
                        }

                        __builder.CloseElement();
                    }
                    __builder.CloseElement();
                }
            }
        }

        /// <summary>
        /// Without category grouping, or before categories are loaded, it returns a single group
        /// with a null category that holds every habit from the habit service. Otherwise it returns
        /// only categories with at least one habit left after the search filters, followed by an
        /// uncategorized group when one exists.
        /// </summary>
        private List<(CategoryModel?, List<HabitModel>)> GetHabitGroups()
        {
            if (!ClientState.Settings.ShowGroupedByCategory || CategoryService.Categories == null)
            {
                return new() { (null, HabitService.GetHabits().ToList()) };
            }

            var result = new List<(CategoryModel?, List<HabitModel>)>();
            var queryParams = SearchFilterService.GetQueryParameters(ClientState.Settings);

            foreach (var category in CategoryService.Categories)
            {
                // In IncludedInResults mode, hidden categories are skipped. In OnlyVisible or
                // OnlyInFocus mode, only the selected category is kept, and every category is kept
                // when none is selected.
                if (ClientState.Settings.CategoryFilterDisplay == FilterDisplay.IncludedInResults)
                {
                    if (ClientState.Settings.HiddenCategoryIds.Contains(category.Id))
                        continue;
                }
                else if ((ClientState.Settings.CategoryFilterDisplay == FilterDisplay.OnlyVisible ||
                          ClientState.Settings.CategoryFilterDisplay == FilterDisplay.OnlyInFocus) &&
                         ClientState.Settings.SelectedCategoryId != null &&
                         ClientState.Settings.SelectedCategoryId != category.Id)
                {
                    continue;
                }

                var habits = category.Habits.FilterHabits(queryParams).ToList();
                if (habits.Count > 0)
                    result.Add((category, habits));
            }

            // Uncategorized habits are those with CategoryId 0. They go through the same query
            // filters, are added last, and are not affected by the category filter settings.
            var uncategorized = ClientState.Habits.Values.Where(x => x.CategoryId == 0).FilterHabits(queryParams).ToList();
            if (uncategorized.Count > 0)
                result.Add((null, uncategorized));

            return result;
        }

        /// <summary>
        /// Under AllHabits, 5 of 5 done gives success, 3 of 5 gives warning and 0 gives danger;
        /// under any other rule, a single done habit is enough for success.
        /// </summary>
        private string GetCompletionColor(CompletionRule rule, int doneThisWeek, int total)
        {
            if (rule == CompletionRule.AllHabits)
            {
                if (doneThisWeek == total) return "success";
                if (doneThisWeek > 0) return "warning";
                return "danger";
            }
            return doneThisWeek > 0 ? "success" : "danger";
        }

        /// <summary>
        /// AllHabits needs every habit in the group done this week, and any other rule needs only
        /// one. The groups passed in are never empty, so All cannot succeed on an empty list here.
        /// </summary>
        private bool IsComplete(List<HabitModel> habits, CompletionRule rule, DateTime weekStart, DateTime weekEnd)
        {
            if (rule == CompletionRule.AllHabits)
                return habits.All(h => h.TimesDone?.Any(t => t.StartedAt >= weekStart && t.StartedAt < weekEnd) == true);
            return habits.Any(h => h.TimesDone?.Any(t => t.StartedAt >= weekStart && t.StartedAt < weekEnd) == true);
        }
    }
}
