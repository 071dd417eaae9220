/*
 * Starts the web host. It registers Razor components with interactive server rendering, the
 * program's services with their data file, and the account store with the Administrator
 * configuration section. It then builds the request pipeline and runs.
 */
using Microsoft.Extensions.FileProviders;
using OpenHabitTracker.Blazor;
using OpenHabitTracker.Blazor.Web;
using OpenHabitTracker.Blazor.Web.Components;

var builder = WebApplication.CreateBuilder(args);
// The library's and the framework's static files come from the build output in every environment.
builder.WebHost.UseStaticWebAssets();

builder.Services.AddRazorComponents().AddInteractiveServerComponents();
// Both file paths are taken relative to the content root, with defaults under data/.
builder.Services.AddOpenHabitTracker(Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["DataFile"] ?? "data/openhabittracker.json"));
builder.Services.AddAccounts(
    Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["AccountsFile"] ?? "data/accounts.json"),
    builder.Configuration.GetSection("Administrator"));

var app = builder.Build();

if (!app.Environment.IsDevelopment())
{
    app.UseExceptionHandler("/Error", createScopeForErrors: true);
}

// Files under node_modules are served at /lib.
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Path.Combine(builder.Environment.ContentRootPath, "node_modules")),
    RequestPath = "/lib"
});
// The component endpoints mapped below carry antiforgery metadata, so this middleware has to be in
// place before them.
app.UseAntiforgery();
app.MapStaticAssets();
// Page components from the shared Blazor assembly are routed as well.
app.MapRazorComponents<App>()
    .AddInteractiveServerRenderMode()
    .AddAdditionalAssemblies(typeof(OpenHabitTracker.Blazor.Pages.Home).Assembly);

app.Run();
