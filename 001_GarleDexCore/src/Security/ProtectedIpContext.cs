/*
 * Collects the networks that IpBlockerGuard.Evaluate refuses to block. Build starts from fixed
 * loopback, unspecified and link-local ranges. It then adds addresses from optional inputs: DNS
 * and bypass listen addresses, adapter addresses, gateways and DNS servers, and upstream resolvers
 * (literal IPs, an endpoint host, or cached IPs for that host). Two local functions share the
 * entries list and a seen set keyed by reason code plus canonical text, so a network may appear
 * under several reason codes but only once under each. Insertion order is kept, and Evaluate
 * reports the first overlapping entry, so earlier categories win the reported reason.
 */
using System.Net;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.Core.Security;

/// <summary>
/// Read-only context of protected, essential, and local IP ranges.
/// Represents ranges that must never be blocked.
/// </summary>
public sealed class ProtectedIpContext
{
    /// <summary>
    /// Private, so instances come only from Build, and Entries is fixed after construction.
    /// </summary>
    private ProtectedIpContext(IReadOnlyList<ProtectedTargetEntry> entries)
    {
        Entries = entries;
    }

    /// <summary>Collected read-only entries of protected ranges.</summary>
    public IReadOnlyList<ProtectedTargetEntry> Entries { get; }

