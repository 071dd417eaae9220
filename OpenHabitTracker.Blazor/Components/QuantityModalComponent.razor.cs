/*
 * Shows a modal that asks for a number and renders nothing while IsVisible is false.
 * OnParametersSetAsync compares IsVisible with its previous value to find the moment the dialog
 * opens or closes. On opening it saves the current focus through IJsInterop, resets the edited
 * value to InitialQuantity and flags a focus step. OnAfterRenderAsync then traps focus inside the
 * dialog and focuses the input, or puts the saved focus back after closing. OK reports the value
 * through OnOK, while Escape and the close button raise OnCancel only when ShowCancel is set. The
 * component never hides itself, so the parent must set IsVisible back to false.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace OpenHabitTracker.Blazor.Components;

public class QuantityModalComponent : ComponentBase
{
    [Inject]
    private IJsInterop JsInterop { get; set; } = default!;

    [Inject]
    private IStringLocalizer Loc { get; set; } = default!;

    [Parameter]
    public bool IsVisible { get; set; }

    [Parameter]
    public bool ShowCancel { get; set; }

    [Parameter] 
    public double InitialQuantity { get; set; } = 1;

    [Parameter]
    public EventCallback<double> OnOK { get; set; }

    [Parameter]
    public EventCallback OnCancel { get; set; }

    /// <summary>
    /// This is the value being edited. It is reset only on opening, so re-renders while the dialog
    /// is open keep what the user typed.
    /// </summary>
    private double _quantity;

    /// <summary>
    /// This holds the last IsVisible seen. It starts false, so parameters that arrive already
    /// visible count as an opening.
    /// </summary>
    private bool _prevIsVisible;

    /// <summary>
    /// This is set when the dialog opens and cleared after render, because the input and the trap
    /// container exist only once rendered.
    /// </summary>
    private bool _needsFocus;

    /// <summary>
    /// This is set when the dialog closes and consumed after the next render to hand focus back to
    /// the saved element.
    /// </summary>
    private bool _needsRestoreFocus;

    /// <summary>
    /// This is captured on each render of the OK button. It refers to a live element only while the
    /// dialog is visible.
    /// </summary>
    private ElementReference _okButtonRef;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsVisible)
        {
            return;
        }

        // The dialog's z-index of 1055 sits above this backdrop's 1050.
        builder.AddMarkupContent(0, "<div class=\"modal-backdrop show\" style=\"z-index: 1050;\"></div>\n    ");

        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "modal show d-block");
        builder.AddAttribute(3, "role", "dialog");
        builder.AddAttribute(4, "aria-modal", "true");
        builder.AddAttribute(5, "aria-labelledby", "quantity-modal-title");
        builder.AddAttribute(6, "style", "z-index: 1055;");
        builder.AddAttribute(7, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));
        // Key presses and clicks inside the modal are kept from reaching handlers on the page
        // behind it.
        builder.AddEventStopPropagationAttribute(8, "onkeydown", true);
        builder.AddEventStopPropagationAttribute(9, "onclick", true);

        builder.OpenElement(10, "div");
        builder.AddAttribute(11, "id", "quantity-modal");
        builder.AddAttribute(12, "class", "modal-dialog modal-sm");
        builder.AddEventStopPropagationAttribute(13, "onclick", true);

        builder.OpenElement(14, "div");
        builder.AddAttribute(15, "class", "modal-content rounded-0");

        builder.OpenElement(16, "div");
        builder.AddAttribute(17, "class", "modal-header");
        builder.OpenElement(18, "h5");
        builder.AddAttribute(19, "id", "quantity-modal-title");
        builder.AddAttribute(20, "class", "modal-title");
        builder.AddContent(21, Loc["Quantity"]);
        builder.CloseElement();
        // The close button exists only when cancelling is allowed.
        if (ShowCancel)
        {
            builder.OpenElement(22, "button");
            builder.AddAttribute(23, "class", "btn-close rounded-0");
            builder.AddAttribute(24, "aria-label", Loc["Cancel"]);
            builder.AddAttribute(25, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnCancel.InvokeAsync()));
            builder.CloseElement();
        }
        builder.CloseElement();

        builder.AddMarkupContent(26, "\n                ");

        builder.OpenElement(27, "div");
        builder.AddAttribute(28, "class", "modal-body");
        Expression<Func<double>> quantityExpression = () => _quantity;
        builder.OpenComponent<InputNumber<double>>(29);
        builder.AddComponentParameter(30, "id", "quantity-modal-input");
        builder.AddComponentParameter(31, "class", "form-control");
        builder.AddComponentParameter(32, "aria-label", Loc["Quantity"]);
        builder.AddComponentParameter(33, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleInputKeyDown));
        builder.AddComponentParameter(34, "Value", _quantity);
        // Edits update only the local field; the parent hears nothing until OK.
        builder.AddComponentParameter(35, "ValueChanged", EventCallback.Factory.Create<double>(this, value => _quantity = value));
        builder.AddComponentParameter(36, "ValueExpression", quantityExpression);
        builder.CloseComponent();
        builder.CloseElement();

        builder.AddMarkupContent(37, "\n                ");

        builder.OpenElement(38, "div");
        builder.AddAttribute(39, "class", "modal-footer");
        builder.OpenElement(40, "button");
        builder.AddAttribute(41, "id", "quantity-modal-ok");
        builder.AddAttribute(42, "class", "btn btn-primary");
        // OK passes the current edited value to the parent.
        builder.AddAttribute(43, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => OnOK.InvokeAsync(_quantity)));
        builder.AddElementReferenceCapture(44, reference => _okButtonRef = reference);
        builder.AddContent(45, Loc["OK"]);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    protected override async Task OnParametersSetAsync()
    {
        if (IsVisible && !_prevIsVisible)
        {
            // The caller's focus is recorded before anything in the dialog takes focus, so
            // RestoreFocus can return to it.
            await JsInterop.SaveFocus();
            _quantity = InitialQuantity;
            _needsFocus = true;
        }
        else if (!IsVisible && _prevIsVisible)
        {
            _needsRestoreFocus = true;
        }
        // This is updated after both comparisons, so the next parameter set detects the following
        // transition.
        _prevIsVisible = IsVisible;
    }

    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        // The else-if means at most one focus action runs per render.
        if (_needsFocus)
        {
            _needsFocus = false;
            // "quantity-modal" is the id of the inner dialog div, so focus is held there before
            // the input inside it is focused.
            await JsInterop.TrapFocus("quantity-modal");
            await JsInterop.FocusElementById("quantity-modal-input");
        }
        else if (_needsRestoreFocus)
        {
            _needsRestoreFocus = false;
            await JsInterop.RestoreFocus();
        }
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        // Without ShowCancel, Escape does nothing and the dialog can only be left through OK.
        if (e.Key == "Escape" && ShowCancel)
        {
            await OnCancel.InvokeAsync();
        }
    }

    private async Task HandleInputKeyDown(KeyboardEventArgs e)
    {
        if (e.Key == "Enter")
        {
            // Enter goes through the OK button itself, focusing and clicking it, so it follows the
            // same path as a mouse click.
            await JsInterop.FocusAndClick(_okButtonRef);
        }
    }
}
