/*
 * Renders a vertical menu of buttons that can be driven by the keyboard. A click records the
 * item's index as focused and reports the chosen component type to the parent through the bound
 * DynamicComponentType parameter. OnInitialized decides whether a Sync/Account item appears, which
 * puts About at index 6 or 5, and sizes the element-reference array to match. Each render stores
 * the button references in that array, and the arrow, Home and End keys move a roving tabindex and
 * focus through JS interop.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.Extensions.Localization;

namespace OpenHabitTracker.Blazor.Pages;

public class Menu : ComponentBase
{
    [Parameter] public Type DynamicComponentType { get; set; }
    [Parameter] public EventCallback<Type> DynamicComponentTypeChanged { get; set; }
    [Parameter] public Dimensions WindowDimensions { get; set; }
    
    [Inject] private IAuthFragment AuthFragment { get; set; } = default!;

    [Inject] private IJsInterop JsInterop { get; set; } = default!;

    [Inject] private IStringLocalizer Loc { get; set; } = default!;

    /// <summary>
    /// Set once in OnInitialized, and it controls whether the Sync/Account item exists.
    /// </summary>
    private bool _hasSync;
    private int _aboutIndex;
    /// <summary>
    /// Index of the single item with tabindex 0; it is updated by both key navigation and clicks.
    /// </summary>
    private int _focusedIndex;
    /// <summary>
    /// Indexed by menu position; its length equals the number of rendered items.
    /// </summary>
    private ElementReference[] _items = [];

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "div");
        builder.OpenElement(1, "div");
        builder.AddAttribute(2, "class", "my-1");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "list-group");
        builder.AddAttribute(5, "role", "menu");
        // Attached to the container, so key presses from whichever button has focus bubble up
        // here.
        builder.AddAttribute(6, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, HandleKeyDown));

        AddMenuItem<Trash>(builder, 7, 0, "bi-trash", "Trash");
        AddMenuItem<Search>(builder, 8, 1, "bi-search", "Search, Filter, Sort");
        AddMenuItem<Settings>(builder, 9, 2, "bi-gear", "Settings");
        AddMenuItem<Categories>(builder, 10, 3, "bi-tag", "Categories");
        AddMenuItem<Data>(builder, 11, 4, "bi-database", "Data");
        if (_hasSync)
        {
            // The same slot shows either Sync or Account depending on IsAuthAvailable, and its
            // index stays 5 in both cases.
            AddMenuItem<Sync>(builder, 12, 5,
                AuthFragment.IsAuthAvailable ? "bi-globe" : "bi-person",
                AuthFragment.IsAuthAvailable ? "Sync" : "Account");
        }
        // About takes the last index, so it always fills the final slot of _items.
        AddMenuItem<About>(builder, 13, _aboutIndex, "bi-info-circle", "About");

        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }

    private void AddMenuItem<T>(RenderTreeBuilder builder, int sequence, int index, string icon, string label)
    {
        builder.OpenRegion(sequence);
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "class", "list-group-item list-group-item-action");
        builder.AddAttribute(2, "role", "menuitem");
        // Only the focused item is in the tab order; all others get -1, so Tab enters the menu at
        // the last focused item.
        builder.AddAttribute(3, "tabindex", _focusedIndex == index ? 0 : -1);
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, () => SelectComponentAt<T>(index)));
        // Writes into the array sized in OnInitialized, so index must be below _aboutIndex + 1.
        builder.AddElementReferenceCapture(5, element => _items[index] = element);
        builder.OpenElement(6, "i");
        builder.AddAttribute(7, "class", "bi " + icon);
        builder.AddAttribute(8, "aria-hidden", "true");
        builder.CloseElement();
        builder.AddContent(9, " ");
        builder.AddContent(10, Loc[label]);
        builder.CloseElement();
        builder.CloseRegion();
    }

    protected override void OnInitialized()
    {
        // With neither flag set there are 6 items (indices 0–5); with either flag there are 7
        // (indices 0–6).
        _hasSync = AuthFragment.IsAuthAvailable || AuthFragment.IsAccountAvailable;
        _aboutIndex = _hasSync ? 6 : 5;
        _items = new ElementReference[_aboutIndex + 1];
    }

    private async Task HandleKeyDown(KeyboardEventArgs e)
    {
        switch (e.Key)
        {
            case "ArrowDown":
            case "ArrowRight":
                // Wraps forward: with 7 items, index 6 becomes (6 + 1) % 7 = 0.
                _focusedIndex = (_focusedIndex + 1) % _items.Length;
                await JsInterop.FocusElement(_items[_focusedIndex]);
            break;
            case "ArrowUp":
            case "ArrowLeft":
                // Adding Length first keeps the result non-negative: with 7 items, index 0 becomes
                // (0 - 1 + 7) % 7 = 6.
                _focusedIndex = (_focusedIndex - 1 + _items.Length) % _items.Length;
                await JsInterop.FocusElement(_items[_focusedIndex]);
            break;
            case "Home":
                _focusedIndex = 0;
                await JsInterop.FocusElement(_items[0]);
                break;
            case "End":
                _focusedIndex = _items.Length - 1;
                await JsInterop.FocusElement(_items[^1]);
                break;
        }
    }
    
    private async Task SelectComponentAt<T>(int index)
    {
        _focusedIndex = index;
        await SelectComponent<T>();
    }

    private async Task SelectComponent<T>()
    {
        // The local value is set first, then the callback sends the same type to the parent's
        // binding.
        DynamicComponentType = typeof(T);
        await DynamicComponentTypeChanged.InvokeAsync(DynamicComponentType);
    }
}
