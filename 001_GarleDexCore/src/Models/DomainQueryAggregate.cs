/*
 * Immutable per-domain summary of observed DNS queries, with counts split by outcome, average
 * latency, query rate, and details of the most recent query.
 */
using System.Collections.Concurrent;

namespace GarleDex.Core.Models;

public sealed record DomainQueryAggregate
{
    public required string Domain { get; init; }
    /// <summary>
    /// The outcome counts are set separately, and nothing here makes them add up to TotalCount.
    /// </summary>
    public long TotalCount { get; init; }
    public long BlockedCount { get; init; }
    public long CachedCount { get; init; }
    public long FailedCount { get; init; }
    public long RoutedCount { get; init; }
    public long RewrittenCount { get; init; }
    public double AverageLatencyMs { get; init; }
    public double QueriesPerMinute { get; init; }
    /// <summary>
    /// A stored flag set by the producer, not computed from QueriesPerMinute.
    /// </summary>
    public bool IsHighFrequency { get; init; }
    public required string LastOutcome { get; init; }
    public required string LastResolverName { get; init; }
    public string? LastAnswerSummary { get; init; }
    public DateTimeOffset LastSeenUtc { get; init; }
}
