using System;

namespace GarleDex.Core.Models;

/// <summary>
/// Describes a single connection attempt made by GarleDex on behalf of the client.
/// </summary>
public sealed record BypassConnectionEvent
{
    /// <summary>
    /// One record describes one attempt, so callers needing a history keep a collection of these.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
    public required string Host { get; init; }
    public required int Port { get; init; }
    public required string ClientProtocol { get; init; }
    public required BypassActionKind Action { get; init; }
    public required string StrategyUsed { get; init; }
    /// <summary>
    /// Optional; left null when the producer sets no value.
    /// </summary>
    public double? LatencyMs { get; init; }
    public string? Error { get; init; }
}
