/*
 * Pairs a routing rule with its resolver endpoint for display; every property reads through to the
 * wrapped objects on each access, so it reflects their current values rather than a copy.
 */
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

public sealed class RoutingRuleItemViewModel
{
    public RoutingRuleItemViewModel(DnsRoutingRule rule, DnsResolverEndpoint resolver)
    {
        Rule = rule;
        Resolver = resolver;
    }

    public DnsRoutingRule Rule { get; }
    public DnsResolverEndpoint Resolver { get; }

    public string Id => Rule.Id;
    public string Name => Rule.Name;
    public string Pattern => Rule.Pattern;
    public RoutingMatchKind MatchKind => Rule.MatchKind;
    /// <summary>
    /// The key is the enum's name text after the prefix; an undefined numeric value yields its
    /// number instead.
    /// </summary>
    public string MatchKindKey => $"RoutingMatch_{Rule.MatchKind}";
    public int Priority => Rule.Priority;
    public bool IsEnabled => Rule.IsEnabled;
    public string ResolverName => Resolver.Name;
    public string ProtocolBadge => DnsProtocolNames.ShortName(Resolver.Protocol);
}
