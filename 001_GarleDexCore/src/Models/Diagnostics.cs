/*
 * Immutable records that carry diagnostic results (firewall state, reverse DNS mappings, DNS
 * lookups and DNSSEC tests), with value equality and no behavior of their own.
 */
using System;
using System.Collections.Generic;

namespace GarleDex.Core.Models;

/// <summary>
/// The last four parameters are optional: when omitted, Message is null, both guard flags are false
/// and ManagedAppRuleCount is zero.
/// </summary>
public sealed record FirewallStatusSnapshot(
    int ManagedRuleCount,
    bool IsWindowsFirewallEnabled,
    bool RequiresElevation,
    IReadOnlyList<string> ActiveTargets,
    string? Message = null,
    bool IsDnsLeakGuardActive = false,
    bool IsLockdownActive = false,
    int ManagedAppRuleCount = 0
);

public sealed record ReverseDnsMapping(string Ip, string Domain, DateTimeOffset ExpiresAtUtc);

public sealed record DnsLookupRecordItem(string Name, string RecordType, uint Ttl, string Value);

/// <summary>
/// Every property except ErrorMessage is required, so an object initializer that leaves any of them
/// out will not compile; ErrorMessage stays null unless set.
/// </summary>
public sealed record DnsLookupReport
{
    public required string Domain { get; init; }
    public required string RecordType { get; init; }
    public required string ResolverName { get; init; }
    public required DnsProtocol Protocol { get; init; }
    public required bool Success { get; init; }
    public required string ResponseCode { get; init; }
    public required double LatencyMs { get; init; }
    /// <summary>
    /// Named after the DNS AD header flag; nothing here ties it to Success or Records.
    /// </summary>
    public required bool AuthenticDataBit { get; init; }
    public required IReadOnlyList<DnsLookupRecordItem> Records { get; init; }
    public string? ErrorMessage { get; init; }
}

public sealed record DnssecTestReport
{
    public required string ResolverName { get; init; }
    public required bool SupportsDnssecValidation { get; init; }
    public required bool SignedDomainVerified { get; init; }
    public required double LatencyMs { get; init; }
    public required string Summary { get; init; }
}
