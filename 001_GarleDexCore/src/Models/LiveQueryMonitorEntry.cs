using System;

namespace GarleDex.Core.Models;

/// <summary>
/// One live log row for an answered, blocked or cached lookup, immutable once created.
/// </summary>
public sealed record LiveQueryMonitorEntry
{
    /// <summary>
    /// Not required, so it defaults to zero when left unset; callers that order rows by it must
    /// assign it.
    /// </summary>
    public long SequenceId { get; init; }

    /// <summary>
    /// DateTimeOffset keeps the offset, so entries from different clock settings still order
    /// correctly.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }

    /// <summary>
    /// The queried hostname.
    /// </summary>
    public required string Domain { get; init; }

    /// <summary>
    /// The lookup type (e.g. "A", "AAAA", "CNAME", "TXT").
    /// </summary>
    public required string RecordType { get; init; }

    /// <summary>
    /// "Allow" or "Block" or "CacheHit".
    /// </summary>
    public required string Outcome { get; init; }

    /// <summary>
    /// The active encrypted resolver that serviced this request (or "LocalBlocklist", "Cache").
    /// </summary>
    public required string ResolverName { get; init; }

    /// <summary>
    /// Transport protocol used.
    /// </summary>
    public required DnsProtocol Protocol { get; init; }

    /// <summary>
    /// Request completion latency in milliseconds.
    /// </summary>
    public double? LatencyMs { get; init; }

    /// <summary>
    /// DNS Response code (e.g. "NOERROR", "NXDOMAIN").
    /// </summary>
    public string? ResponseCode { get; init; }

    /// <summary>
    /// First resolved IP or record summary.
    /// </summary>
    public string? AnswerSummary { get; init; }

    /// <summary>
    /// The blocklist rule pattern that matched this hostname (if blocked locally).
    /// </summary>
    public string? MatchedRule { get; init; }
}
