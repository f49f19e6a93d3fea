/*
 * Immutable snapshot of the DNS engine's state, active resolver and listen endpoint, port-53
 * ownership, IPv6 leak details, query counters and captive-portal pause. The five required members
 * must be set in every object initializer. The rest fall back to 0, false or null, and nothing in
 * the record computes or checks one member from another.
 */
using GarleDex.Core.Ipc;

namespace GarleDex.Core.Models;

public sealed record DnsEngineRuntimeStats
{
    public required DnsEngineState State { get; init; }

    public required string ActiveResolverId { get; init; }

    public required string ActiveResolverName { get; init; }

    public required DnsProtocol ActiveProtocol { get; init; }

    public required string ListenEndpoint { get; init; }

    public int BoundPort { get; init; }

    public SystemTrafficStatus TrafficStatus { get; init; }

    public string? Port53OwnerDescription { get; init; }

    public string? Port53ServiceName { get; init; }

    public string? SuggestedLoopbackIp { get; init; }

    /// <summary>
    /// Stays null, despite the non-nullable type, unless an initializer assigns a list.
    /// </summary>
    public IReadOnlyList<string> LeakingIpv6DnsServers { get; init; } = null!;

    public bool IsIpv6LoopbackBound { get; init; }

    public long TotalQueries { get; init; }

    public long SuccessfulQueries { get; init; }

    public long FailedQueries { get; init; }

    public long BlockedQueries { get; init; }

    public long CacheHits { get; init; }

    /// <summary>
    /// Stored as given rather than derived from CacheHits and TotalQueries.
    /// </summary>
    public double CacheHitRatioPercent { get; init; }

    public double? LastLatencyMs { get; init; }

    public string? LastError { get; init; }

    public PortConflictInfo? PortConflict { get; init; }

    public string? DnsCryptVersion { get; init; }

    public bool HasAdapterBackup { get; init; }

    public string? ActiveVpnAdapterName { get; init; }

    public bool IsCaptivePortalPaused { get; init; }

    public DateTimeOffset? CaptivePortalPauseUntilUtc { get; init; }

    public long RewrittenQueries { get; init; }

    public long StaleCacheHits { get; init; }

    public long PrefetchCount { get; init; }
}
