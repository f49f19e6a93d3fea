/*
 * Immutable analytics snapshot for one session, holding overall query totals, a unique domain
 * count, per-minute rates, and three lists of per-domain DomainQueryAggregate records.
 */
using System.Collections.Concurrent;

namespace GarleDex.Core.Models;

public sealed record QueryAnalyticsSnapshot
{
    public DateTimeOffset SessionStartedUtc { get; init; }
    public long TotalObservedQueries { get; init; }
    public long TotalBlockedQueries { get; init; }
    public long TotalCachedQueries { get; init; }
    public long TotalFailedQueries { get; init; }
    /// <summary>
    /// Unlike the long totals above, this count is an int.
    /// </summary>
    public int UniqueDomainCount { get; init; }
    public double CurrentQueriesPerMinute { get; init; }
    public double BlockedQueriesPerMinute { get; init; }
    /// <summary>
    /// These lists must be assigned but may be empty; their order and length are chosen by whoever
    /// builds the snapshot.
    /// </summary>
    public required IReadOnlyList<DomainQueryAggregate> TopQueried { get; init; }
    public required IReadOnlyList<DomainQueryAggregate> TopBlocked { get; init; }
    public required IReadOnlyList<DomainQueryAggregate> TopFailed { get; init; }
}
