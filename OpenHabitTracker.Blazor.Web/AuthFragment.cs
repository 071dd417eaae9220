namespace OpenHabitTracker.Blazor.Web;

/// <summary>This program has no sync server, but accounts of its own.</summary>
public class AuthFragment : IAuthFragment
{
    public bool IsAuthAvailable => false;

    public bool IsAccountAvailable => true;
}
