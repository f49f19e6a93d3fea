/*
 * Immutable record of one routed DNS query: the rule that matched, the resolver and protocol used,
 * the latency, and whether fallback applied.
 */
namespace GarleDex.Core.Models;

public sealed record RoutingLogEntry
{
    public required DateTimeOffset Timestamp { get; init; }
    public required string Domain { get; init; }
    public required string QueryType { get; init; }
    public required string MatchedRuleName { get; init; }
    public required string ResolverName { get; init; }
    public required DnsProtocol Protocol { get; init; }
    /// <summary>
    /// Nullable, so an entry can be recorded without a latency value.
    /// </summary>
    public double? LatencyMs { get; init; }
    public required bool IsFallback { get; init; }
}
