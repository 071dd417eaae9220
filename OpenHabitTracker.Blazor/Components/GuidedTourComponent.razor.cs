/*
 * Code-behind for a guided tour component that keeps one element reference per tour step, moves
 * keyboard focus to the active step's content after every render, and maps arrow, Escape and Enter
 * keys onto the current tour context's navigation calls.
 */
using GTour.Abstractions;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace OpenHabitTracker.Blazor.Components;

public partial class GuidedTourComponent
{

    [Parameter]
    public string TourId { get; set; } = null!;

    [Parameter]
    public TourStep[] TourSteps { get; set; } = null!;

    /// <summary>
    /// Empty until OnInitialized sizes it to TourSteps, one slot per step, so a step index
    /// addresses its content element.
    /// </summary>
    private ElementReference[] _contentRefs = System.Array.Empty<ElementReference>();

    private IGTourStep? _currentContext;
    private bool _isLastStep;
    /// <summary>
    /// -1 means no active step, and OnAfterRenderAsync then focuses nothing.
    /// </summary>
    private int _activeStepIndex = -1;

    protected override void OnInitialized()
    {
        _contentRefs = new ElementReference[TourSteps.Length];
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (_activeStepIndex >= 0)
        {
            await JsInterop.FocusElement(_contentRefs[_activeStepIndex]);
        }
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            // Forward keys stop at the last step, where Enter completes the tour instead; on
            // earlier steps Enter does nothing.
            case "ArrowRight" or "ArrowDown":
                if (_isLastStep)
                    break;
                await _currentContext!.NextStep();
                break;
            case "ArrowLeft" or "ArrowUp":
                await _currentContext!.PreviousStep();
                break;
            case "Escape":
                await _currentContext!.CancelTour();
                break;
            case "Enter":
                if (_isLastStep)
                    await _currentContext!.CompleteTour();
                break;
        }
    }

    [Inject]
    private IJsInterop JsInterop { get; set; } = null!;

    [Inject]
    private IStringLocalizer<GuidedTourComponent> Loc { get; set; } = null!;

}
