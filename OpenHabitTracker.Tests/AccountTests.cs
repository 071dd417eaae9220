/*
 * Tests accounts through the rendered Sync and AccountComponent components and through
 * AccountService objects made directly. Each AccountService is a separate session over the one
 * AccountStore from the test services, so a change made in one session shows in the others. The
 * administrator logs in with the password "secret".
 */
using Bunit;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using OpenHabitTracker.Blazor;
using OpenHabitTracker.Blazor.Components;
using OpenHabitTracker.Blazor.Pages;
using OpenHabitTracker.Blazor.Web;

namespace OpenHabitTracker.Tests;

public class AccountTests : AppTest
{
    /// <summary>
    /// The one store that every session in a test shares.
    /// </summary>
    private AccountStore Store => Services.GetRequiredService<AccountStore>();

    /// <summary>
    /// Fills the login form and submits it with the primary button.
    /// </summary>
    private static void LogIn(IRenderedComponent<Sync> sync, string username, string password)
    {
        sync.Find("#login-username").Change(username);
        sync.Find("#login-password").Change(password);
        sync.Find("button.btn-primary").Click();
    }

    /// <summary>
    /// The text of every alert, in page order.
    /// </summary>
    private static string[] Alerts(IRenderedComponent<Sync> sync) => [.. sync.FindAll("[role=alert]").Select(x => x.TextContent)];

    [Fact]
    public void Administrator_LogsInAndManagesAccounts()
    {
        var sync = Render<Sync>();
        LogIn(sync, "admin", "wrong");
        // A wrong password is refused with the same message as an unknown name.
        Assert.Equal(["Wrong username or password."], Alerts(sync));
        LogIn(sync, "admin", "secret");
        sync.WaitForAssertion(() => Assert.Contains("User: admin", sync.Markup));

        sync.Find("#create-password").Change("pw");
        sync.FindAll("button").Single(x => x.TextContent == "Create account").Click();
        // With a password but no username, only that one error shows.
        Assert.Equal(["The username is empty."], Alerts(sync));
        sync.Find("#create-username").Change("ann");
        sync.Find("#create-email").Change("ann@example.com");
        sync.Find("#create-password").Change("one");
        sync.FindAll("button").Single(x => x.TextContent == "Create account").Click();
        // The account table lists the administrator first and then the new account.
        Assert.Equal(["admin", "ann"], sync.FindAll("tbody td:first-child").Select(x => x.TextContent));
        sync.Find("#create-username").Change("ann");
        sync.FindAll("button").Single(x => x.TextContent == "Create account").Click();
        // The successful create emptied the password field, so both errors are reported at once.
        Assert.Equal(["The username is taken.", "The password is empty."], Alerts(sync));

        sync.Find("#reset-username").Change("ann");
        sync.Find("#reset-password").Change("two");
        sync.FindAll("button").Single(x => x.TextContent == "Reset password").Click();
        Assert.Contains("Password reset.", sync.Find("[role=status]").TextContent);

        // The account is kept, with its new password, for the next start of the program.
        var ann = new AccountService(new AccountStore(DataFile + ".accounts", new ConfigurationBuilder().Build()));
        Assert.Empty(ann.LogIn("ann", "two").Result);
    }

    [Fact]
    public async Task PasswordChange_EndsTheAccountsOtherSessions()
    {
        var admin = new AccountService(Store);
        await admin.LogIn("admin", "secret");
        // An empty email is accepted.
        await admin.CreateAccount("ann", "", "one");
        var other = new AccountService(Store);
        Assert.Empty(await other.LogIn("ann", "one"));
        // A plain account can't reset passwords, not even its own.
        Assert.Equal(["Only the administrator manages accounts."], await other.ResetPassword("ann", "x"));

        var sync = Render<Sync>();
        LogIn(sync, "ann", "one");
        sync.WaitForAssertion(() => Assert.Contains("User: ann", sync.Markup));
        sync.Find("#current-password").Change("one");
        sync.Find("#new-password").Change("two");
        sync.Find("#confirm-password").Change("twp");
        sync.Find("button.btn-secondary").Click();
        // The form catches the mismatch before the service is called, so the other session stays
        // valid.
        Assert.Equal(["The new passwords do not match."], Alerts(sync));
        Assert.NotNull(await other.GetAccount());

        sync.Find("#current-password").Change("one");
        sync.Find("#new-password").Change("two");
        sync.Find("#confirm-password").Change("two");
        sync.Find("button.btn-secondary").Click();
        Assert.Contains("Password changed.", sync.Find("[role=status]").TextContent);

        // The other session has no account until it logs in again; this one keeps its own.
        Assert.Null(await other.GetAccount());
        // It still has a username; only its stamp no longer matches.
        Assert.True(other.IsLoggedIn);
        // The service from the test services is the rendered form's session, and the change
        // updated that session's stamp.
        Assert.NotNull(await Services.GetRequiredService<IAccountService>().GetAccount());
        // The old password no longer works.
        Assert.Equal(["Wrong username or password."], await other.LogIn("ann", "one"));
        Assert.Empty(await other.LogIn("ann", "two"));

        sync.FindAll("button").Single(x => x.TextContent == "Log out").Click();
        // After logging out, the login form shows again.
        Assert.NotEmpty(sync.FindAll("#login-username"));
        Assert.Null(await Services.GetRequiredService<IAccountService>().GetAccount());
    }

    [Fact]
    public async Task AccountComponent_ShowsAConnectionErrorForAnEndedSession()
    {
        // This session logs out of the administrator and in as ann, so it holds ann's current
        // stamp.
        var service = Services.GetRequiredService<IAccountService>();
        await service.LogIn("admin", "secret");
        await service.CreateAccount("ann", "", "one");
        await service.LogOut();
        await service.LogIn("ann", "one");
        var admin = new AccountService(Store);
        await admin.LogIn("admin", "secret");
        // A reset from another session renews ann's stamp, which ends this session.
        await admin.ResetPassword("ann", "two");

        var account = Render<AccountComponent>();

        // With the session ended, the component is expected to show a connection error alert
        // instead of the account.
        account.WaitForAssertion(() => Assert.Equal("Connection error", account.Find("[role=alert]").TextContent));
    }
}
