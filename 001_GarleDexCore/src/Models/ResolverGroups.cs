namespace GarleDex.Core.Models;

/// <summary>
/// Group names for resolver organization in the UI. Built-in names are stable; custom groups can be any string.
/// </summary>
public static class ResolverGroups
{
    public const string General = "General";
    public const string Privacy = "Privacy";
    public const string Security = "Security";
    public const string Gaming = "Gaming";
    /// <summary>
    /// Stored with a plain hyphen; matching against this constant needs the exact string.
    /// </summary>
    public const string AdBlocking = "Ad-Blocking";

    /// <summary>All built-in group names.</summary>
    public static IReadOnlyList<string> BuiltIn { get; } =
    [
        General,
        Privacy,
        Security,
        Gaming,
        AdBlocking
    ];
}
