/*
 * Keeps web accounts and each session's login. AccountStore loads the saved accounts, puts the
 * configured administrator ahead of them and guards its list with a lock. An AccountService per
 * session holds only a username and the stamp seen at login. Every check goes through Current,
 * which finds the account again and accepts it only while the stamp still matches, so renewing a
 * stamp ends the sessions that hold the old one. Every change writes the whole file back through
 * Save.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Identity;
using OpenHabitTracker.Dto;

namespace OpenHabitTracker.Blazor.Web;

public class StoredAccount
{
    public string Username { get; set; } = string.Empty;

    public string Email { get; set; } = string.Empty;

    public string PasswordHash { get; set; } = string.Empty;

    /// <summary>Renewed by a password change or reset, which ends the account's other sessions.</summary>
    public string Stamp { get; set; } = NewStamp();

    public bool IsAdministrator { get; set; }

    /// <summary>
    /// A new GUID written as 32 hex digits without hyphens.
    /// </summary>
    public static string NewStamp() => Guid.NewGuid().ToString("N");
}

/// <summary>
/// The program's accounts, kept with their hashed passwords in one JSON file. The administrator
/// comes from configuration (Administrator:Username, :Email and :Password) and is not saved.
/// </summary>
public class AccountStore
{
    private readonly string _path;
    private readonly Lock _lock = new();
    private readonly List<StoredAccount> _accounts = [];

    /// <summary>
    /// PasswordHasher salts each hash, so the same password hashes differently each time and is
    /// checked only through VerifyHashedPassword.
    /// </summary>
    public PasswordHasher<StoredAccount> Hasher { get; } = new();

    public AccountStore(string path, IConfiguration administrator)
    {
        _path = path;
        if (File.Exists(path))
        {
            // A missing file starts an empty list, and a file holding JSON null also gives an
            // empty list.
            _accounts = JsonSerializer.Deserialize<List<StoredAccount>>(File.ReadAllText(path)) ?? [];
        }

        // Without a configured password there is no administrator to log in as.
        if (!string.IsNullOrEmpty(administrator["Password"]))
        {
            var admin = new StoredAccount { Username = administrator["Username"] ?? "admin", Email = administrator["Email"] ?? string.Empty, IsAdministrator = true };
            admin.PasswordHash = Hasher.HashPassword(admin, administrator["Password"]!);
            // A saved account with the administrator's username is replaced. The administrator
            // goes first, with a fresh hash and a new stamp at every start.
            _accounts.RemoveAll(x => x.Username == admin.Username);
            _accounts.Insert(0, admin);
        }
    }

    public StoredAccount? Find(string username)
    {
        lock (_lock)
        {
            // Usernames match exactly, case included.
            return _accounts.FirstOrDefault(x => x.Username == username);
        }
    }

    public List<StoredAccount> All()
    {
        lock (_lock)
        {
            // Returns a copy, so callers can go through it while other sessions add accounts.
            return [.. _accounts];
        }
    }

    public void Add(StoredAccount account)
    {
        lock (_lock)
        {
            // The new account is not written to disk until Save is called.
            _accounts.Add(account);
        }
    }

    public void Save()
    {
        lock (_lock)
        {
            // The folder is created first, so a first save into a new data folder works.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
            // The whole list is rewritten on every save.
            File.WriteAllText(_path, JsonSerializer.Serialize(_accounts.Where(x => !x.IsAdministrator)));
        }
    }
}

/// <summary>One session's account: the logged-in username and the stamp it logged in with.</summary>
public class AccountService(AccountStore store) : IAccountService
{
    private string? _username;
    private string? _stamp;

    public bool IsLoggedIn => _username is not null;

    /// <summary>
    /// Example: after a reset renews the stamp, Find still returns the account, but its stamp
    /// differs from _stamp. So Current is null while IsLoggedIn stays true.
    /// </summary>
    private StoredAccount? Current => _username is not null && store.Find(_username) is { } account && account.Stamp == _stamp ? account : null;

    private static AccountResponse Response(StoredAccount account) => new(account.Username, account.Email, account.IsAdministrator);

    public Task<AccountResponse?> GetAccount() => Task.FromResult(Current is { } account ? Response(account) : null);

    public Task<IReadOnlyList<string>> LogIn(string username, string password)
    {
        var account = store.Find(username.Trim());
        // Only Failed rejects, so a result that asks for a rehash still logs in. An unknown name
        // and a wrong password give the same message.
        if (account is null || store.Hasher.VerifyHashedPassword(account, account.PasswordHash, password) == PasswordVerificationResult.Failed)
        {
            return Errors("Wrong username or password.");
        }

        (_username, _stamp) = (account.Username, account.Stamp);
        // An empty list means success.
        return Errors();
    }

    public Task LogOut()
    {
        (_username, _stamp) = (null, null);
        return Task.CompletedTask;
    }

    public Task<IReadOnlyList<string>> ChangePassword(string currentPassword, string newPassword)
    {
        if (Current is not { } account)
        {
            return Errors("Log in again.");
        }

        if (store.Hasher.VerifyHashedPassword(account, account.PasswordHash, currentPassword) == PasswordVerificationResult.Failed)
        {
            return Errors("The current password is wrong.");
        }

        if (string.IsNullOrEmpty(newPassword))
        {
            return Errors("The password is empty.");
        }

        // SetPassword renews the stamp, which would end this session too without the next step.
        SetPassword(account, newPassword);
        // This session stays logged in; the account's other sessions have to log in again.
        _stamp = account.Stamp;
        return Errors();
    }

    /// <summary>
    /// Anyone but a valid administrator session gets an empty list, not an error.
    /// </summary>
    public Task<IReadOnlyList<AccountResponse>> GetAccounts()
        => Task.FromResult<IReadOnlyList<AccountResponse>>(Current is { IsAdministrator: true } ? store.All().Select(Response).ToList() : []);

    public Task<IReadOnlyList<string>> CreateAccount(string username, string email, string password)
    {
        username = username.Trim();
        // Errors are collected, so one call can report both a taken username and an empty
        // password.
        List<string> errors = [];
        if (Current is not { IsAdministrator: true })
        {
            errors.Add("Only the administrator manages accounts.");
        }
        else
        {
            if (username.Length == 0)
            {
                errors.Add("The username is empty.");
            }
            else if (store.Find(username) is not null)
            {
                errors.Add("The username is taken.");
            }

            if (string.IsNullOrEmpty(password))
            {
                errors.Add("The password is empty.");
            }
        }

        if (errors.Count == 0)
        {
            // The email is only trimmed and is never checked.
            var account = new StoredAccount { Username = username, Email = email.Trim() };
            account.PasswordHash = store.Hasher.HashPassword(account, password);
            store.Add(account);
            store.Save();
        }

        return Task.FromResult<IReadOnlyList<string>>(errors);
    }

    public Task<IReadOnlyList<string>> ResetPassword(string username, string newPassword)
    {
        if (Current is not { IsAdministrator: true })
        {
            return Errors("Only the administrator manages accounts.");
        }

        // Only non-administrator accounts match, so the configured administrator's password can't
        // be changed here.
        if (store.Find(username) is not { IsAdministrator: false } account)
        {
            return Errors("There is no such account.");
        }

        if (string.IsNullOrEmpty(newPassword))
        {
            return Errors("The password is empty.");
        }

        SetPassword(account, newPassword);
        return Errors();
    }

    /// <summary>
    /// Renewing the stamp ends every session of the account that holds the old stamp, and the file
    /// is saved at once.
    /// </summary>
    private void SetPassword(StoredAccount account, string password)
    {
        account.PasswordHash = store.Hasher.HashPassword(account, password);
        account.Stamp = StoredAccount.NewStamp();
        store.Save();
    }

    /// <summary>
    /// Called with no arguments it returns an empty list, which callers read as success.
    /// </summary>
    private static Task<IReadOnlyList<string>> Errors(params string[] errors) => Task.FromResult<IReadOnlyList<string>>(errors);
}
