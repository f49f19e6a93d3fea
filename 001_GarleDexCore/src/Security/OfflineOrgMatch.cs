namespace GarleDex.Core.Security;

/// <summary>
/// Result of a local, offline organization keywords match correlation.
/// </summary>
public sealed record OfflineOrgMatch(string Organization, string? CountryCode = null);
