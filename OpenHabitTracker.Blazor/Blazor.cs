using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Localization;
using Microsoft.JSInterop;
using OpenHabitTracker.App;
using OpenHabitTracker.Services;

namespace OpenHabitTracker.Blazor;

/// <summary>The browser calls the components need, over the library's script interop.js.</summary>
public interface IJsInterop
{
    ValueTask FocusElement(ElementReference element);

    ValueTask FocusElementById(string id);

    ValueTask FocusAndClick(ElementReference element);

    ValueTask SaveFocus();

    ValueTask RestoreFocus();

    /// <summary>Keeps Tab and Shift+Tab inside the element with this id.</summary>
    ValueTask TrapFocus(string id);

    ValueTask SetElementProperty(ElementReference element, string property, object value);
}

public class JsInterop(IJSRuntime js) : IJsInterop
{
    public ValueTask FocusElement(ElementReference element) => js.InvokeVoidAsync("ohtInterop.focusElement", element);

    public ValueTask FocusElementById(string id) => js.InvokeVoidAsync("ohtInterop.focusElementById", id);

    public ValueTask FocusAndClick(ElementReference element) => js.InvokeVoidAsync("ohtInterop.focusAndClick", element);

    public ValueTask SaveFocus() => js.InvokeVoidAsync("ohtInterop.saveFocus");

    public ValueTask RestoreFocus() => js.InvokeVoidAsync("ohtInterop.restoreFocus");

    public ValueTask TrapFocus(string id) => js.InvokeVoidAsync("ohtInterop.trapFocus", id);

    public ValueTask SetElementProperty(ElementReference element, string property, object value)
        => js.InvokeVoidAsync("ohtInterop.setElementProperty", element, property, value);
}

/// <summary>What the host offers: sync with a server, or an account of its own.</summary>
public interface IAuthFragment
{
    bool IsAuthAvailable { get; }

    bool IsAccountAvailable { get; }
}

public interface IAccountService
{
    /// <summary>Whether this session has logged in and not out, even where its account has since ended the session.</summary>
    bool IsLoggedIn { get; }

    /// <summary>The logged-in account, or null when there is none or its session is no longer valid.</summary>
    Task<OpenHabitTracker.Dto.AccountResponse?> GetAccount();

    Task<IReadOnlyList<string>> LogIn(string username, string password);

    Task LogOut();

    Task<IReadOnlyList<string>> ChangePassword(string currentPassword, string newPassword);

    Task<IReadOnlyList<OpenHabitTracker.Dto.AccountResponse>> GetAccounts();

    Task<IReadOnlyList<string>> CreateAccount(string username, string email, string password);

    Task<IReadOnlyList<string>> ResetPassword(string username, string newPassword);
}

public class Dimensions
{
    public int Width { get; set; }

    public int Height { get; set; }
}

/// <summary>The marker of the library's one resource file, Loc.resx.</summary>
public class Loc;

public static class ServiceCollectionExtensions
{
    /// <summary>Registers the state over the data file, the services, the localizer and the interop.</summary>
    public static IServiceCollection AddOpenHabitTracker(this IServiceCollection services, string dataFile)
    {
        services.AddLocalization();
        services.AddSingleton(new ClientState(dataFile));
        services.AddSingleton(sp => sp.GetRequiredService<IStringLocalizerFactory>().Create(typeof(Loc)));
        services.AddSingleton<IPriorityService, PriorityService>();
        services.AddSingleton<ICategoryService, CategoryService>();
        services.AddScoped<ISearchFilterService, SearchFilterService>();
        services.AddScoped<IHabitService, HabitService>();
        services.AddScoped<IJsInterop, JsInterop>();
        return services;
    }
}
