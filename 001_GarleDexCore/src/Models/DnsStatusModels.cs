/*
 * Defines two immutable data shapes. One reports whether a local DNS endpoint's port is taken and
 * what to offer instead. The other records, per adapter and address family, whether DNS came from
 * DHCP and which servers were set.
 */
using System.Diagnostics.CodeAnalysis;

namespace GarleDex.Core.Models;

/// <summary>
/// The trailing optional members default to null when no conflicting process, service or
/// alternative loopback address is known.
/// </summary>
public sealed record PortConflictInfo(
    bool HasConflict,
    string Endpoint,
    string Protocol,
    int SuggestedPort,
    string Message,
    string? ConflictingProcessName = null,
    int? ConflictingPid = null,
    string? SuggestedLoopbackIp = null,
    string? ConflictingServiceName = null);

public sealed record AdapterDnsBackupEntry
{
    public required string AdapterId { get; init; }

    public required string AdapterName { get; init; }

    /// <summary>
    /// Read together with Ipv4DnsServers: when true, the recorded server list reflects
    /// DHCP-assigned settings rather than static ones.
    /// </summary>
    public required bool WasIpv4Dhcp { get; init; }

    public required IReadOnlyList<string> Ipv4DnsServers { get; init; }

    public required bool WasIpv6Dhcp { get; init; }

    public required IReadOnlyList<string> Ipv6DnsServers { get; init; }
}
