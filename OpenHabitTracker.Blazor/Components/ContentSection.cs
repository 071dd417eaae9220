using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Localization;
using OpenHabitTracker.App;
using OpenHabitTracker.Data.Models;
using OpenHabitTracker.Query;
using OpenHabitTracker.Services;

namespace OpenHabitTracker.Blazor.Components;

/// <summary>What the Notes, Tasks and Habits sections share: the list, the selection and the edits.</summary>
public abstract class ContentSection<T> : ComponentBase where T : ContentModel
{
    [Inject] protected ClientState ClientState { get; set; } = default!;

    [Inject] protected ISearchFilterService SearchFilterService { get; set; } = default!;

    [Inject] protected IStringLocalizer Loc { get; set; } = default!;

    [Parameter] public bool IsEmbedded { get; set; }

    [Parameter] public EventCallback OnIsCollapsedChanged { get; set; }

    /// <summary>Changes whenever any section collapses, so every section renders again.</summary>
    [Parameter] public bool IsCollapsedChanged { get; set; }

    [CascadingParameter(Name = "StateChanged")] public bool StateChanged { get; set; }

    protected bool IsCollapsed { get; set; }

    /// <summary>Flipped on every change made in this section, for the components that follow them.</summary>
    protected bool PageStateChanged { get; set; }

    protected T? Selected { get; set; }

    protected abstract IEnumerable<T> All { get; }

    protected abstract T Create();

    /// <summary>The filtered and sorted items, under their categories when grouped, uncategorized last.</summary>
    protected List<(CategoryModel? Category, List<T> Items)> Groups()
    {
        var items = All.Filter(SearchFilterService.GetQueryParameters(ClientState.Settings)).ToList();
        if (!ClientState.Settings.ShowGroupedByCategory)
        {
            return [(null, items)];
        }

        var groups = ClientState.Categories.Values.OrderBy(x => x.Title)
            .Select(category => ((CategoryModel?)category, items.Where(x => x.CategoryId == category.Id).ToList()))
            .Append((null, items.Where(x => !ClientState.Categories.ContainsKey(x.CategoryId)).ToList()));
        return groups.Where(x => x.Item2.Count > 0).ToList();
    }

    protected async Task ToggleCollapsed()
    {
        IsCollapsed = !IsCollapsed;
        await OnIsCollapsedChanged.InvokeAsync();
    }

    /// <summary>aria-expanded takes the words true and false.</summary>
    protected string Expanded(T item) => Selected == item ? "true" : "false";

    protected void Select(T item) => Selected = Selected == item ? null : item;

    protected void Add()
    {
        var item = Create();
        item.CategoryId = ClientState.Settings.SelectedCategoryId ?? 0;
        ClientState.Add(item);
        Selected = item;
        Saved();
    }

    protected void Save(T item)
    {
        item.UpdatedAt = DateTime.Now;
        Saved();
    }

    protected void SetCategory(T item, long categoryId)
    {
        ClientState.SetCategory(item, categoryId);
        Saved();
    }

    /// <summary>Moves the item to the trash.</summary>
    protected void Delete(T item)
    {
        item.DeletedAt = DateTime.Now;
        Selected = null;
        Saved();
    }

    protected void Saved()
    {
        ClientState.Save();
        PageStateChanged = !PageStateChanged;
    }
}
