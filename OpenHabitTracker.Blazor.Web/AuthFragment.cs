namespace OpenHabitTracker.Blazor.Web;

/// <summary>This program has no sync server, but accounts of its own.</summary>
public class AuthFragment : IAuthFragment
{
    public bool IsAuthAvailable => false;

    public bool IsAccountAvailable => true;
}

public static class AccountServiceCollectionExtensions
{
    /// <summary>The program's own accounts: one store, and one account service a session.</summary>
    public static IServiceCollection AddAccounts(this IServiceCollection services, string accountsFile, IConfiguration administrator)
    {
        services.AddSingleton<IAuthFragment, AuthFragment>();
        services.AddSingleton(new AccountStore(accountsFile, administrator));
        services.AddScoped<IAccountService, AccountService>();
        return services;
    }
}
