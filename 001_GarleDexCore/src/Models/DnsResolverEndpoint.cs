using System.Text.Json.Serialization;

namespace GarleDex.Core.Models;

/// <summary>
/// Immutable description of one resolver, built-in or custom. Id, Name, Provider, Protocol,
/// Endpoint and PrimaryIp must be set on creation; Port defaults to 443 regardless of Protocol, so
/// UDP/TCP and DoT entries must set 53 or 853 explicitly. SupportsDnssec, NoLogPolicy and IsEnabled
/// default to true, and IsEncrypted is derived from Protocol and skipped by JSON serialization, so
/// only UdpTcp counts as unencrypted.
/// </summary>
public sealed record DnsResolverEndpoint
{
    /// <summary>Stable identifier (e.g. "cloudflare", "nextdns").</summary>
    public required string Id { get; init; }

    /// <summary>Human‑readable name shown in the UI (e.g. "Cloudflare (1.1.1.1)").</summary>
    public required string Name { get; init; }

    /// <summary>Provider (e.g. "Cloudflare", "Google", "NextDNS"). Used for grouping.</summary>
    public required string Provider { get; init; }

    /// <summary>Resolver protocol (UDP, DoH, DoT, etc.).</summary>
    public required DnsProtocol Protocol { get; init; }

    /// <summary>
    /// Logical destination identifier used for latency checks.
    /// DoH: HTTPS URL (e.g. "https://cloudflare-dns.com/dns-query").
    /// DoT: host[:port] (e.g. "dns.quad9.net:853").
    /// UDP/TCP: IP[:port] (e.g. "1.1.1.1" or "1.1.1.1:53").
    /// </summary>
    public required string Endpoint { get; init; }

    /// <summary>Primary IPv4 address (for legacy UDP/TCP resolvers and diagnostics).</summary>
    public required string PrimaryIp { get; init; }

    /// <summary>Secondary IPv4 address (optional).</summary>
    public string? SecondaryIp { get; init; }

    /// <summary>Primary IPv6 address (optional).</summary>
    public string? PrimaryIpv6 { get; init; }

    /// <summary>Port (typically 53 for UDP/TCP, 443 for DoH, 853 for DoT).</summary>
    public int Port { get; init; } = 443;

    /// <summary>Content filtering capability.</summary>
    public DnsFilteringCapability Filtering { get; init; }

    /// <summary>Whether the resolver is documented to support DNSSEC validation.</summary>
    public bool SupportsDnssec { get; init; } = true;

    /// <summary>Whether the resolver is known for a “no‑log” privacy policy.</summary>
    public bool NoLogPolicy { get; init; } = true;

    /// <summary>Whether the resolver advertises support for ECS (EDNS Client Subnet).</summary>
    public bool SupportsEcs { get; init; }

    /// <summary>
    /// Group name for the UI (e.g. "General", "Privacy", "Security", "Gaming", "Ad‑Blocking", or a custom name).
    /// </summary>
    public string GroupName { get; init; } = ResolverGroups.General;

    /// <summary>True if the endpoint is user‑defined (custom); false for built‑in catalog entries.</summary>
    public bool IsCustom { get; init; }

    /// <summary>Whether this resolver is enabled for probing and pool selection. Defaults to true.</summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>True if transport is encrypted (DoH, DoT, DoQ). Computed; not persisted.</summary>
    [JsonIgnore]
    public bool IsEncrypted => Protocol != DnsProtocol.UdpTcp;
}
