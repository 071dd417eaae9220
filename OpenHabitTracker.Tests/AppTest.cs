using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpenHabitTracker.App;
using OpenHabitTracker.Blazor;
using OpenHabitTracker.Blazor.Layout;
using OpenHabitTracker.Blazor.Pages;
using OpenHabitTracker.Blazor.Web;

namespace OpenHabitTracker.Tests;

/// <summary>A bunit context with the program's services over a data file of its own.</summary>
public abstract class AppTest : BunitContext
{
    protected readonly string DataFile = Path.Combine(Path.GetTempPath(), "oht-tests", Guid.NewGuid().ToString("N") + ".json");

    protected AppTest()
    {
        JSInterop.Mode = JSRuntimeMode.Loose;
        Services.AddOpenHabitTracker(DataFile);
        Services.AddAccounts(DataFile + ".accounts", new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string?> { ["Username"] = "admin", ["Email"] = "admin@localhost", ["Password"] = "secret" })
            .Build());
    }

    protected ClientState State => Services.GetRequiredService<ClientState>();

    /// <summary>The layout with Home in it, as the router shows "/".</summary>
    protected IRenderedComponent<MainLayout> RenderHome()
        => Render<MainLayout>(p => p.Add(x => x.Body, (RenderFragment)(b => { b.OpenComponent<Home>(0); b.CloseComponent(); })));

    /// <summary>Opens the menu and the page of one of its items.</summary>
    protected static void OpenPage(IRenderedComponent<MainLayout> layout, string item)
    {
        if (layout.FindAll("[role=menu]").Count == 0)
        {
            layout.Find("header button").Click();
        }

        layout.FindAll("[role=menuitem]").Single(x => x.TextContent.Trim() == item).Click();
    }
}
