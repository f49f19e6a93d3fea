namespace GarleDex.Core.Models;

/// <summary>
/// Single update emitted while probing resolvers.
/// </summary>
public sealed record ResolverProbeProgress
{
    public required string ResolverId { get; init; }
    public required string ResolverName { get; init; }
    public required string Provider { get; init; }
    public required DnsProtocol Protocol { get; init; }
    public required string Endpoint { get; init; }

    /// <summary>
    /// Each update pairs the resolver's identity fields with one stage of the probe.
    /// </summary>
    public required ResolverProbeStage Stage { get; init; }

    /// <summary>Number of resolvers that have finished this batch so far (1-based).</summary>
    public int CompletedCount { get; init; }

    /// <summary>Total resolvers in the current selection.</summary>
    public int TotalCount { get; init; }

    /// <summary>
    /// Running totals for the batch; with CompletedCount they let the UI show progress such as 3 of
    /// 10.
    /// </summary>
    public int OnlineCount { get; init; }
    public int OfflineCount { get; init; }

    public bool? IsAvailable { get; init; }
    public double? LatencyMs { get; init; }
    public string? Error { get; init; }

    /// <summary>
    /// Local time at construction, unless the sender sets it.
    /// </summary>
    public DateTimeOffset Timestamp { get; init; } = DateTimeOffset.Now;
}