    /// <summary>
    /// Builds a consolidated snapshot of protected IP ranges from local environment state.
    /// </summary>
    public static ProtectedIpContext Build(
        NetworkSnapshot? networkSnapshot = null,
        IEnumerable<DnsResolverEndpoint>? resolvers = null,
        DnsSettings? dnsSettings = null,
        BypassSettings? bypassSettings = null,
        IDnsReverseLookupCache? reverseLookupCache = null)
    {
        var entries = new List<ProtectedTargetEntry>();
        // Keys take the form "ReasonCode|CanonicalText"; ignoring case makes textual case
        // differences in canonical forms count as duplicates.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // 1. Loopback ranges
        TryAddCidr("127.0.0.0/8", "Loopback", "IPv4 loopback (127.0.0.0/8)");
        // TryAdd turns the address into a CidrNetwork through FromAddress before adding it.
        TryAdd(IPAddress.IPv6Loopback, "Loopback", "IPv6 loopback (::1)");

        // 2. Unspecified ranges
        if (CidrNetwork.TryParse("0.0.0.0/32", out var v4Unspecified, out _) && seen.Add("Unspecified|" + v4Unspecified.CanonicalText))
            entries.Add(new ProtectedTargetEntry(v4Unspecified, "Unspecified", "Unspecified IPv4 (0.0.0.0)"));

        // Both unspecified networks are added inline because TryAdd returns early for
        // IPAddress.Any and IPv6Any.
        if (CidrNetwork.TryParse("::/128", out var v6Unspecified, out _) && seen.Add("Unspecified|" + v6Unspecified.CanonicalText))
            entries.Add(new ProtectedTargetEntry(v6Unspecified, "Unspecified", "Unspecified IPv6 (::)"));

        // 3. Link-Local ranges
        TryAddCidr("169.254.0.0/16", "LinkLocal", "IPv4 link-local (169.254.0.0/16)");
        TryAddCidr("fe80::/10", "LinkLocal", "IPv6 link-local (fe80::/10)");

        // 4. Local listen addresses (DNS proxy and Bypass proxy)
        if (dnsSettings is not null && IPAddress.TryParse(dnsSettings.ListenAddress, out var dnsListen))
            TryAdd(dnsListen, "LocalDnsProxy", $"Local DNS listener ({dnsListen})");

        if (bypassSettings is not null && IPAddress.TryParse(bypassSettings.ListenAddress, out var bpListen))
            TryAdd(bpListen, "LocalBypassProxy", $"Local DPI bypass proxy ({bpListen})");

        // 5. Network snapshot interface & gateway ranges
        if (networkSnapshot is not null)
        {
            // Each adapter's local addresses, gateways and DNS servers each get their own reason
            // code, so the same IP can appear once per role.
            foreach (var adapter in networkSnapshot.Adapters)
            {
                foreach (var ip in adapter.IPv4Addresses)
                    TryAdd(ip, "LocalInterface", $"Adapter '{adapter.Name}' IPv4 ({ip})");

                foreach (var ip in adapter.IPv6Addresses)
                    TryAdd(ip, "LocalInterface", $"Adapter '{adapter.Name}' IPv6 ({ip})");

                foreach (var gw in adapter.Gateways)
                    TryAdd(gw, "DefaultGateway", $"Default gateway on '{adapter.Name}' ({gw})");

                foreach (var dns in adapter.DnsServers)
                    TryAdd(dns, "LanDnsServer", $"Configured adapter DNS on '{adapter.Name}' ({dns})");
            }
        }

        // 6. Upstream resolver addresses and domain endpoints
        if (resolvers is not null)
        {
            foreach (var resolver in resolvers)
            {
                // Null resolver items are skipped instead of failing the whole build.
                if (resolver is null)
                    continue;

                var resolverLabel = $"DNS Resolver '{resolver.Name}'";

                // Each resolver IP field is optional; IPAddress.TryParse returns false for null or
                // bad text, and that field is then ignored.
                if (IPAddress.TryParse(resolver.PrimaryIp, out var primaryIp))
                    TryAdd(primaryIp, "UpstreamDnsResolver", $"{resolverLabel} ({primaryIp})");

                if (IPAddress.TryParse(resolver.SecondaryIp, out var secondaryIp))
                    TryAdd(secondaryIp, "UpstreamDnsResolver", $"{resolverLabel} secondary ({secondaryIp})");

                if (IPAddress.TryParse(resolver.PrimaryIpv6, out var primaryIpv6))
                    TryAdd(primaryIpv6, "UpstreamDnsResolver", $"{resolverLabel} IPv6 ({primaryIpv6})");

                var endpointHost = ExtractResolverHost(resolver);
                if (!string.IsNullOrWhiteSpace(endpointHost))
                {
                    // An endpoint host that is itself a literal IP is added directly, with no
                    // cache lookup.
                    if (IPAddress.TryParse(endpointHost, out var endpointIp))
                    {
                        TryAdd(endpointIp, "UpstreamDnsResolver", $"{resolverLabel} endpoint ({endpointIp})");
                    }
                    else
                    {
                        // Hostnames are resolved only through the optional cache, and Build
                        // performs no live DNS query; without a cache, a named endpoint adds
                        // nothing.
                        if (reverseLookupCache is not null)
                        {
                            var cachedIps = reverseLookupCache.GetIpsForDomain(endpointHost);
                            foreach (var cachedIp in cachedIps)
                            {
                                // Cached strings that do not parse as IP addresses are ignored.
                                if (IPAddress.TryParse(cachedIp, out var parsedCached))
                                {
                                    TryAdd(parsedCached, "UpstreamDnsResolver", $"{resolverLabel} resolved IP ({parsedCached})");
                                }
                            }
                        }
                    }
                }
            }
        }

        return new ProtectedIpContext(entries);

        // --- Helpers ---
        string? ExtractResolverHost(DnsResolverEndpoint resolver)
        {
            // A blank endpoint yields no host.
            if (string.IsNullOrWhiteSpace(resolver.Endpoint))
                return null;

            if (resolver.Protocol == DnsProtocol.DnsOverHttps && Uri.TryCreate(resolver.Endpoint.Trim(), UriKind.Absolute, out var uri))
                return uri.Host;

            // For DNS over TLS and plain UDP/TCP, the whole trimmed endpoint text is treated as
            // the host.
            if (resolver.Protocol == DnsProtocol.DnsOverTls || resolver.Protocol == DnsProtocol.UdpTcp)
                return resolver.Endpoint.Trim();

            // Any other protocol contributes no endpoint host.
            return null;
        }

        void TryAddCidr(string cidrText, string reasonCode, string detail)
        {
            // Adds only when the text parses and the reason-and-network key is new.
            if (CidrNetwork.TryParse(cidrText, out var net, out _) && seen.Add(reasonCode + "|" + net.CanonicalText))
                entries.Add(new ProtectedTargetEntry(net, reasonCode, detail));
        }

        void TryAdd(IPAddress? ip, string reasonCode, string detail)
        {
            // Null and wildcard addresses are ignored so that an "any" listen or adapter value
            // never enters the list.
            if (ip is null || ip.Equals(IPAddress.Any) || ip.Equals(IPAddress.IPv6Any))
                return;

            var net = CidrNetwork.FromAddress(ip);
            // The key uses the network's CanonicalText, so differently written forms of one
            // address under the same reason code collapse into one entry.
            if (seen.Add(reasonCode + "|" + net.CanonicalText))
                entries.Add(new ProtectedTargetEntry(net, reasonCode, detail));
        }
    }
}
