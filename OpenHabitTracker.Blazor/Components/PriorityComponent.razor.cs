/*
 * Renders a drop-down that edits the priority of the given ContentModel and shows nothing while
 * Model is null. Options run from the highest Priority value down, each labelled by
 * IPriorityService. Picking one writes the value straight into Model.Priority and then raises
 * OnChange, so the parent reacts after the model has already changed.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.Data;
using OpenHabitTracker.Data.Models;
using OpenHabitTracker.Services;
using System.Linq.Expressions;

namespace OpenHabitTracker.Blazor.Components;

public class PriorityComponent : ComponentBase
{
    [Inject]
    private IStringLocalizer Loc { get; set; } = default!;

    [Inject]
    private IPriorityService PriorityService { get; set; } = default!;

    [EditorRequired]
    [Parameter]
    public ContentModel Model { get; set; } = default!;

    [Parameter]
    public EventCallback OnChange { get; set; }

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (Model == null)
        {
            return;
        }

        // InputSelect, as an InputBase, throws if ValueExpression is not supplied, so this lambda
        // names the bound property for it.
        Expression<Func<Priority>> valueExpression = () => Model.Priority;

        builder.OpenComponent<InputSelect<Priority>>(0);
        // The model's Color string is appended as an extra CSS class, so the select takes on that
        // color.
        builder.AddComponentParameter(1, "class", "form-select flex-grow-0 w-auto " + Model.Color);
        builder.AddComponentParameter(2, "aria-label", Loc["Priority"]);
        builder.AddComponentParameter(3, "Value", Model.Priority);
        builder.AddComponentParameter(4, "ValueExpression", valueExpression);
        builder.AddComponentParameter(5, "ValueChanged", EventCallback.Factory.Create<Priority>(this, SavePriority));
        builder.AddAttribute(6, "ChildContent", (RenderFragment)(options =>
        {
            // OrderDescending lists higher enum values first; the same sequence numbers 7–9 are
            // reused on each pass, which Blazor allows inside a loop.
            foreach (Priority priority in Enum.GetValues<Priority>().OrderDescending())
            {
                options.OpenElement(7, "option");
                options.AddAttribute(8, "value", priority);
                options.AddContent(9, PriorityService.GetPriorityTitle(priority));
                options.CloseElement();
            }
        }));
        builder.CloseComponent();
    }

    private async Task SavePriority(Priority priority)
    {
        if (Model == null)
        {
            return;
        }
        // The model is changed before OnChange runs, so the parent's handler already sees the new
        // priority.
        Model.Priority = priority;
        await OnChange.InvokeAsync();
        return;
    }
}
