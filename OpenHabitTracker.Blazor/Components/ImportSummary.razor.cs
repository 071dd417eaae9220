/*
 * Renders a preview of a pending import: the format label and filename, a table of found versus
 * new counts for each kind of record, a status note, and Import and Cancel buttons. Rows reads the
 * Found and New tallies of PendingImport and drops kinds whose found count is zero. Clicks go to
 * the parent's OnImport and OnCancel callbacks, and the component itself writes nothing. A
 * settings block wins over the "nothing new" check, both for the note and for showing Import.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.Backup;

namespace OpenHabitTracker.Blazor.Components
{
    // Summarizes a parsed-but-not-yet-saved import so the user can preview what is
    // about to be written and confirm or back out before any data is touched.
    public class ImportSummary : ComponentBase
    {
        /// <summary>
        /// Every visible string, including each row label from Rows, is looked up by its English
        /// text, so a new row label needs a matching resource entry or the standard localizer shows
        /// the key itself.
        /// </summary>
        [Inject] private IStringLocalizer Loc { get; set; } = default!;

        /// <summary>
        /// EditorRequired only gives a build-time warning. The render code reads PendingImport,
        /// Found and New with no null checks, so the parent must always supply a value.
        /// </summary>
        [Parameter, EditorRequired]
        public PendingImport PendingImport { get; set; } = default!;

        [Parameter]
        public EventCallback OnImport { get; set; }

        [Parameter]
        public EventCallback OnCancel { get; set; }

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // Sequence numbers belong to source positions, not output elements, and Blazor diffs
            // by them. They must stay constant and rise in source order, so the loop correctly
            // reuses 25–37 for every row.
            builder.OpenElement(0, "div");
            builder.AddAttribute(1, "class", "m-1");
            // A valueless attribute is rendered as a bare marker on the wrapper div.
            builder.AddAttribute(2, "data-import-summary");

            builder.OpenElement(3, "small");
            builder.AddAttribute(4, "class", "d-block text-break");
            builder.AddContent(5, FormatName(PendingImport.Format));
            builder.AddContent(6, ": ");
            builder.AddContent(7, PendingImport.Filename);
            builder.CloseElement();
            builder.AddMarkupContent(8, "\n\n    ");

            builder.OpenElement(9, "table");
            builder.AddAttribute(10, "class", "table table-sm small my-1");

            builder.OpenElement(11, "thead");
            builder.OpenElement(12, "tr");
            // An empty header cell sits above the column of row labels.
            builder.AddMarkupContent(13, "<th scope=\"col\"></th>\n                ");
            builder.OpenElement(14, "th");
            builder.AddAttribute(15, "scope", "col");
            builder.AddAttribute(16, "class", "text-end");
            builder.AddContent(17, Loc["Found"].Value);
            builder.CloseElement();
            builder.AddMarkupContent(18, "\n                ");
            builder.OpenElement(19, "th");
            builder.AddAttribute(20, "scope", "col");
            builder.AddAttribute(21, "class", "text-end");
            builder.AddContent(22, Loc["New"].Value);
            builder.CloseElement();
            builder.CloseElement();
            builder.CloseElement();
            builder.AddMarkupContent(23, "\n        ");

            builder.OpenElement(24, "tbody");
            // If every found count is zero, Rows yields nothing and the table body is left empty.
            foreach (var (label, found, fresh) in Rows)
            {
                builder.OpenElement(25, "tr");
                builder.OpenElement(26, "th");
                builder.AddAttribute(27, "scope", "row");
                builder.AddAttribute(28, "class", "fw-normal");
                builder.AddContent(29, Loc[label].Value);
                builder.CloseElement();
                builder.AddMarkupContent(30, "\n                    ");
                builder.OpenElement(31, "td");
                builder.AddAttribute(32, "class", "text-end");
                builder.AddContent(33, found);
                builder.CloseElement();
                builder.AddMarkupContent(34, "\n                    ");
                builder.OpenElement(35, "td");
                builder.AddAttribute(36, "class", "text-end");
                builder.AddContent(37, fresh);
                builder.CloseElement();
                builder.CloseElement();
            }
            builder.CloseElement();
            builder.CloseElement();

            // Because of the else-if, a settings import never shows "Nothing new to import.", even
            // when New is empty.
            if (PendingImport.Settings is not null)
            {
                builder.OpenElement(38, "small");
                builder.AddAttribute(39, "class", "d-block");
                builder.AddContent(40, Loc["The settings will be replaced."].Value);
                builder.CloseElement();
            }
            else if (PendingImport.New.IsEmpty)
            {
                builder.OpenElement(41, "small");
                builder.AddAttribute(42, "class", "d-block");
                builder.AddContent(43, Loc["Nothing new to import."].Value);
                builder.CloseElement();
            }

            builder.OpenElement(44, "div");
            builder.AddAttribute(45, "class", "d-flex gap-1 my-1");
            // Import appears only when something would change. With Settings null and New empty,
            // only Cancel is shown.
            if (PendingImport.Settings is not null || !PendingImport.New.IsEmpty)
            {
                builder.OpenElement(46, "button");
                builder.AddAttribute(47, "class", "btn btn-primary");
                // The factory wraps the parent's parameterless callback so it can serve as a mouse
                // handler, and the click arguments are dropped.
                builder.AddAttribute(48, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnImport));
                builder.AddContent(49, Loc["Import"].Value);
                builder.CloseElement();
            }
            builder.OpenElement(50, "button");
            builder.AddAttribute(51, "class", "btn btn-secondary");
            builder.AddAttribute(52, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, OnCancel));
            builder.AddContent(53, Loc["Cancel"].Value);
            builder.CloseElement();
            builder.CloseElement();

            builder.CloseElement();
        }

        /// <summary>
        /// Formats not listed fall back to the enum member's name.
        /// </summary>
        private static string FormatName(ImportFormat format) => format switch
        {
            ImportFormat.Json => "JSON (.json)",
            ImportFormat.Tsv => "TSV (.tsv)",
            ImportFormat.Yaml => "YAML (.yaml)",
            ImportFormat.Markdown => "Markdown (.md)",
            ImportFormat.GoogleKeep => "Google Keep (.zip)",
            ImportFormat.LoopHabitTrackerDatabase => "Loop Habit Tracker (.db)",
            ImportFormat.LoopHabitTrackerBackupZip => "Loop Habit Tracker (.zip)",
            ImportFormat.HabitNow => "HabitNow (.hn)",
            ImportFormat.Habitica => "Habitica (.json)",
            ImportFormat.HabitifyDatabase => "Habitify (.db)",
            _ => format.ToString()
        };

        /// <summary>
        /// Item2 is the Found count, so the filter keeps kinds present in the file even when none
        /// are new. For example, Tasks with found 3 and new 0 still shows as 3 / 0, while Notes
        /// with 0 / 0 is hidden.
        /// </summary>
        private IEnumerable<(string Label, int Found, int New)> Rows
        {
            get
            {
                var found = PendingImport.Found;
                var fresh = PendingImport.New;
                // The order of this array is the order in which rows are displayed.
                var rows = new[]
                {
                    ("Categories", found.Categories, fresh.Categories),
                    ("Notes", found.Notes, fresh.Notes),
                    ("Tasks", found.Tasks, fresh.Tasks),
                    ("Habits", found.Habits, fresh.Habits),
                    ("Items", found.Items, fresh.Items),
                    ("Completions", found.Completions, fresh.Completions),
                };
                return rows.Where(row => row.Item2 > 0);
            }
        }
    }
}
