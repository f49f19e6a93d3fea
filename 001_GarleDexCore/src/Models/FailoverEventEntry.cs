/*
 * Records one switch from a failed DNS resolver to the resolver activated in its place, with both
 * resolvers' ID, name and protocol, and the failure category and reason.
 */
namespace GarleDex.Core.Models;

/// <summary>
/// A single DNS failover event record.
/// </summary>
public sealed record FailoverEventEntry
{
    /// <summary>
    /// Every member is required, so an object initializer must set all nine, and as a record two
    /// entries with equal values compare equal.
    /// </summary>
    public required DateTimeOffset Timestamp { get; init; }
    public required string FailedResolverId { get; init; }
    public required string FailedResolverName { get; init; }
    public required DnsProtocol FailedProtocol { get; init; }
    public required string ActivatedResolverId { get; init; }
    public required string ActivatedResolverName { get; init; }
    public required DnsProtocol ActivatedProtocol { get; init; }
    public required DnsFailureCategory FailureCategory { get; init; }
    public required string Reason { get; init; }
}
