namespace CylaTix.App;

/// <summary>The hub's Account page sign-in form: kept here, not in the page, so a Rebuild
/// keeps the typed email and where the code exchange stands.</summary>
public static class AccountFlow
{
    public static string Email = "";
    public static bool CodeSent;
    public static string? Status;

    /// <summary>Back to a fresh form (after a sign-in).</summary>
    public static void Reset()
    {
        Email = "";
        CodeSent = false;
        Status = null;
    }
}
