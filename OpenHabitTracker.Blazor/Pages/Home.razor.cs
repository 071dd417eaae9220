/*
 * Renders the root page: it sets the page title, then embeds the Notes, Tasks and Habits
 * components in that order, each marked as embedded. Whenever any of them reports a collapse
 * change, one shared flag is flipped, and the new value is passed to all three on the next render.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace OpenHabitTracker.Blazor.Pages;

[Route("/")]
public class Home : ComponentBase
{
    private bool _isCollapsedChanged;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenComponent<PageTitle>(0);
        builder.AddAttribute(1, "ChildContent", (RenderFragment)(title => title.AddContent(2, "OpenHabitTracker")));
        builder.CloseComponent();

        AddEmbeddedSection<Notes>(builder, 3);
        AddEmbeddedSection<Tasks>(builder, 4);
        AddEmbeddedSection<Habits>(builder, 5);
    }

    private void AddEmbeddedSection<TComponent>(RenderTreeBuilder builder, int sequence) where TComponent : IComponent
    {
        // The region gives each embedded component its own sequence scope, so the 0–3 numbers
        // below do not clash across the three calls.
        builder.OpenRegion(sequence);
        builder.OpenComponent<TComponent>(0);
        builder.AddComponentParameter(1, "IsEmbedded", true);
        builder.AddComponentParameter(2, "OnIsCollapsedChanged", EventCallback.Factory.Create(this, OnIsCollapsedChanged));
        // Passing the flipped flag changes this parameter's value, so each embedded component
        // receives a new value after any one of them collapses.
        builder.AddComponentParameter(3, "IsCollapsedChanged", _isCollapsedChanged);
        builder.CloseComponent();
        builder.CloseRegion();
    }

    private void OnIsCollapsedChanged() 
        => _isCollapsedChanged = !_isCollapsedChanged;

}
