/*
 * Defines the outcome record for a DNS query, plus the engine contract that starts, stops,
 * restarts, switches and probes the active resolver, reports runtime stats by query and through
 * StateChanged, and resolves hosts. Start, restart and switch report whether the engine ended up
 * enabled, with an optional error. The captive-portal pause and resume members have default bodies
 * that report success without doing anything.
 */
using GarleDex.Core.Models;

namespace GarleDex.Core.Interfaces;

/// <summary>
/// Error is optional and defaults to null; the outcome is carried by Success, with the resolver and
/// protocol used recorded alongside latency.
/// </summary>
public sealed record DnsQueryResult(
    bool Success,
    byte[] ResponseBytes,
    double LatencyMs,
    string ResolverId,
    DnsProtocol Protocol,
    string? Error = null);
public interface IDnsEngine : IAsyncDisposable
{
    DnsEngineRuntimeStats GetStats();

    event EventHandler<DnsEngineRuntimeStats> StateChanged;

    Task<(bool enabled, string? error)> StartAsync(CancellationToken cancellationToken = default);
    Task StopAsync(CancellationToken cancellationToken = default);
    Task<(bool enabled, string? error)> RestartAsync(CancellationToken cancellationToken = default);
    Task<(bool enabled, string? error)> SwitchResolverAsync(string resolverId, CancellationToken cancellationToken = default);
    Task<DnsQueryResult> ProbeActiveResolverAsync(CancellationToken cancellationToken = default);

    Task<(bool success, double latencyMs, string summary)> TestLocalProxyAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Plain A/AAAA resolution (not DoH spoof) via the active encrypted resolver.
    /// </summary>
    Task<IReadOnlyList<System.Net.IPAddress>> ResolveHostAsync(
        string host,
        bool includeIpv6 = false,
        CancellationToken cancellationToken = default);

    Task<(bool success, string? error)> PauseForCaptivePortalAsync(TimeSpan duration, CancellationToken cancellationToken = default) =>
        Task.FromResult<(bool success, string? error)>((true, null));
    Task<(bool success, string? error)> ResumeFromCaptivePortalAsync(CancellationToken cancellationToken = default) =>
        Task.FromResult<(bool success, string? error)>((true, null));
}
