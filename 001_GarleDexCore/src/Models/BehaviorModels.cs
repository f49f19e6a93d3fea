/*
 * Immutable records that carry threat-intel status counts, blocked IP rules, cached IP lookup
 * details, and the request and result of a firewall rule sync.
 */
namespace GarleDex.Core.Models;

using System.Text.Json.Serialization;

public sealed record ThreatIntelStatus(
    int IndicatorCount,
    int IpCount,
    int CidrCount,
    DateTimeOffset? LastUpdatedUtc,
    string? LastError = null);

public sealed record BlockedIpRule
{
    public required string Target { get; init; }
    public string? Note { get; init; }
    /// <summary>
    /// Set to the current UTC time when the rule is created without an explicit value.
    /// </summary>
    public DateTimeOffset AddedAtUtc { get; init; } = DateTimeOffset.UtcNow;
    public bool IsEnabled { get; init; } = true;

    [JsonIgnore]
    public bool IsCidr => Target.Contains('/', StringComparison.Ordinal);
}

public sealed record IpEnrichmentInfo(
    string Ip,
    string? ReverseDns,
    string? Organization,
    string? Country,
    DateTimeOffset CachedAtUtc);

public sealed record FirewallSyncRequestPayload(
    IReadOnlyList<BlockedIpRule> Rules,
    IReadOnlyList<BlockedAppRule>? BlockedApps = null,
    bool EnableDnsLeakGuard = false,
    bool EnableEmergencyLockdown = false,
    IReadOnlyList<string>? AllowedDnsResolverIps = null);

public sealed record FirewallSyncResult(
    bool Success,
    int AppliedRuleCount,
    int RemovedRuleCount,
    int RejectedProtectedCount,
    bool IsWindowsFirewallEnabled,
    bool RequiresElevation,
    string Message,
    IReadOnlyList<string>? RejectedTargets = null);
