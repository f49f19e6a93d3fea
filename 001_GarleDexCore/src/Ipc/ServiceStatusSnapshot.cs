/*
 * Immutable records that carry service state as plain values. One is a flat status view of engine
 * state, resolver, bypass endpoints and running counters. The other pairs cache statistics and
 * blocked counts with optional lists of recent filter and routing log entries.
 */
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;

namespace GarleDex.Core.Ipc;

/// <summary>
/// Only the three required members must be set in the object initializer. Every other member keeps
/// its default value (false, zero or null) when it is omitted.
/// </summary>
public sealed record ServiceStatusSnapshot
{
    public required string ServiceVersion { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public required DnsEngineState EngineState { get; init; }
    public bool IsEngineImplemented { get; init; }
    public bool IsEngineEnabled { get; init; }
    public bool IsGamingModeEnabled { get; init; }
    public string ActiveResolverId { get; init; }
    public string ActiveResolverName { get; init; }
    public string ActiveProtocol { get; init; }
    public string ListenEndpoint { get; init; }
    public long TotalQueries { get; init; }
    /// <summary>
    /// Being nullable, this can hold no latency at all, which stays distinct from a latency of
    /// zero.
    /// </summary>
    public double? LastLatencyMs { get; init; }
    public bool HasAdapterBackup { get; init; }
    public string LastError { get; init; }
    public bool IsBypassRunning { get; init; }
    public string BypassEndpoint { get; init; }
    public string BypassPacUrl { get; init; }
    public int BoundProxyPort { get; init; }
    public int BoundPacPort { get; init; }
    public long DpiBypassedConnections { get; init; }
    public long BlockedQueries { get; init; }
    public long CacheHits { get; init; }
    public double CacheHitRatioPercent { get; init; }
    public long RewrittenQueries { get; init; }
    public long StaleCacheHits { get; init; }
    public long PrefetchCount { get; init; }
    public string ActiveVpnAdapterName { get; init; }
    public bool IsCaptivePortalPaused { get; init; }
    public double BlockedQueriesPerMinute { get; init; }
}

/// <summary>
/// Both log lists default to null when omitted, so a reader must handle null as well as an empty
/// list.
/// </summary>
public sealed record ServiceFilterAndCacheSnapshot(
    DnsCacheStats CacheStats,
    long BlockedQueryCount,
    int TotalBlockedDomains,
    IReadOnlyList<FilterLogEntry>? RecentFilterLogs = null,
    IReadOnlyList<RoutingLogEntry>? RecentRoutingLogs = null);
