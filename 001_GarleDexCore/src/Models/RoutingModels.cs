/*
 * Immutable records for domain routing: a rule links to its profile by ProfileId and to a resolver
 * by ResolverId, a profile names a fallback resolver, and a decision records the resolver chosen
 * for one domain.
 */
namespace GarleDex.Core.Models;

public sealed record DnsRoutingRule
{
    public required string Id { get; init; }
    public required string ProfileId { get; init; }
    public required string Name { get; init; }
    public required string Pattern { get; init; }
    /// <summary>
    /// Not required, so it defaults to the enum's zero value when omitted.
    /// </summary>
    public RoutingMatchKind MatchKind { get; init; }
    public required string ResolverId { get; init; }
    /// <summary>
    /// Defaults to 100 when not set.
    /// </summary>
    public int Priority { get; init; } = 100;
    public bool IsEnabled { get; init; } = true;
}

public sealed record DnsRoutingProfile
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = string.Empty;
    public required string FallbackResolverId { get; init; }
    public bool IsBuiltIn { get; init; }
}

public sealed record RoutingDecision
{
    public required string Domain { get; init; }
    public required string ProfileId { get; init; }
    /// <summary>
    /// The nullable fields let a decision be recorded with no matched rule.
    /// </summary>
    public string? MatchedRuleId { get; init; }
    public string? MatchedRuleName { get; init; }
    public string? MatchedPattern { get; init; }
    public RoutingMatchKind? MatchKind { get; init; }
    public required string ResolverId { get; init; }
    public required string ResolverName { get; init; }
    public required DnsProtocol Protocol { get; init; }
    public required bool IsFallback { get; init; }
}
