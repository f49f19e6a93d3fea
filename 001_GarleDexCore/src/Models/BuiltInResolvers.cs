/*
 * Holds a fixed catalog of DNS resolver endpoints and a case-insensitive lookup by id. Each entry
 * sets a protocol, how the resolver is reached, IPv4 and IPv6 addresses, a port, a filtering level
 * and a group label. An unknown id falls back to the first entry of All by position, not by id. So
 * the default resolver is returned for an unknown id only while the entry whose Id is
 * DefaultResolverId stays first in the list.
 */
using System.Diagnostics.CodeAnalysis;

namespace GarleDex.Core.Models;

/// <summary>
/// All is a get-only static property set once when the type is first used, so every caller sees the
/// same list instance and order.
/// </summary>
public static class BuiltInResolvers
{
    /// <summary>
    /// Used as the Id of the first catalog entry. GetByIdOrDefault falls back to All[0], not to
    /// this id, so the two agree only while that entry is first.
    /// </summary>
    public const string DefaultResolverId = "cloudflare-doh";
    /// <summary>
    /// This id is not checked against the list. It matches the
    /// Quad9 DoH entry, so renaming that entry's Id leaves this constant pointing at nothing.
    /// </summary>
    public const string DefaultSecondaryResolverId = "quad9-doh";

    /// <summary>
    /// Scans All in order and returns the first entry whose Id equals the argument under ordinal,
    /// case-insensitive comparison. For example, "GOOGLE-DOT" finds the "google-dot" entry. An id
    /// matching nothing, such as "" or "unknown", returns All[0], the "cloudflare-doh" entry.
    /// Because the static string.Equals returns false when only one side is null, a null id also
    /// falls through to All[0] rather than throwing. If two entries ever shared an Id, differing
    /// only in case, the earlier one would always win.
    /// </summary>
    public static DnsResolverEndpoint GetByIdOrDefault(string id)
    {
        // The ?? fallback indexes element 0 directly, so All must never be empty or this throws
        // instead of returning a default.
        return All.FirstOrDefault(r => string.Equals(r.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];
    }

    /// <summary>
    /// Order matters: the first element is the lookup fallback, and the rest are grouped by
    /// provider. Endpoint changes form with Protocol: a full https URL for DNS over HTTPS, a bare
    /// host name for DNS over TLS, an sdns stamp for DNSCrypt, and an IP literal for plain UDP/TCP.
    /// Port follows the same pattern: 443 for the HTTPS entries, 853 for TLS and 53 for UDP/TCP.
    /// The DNSCrypt entries use 443, 8443 or 5443, stored separately from the stamp. GroupName
    /// takes one of General, Gaming, Security, Ad-Blocking or Privacy. Only the Google entries set
    /// SupportsEcs; all others keep whatever default DnsResolverEndpoint gives it. Ids must stay
    /// unique and stable, since lookups and the two default constants match on them.
    /// </summary>
    public static IReadOnlyList<DnsResolverEndpoint> All { get; } =
    [
        // 1. Cloudflare
        new() { Id = DefaultResolverId, Name = "Cloudflare (DoH)", Provider = "Cloudflare", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://cloudflare-dns.com/dns-query", PrimaryIp = "1.1.1.1", SecondaryIp = "1.0.0.1", PrimaryIpv6 = "2606:4700:4700::1111", Port = 443, Filtering = DnsFilteringCapability.None, SupportsDnssec = true, NoLogPolicy = true, GroupName = "General" },
        new() { Id = "cloudflare-dot", Name = "Cloudflare (DoT)", Provider = "Cloudflare", Protocol = DnsProtocol.DnsOverTls, Endpoint = "cloudflare-dns.com", PrimaryIp = "1.1.1.1", SecondaryIp = "1.0.0.1", PrimaryIpv6 = "2606:4700:4700::1111", Port = 853, Filtering = DnsFilteringCapability.None, SupportsDnssec = true, NoLogPolicy = true, GroupName = "General" },
        new() { Id = "cloudflare-dnscrypt", Name = "Cloudflare (DNSCrypt)", Provider = "Cloudflare", Protocol = DnsProtocol.DnsCrypt, Endpoint = "sdns://AgcAAAAAAAAABzEuMC4wLjGgENk8mGSlIfMGXMOlIlCcKvq7AVgcrZxtjon911-ep0cg63Ul-I8NlFj4GplQGb_TTLiczclX57DvMV8Q-JdjgRgSZG5zY3J5cHQuY2VydC5jbG91ZGZsYXJlLmNvbQ", PrimaryIp = "1.1.1.1", SecondaryIp = "1.0.0.1", PrimaryIpv6 = "2606:4700:4700::1111", Port = 443, Filtering = DnsFilteringCapability.None, SupportsDnssec = true, NoLogPolicy = true, GroupName = "General" },
        new() { Id = "cloudflare-udp", Name = "Cloudflare (UDP/TCP)", Provider = "Cloudflare", Protocol = DnsProtocol.UdpTcp, Endpoint = "1.1.1.1", PrimaryIp = "1.1.1.1", SecondaryIp = "1.0.0.1", PrimaryIpv6 = "2606:4700:4700::1111", Port = 53, Filtering = DnsFilteringCapability.None, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Gaming" },
        new() { Id = "cloudflare-security-doh", Name = "Cloudflare Malware Block (DoH)", Provider = "Cloudflare", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://security.cloudflare-dns.com/dns-query", PrimaryIp = "1.1.1.2", SecondaryIp = "1.0.0.2", PrimaryIpv6 = "2606:4700:4700::1112", Port = 443, Filtering = DnsFilteringCapability.Malware, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Security" },

        // 2. Google
        new() { Id = "google-doh", Name = "Google Public DNS (DoH)", Provider = "Google Public DNS", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://dns.google/dns-query", PrimaryIp = "8.8.8.8", SecondaryIp = "8.8.4.4", PrimaryIpv6 = "2001:4860:4860::8888", Port = 443, Filtering = DnsFilteringCapability.None, SupportsDnssec = true, NoLogPolicy = false, SupportsEcs = true, GroupName = "General" },
        new() { Id = "google-dot", Name = "Google Public DNS (DoT)", Provider = "Google Public DNS", Protocol = DnsProtocol.DnsOverTls, Endpoint = "dns.google", PrimaryIp = "8.8.8.8", SecondaryIp = "8.8.4.4", PrimaryIpv6 = "2001:4860:4860::8888", Port = 853, Filtering = DnsFilteringCapability.None, SupportsDnssec = true, NoLogPolicy = false, SupportsEcs = true, GroupName = "General" },
        new() { Id = "google-udp", Name = "Google Public DNS (UDP/TCP)", Provider = "Google Public DNS", Protocol = DnsProtocol.UdpTcp, Endpoint = "8.8.8.8", PrimaryIp = "8.8.8.8", SecondaryIp = "8.8.4.4", PrimaryIpv6 = "2001:4860:4860::8888", Port = 53, Filtering = DnsFilteringCapability.None, SupportsDnssec = true, NoLogPolicy = false, SupportsEcs = true, GroupName = "Gaming" },

        // 3. Quad9
        new() { Id = "quad9-doh", Name = "Quad9 Security (DoH)", Provider = "Quad9", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://dns.quad9.net/dns-query", PrimaryIp = "9.9.9.9", SecondaryIp = "149.112.112.112", PrimaryIpv6 = "2620:fe::fe", Port = 443, Filtering = DnsFilteringCapability.Malware, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Security" },
        new() { Id = "quad9-dot", Name = "Quad9 Security (DoT)", Provider = "Quad9", Protocol = DnsProtocol.DnsOverTls, Endpoint = "dns.quad9.net", PrimaryIp = "9.9.9.9", SecondaryIp = "149.112.112.112", PrimaryIpv6 = "2620:fe::fe", Port = 853, Filtering = DnsFilteringCapability.Malware, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Security" },
        new() { Id = "quad9-dnscrypt", Name = "Quad9 Security (DNSCrypt)", Provider = "Quad9", Protocol = DnsProtocol.DnsCrypt, Endpoint = "sdns://AQMAAAAAAAAADDkuOS45Ljk6ODQ0MyBnyEe4yHWM0SAkVUO-dWdG3zTfHYTAC4xHA2jfgh2GPhkyLmRuc2NyeXB0LWNlcnQucXVhZDkubmV0", PrimaryIp = "9.9.9.9", SecondaryIp = "149.112.112.112", PrimaryIpv6 = "2620:fe::fe", Port = 8443, Filtering = DnsFilteringCapability.Malware, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Security" },

        // 4. OpenDNS
        new() { Id = "opendns-doh", Name = "OpenDNS Home (DoH)", Provider = "OpenDNS", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://doh.opendns.com/dns-query", PrimaryIp = "146.112.41.2", SecondaryIp = "146.112.41.2", PrimaryIpv6 = "2620:119:fc::2", Port = 443, Filtering = DnsFilteringCapability.Malware, SupportsDnssec = true, NoLogPolicy = false, GroupName = "Security" },
        new() { Id = "opendns-dot", Name = "OpenDNS Home (DoT)", Provider = "OpenDNS", Protocol = DnsProtocol.DnsOverTls, Endpoint = "dns.opendns.com", PrimaryIp = "208.67.222.222", SecondaryIp = "208.67.220.220", PrimaryIpv6 = "2620:119:35::35", Port = 853, Filtering = DnsFilteringCapability.Malware, SupportsDnssec = true, NoLogPolicy = false, GroupName = "Security" },
        new() { Id = "opendns-dnscrypt", Name = "OpenDNS Home (DNSCrypt)", Provider = "OpenDNS", Protocol = DnsProtocol.DnsCrypt, Endpoint = "sdns://AQAAAAAAAAAADjIwOC42Ny4yMjAuMjIwILc1EUAgbyJdPivYItf9aR6hwzzI1maNDL4Ev6vKQ_t5GzIuZG5zY3J5cHQtY2VydC5vcGVuZG5zLmNvbQ", PrimaryIp = "208.67.222.222", SecondaryIp = "208.67.220.220", PrimaryIpv6 = "2620:119:35::35", Port = 443, Filtering = DnsFilteringCapability.Malware, SupportsDnssec = true, NoLogPolicy = false, GroupName = "Security" },

        // 5. AdGuard
        new() { Id = "adguard-doh", Name = "AdGuard DNS (DoH)", Provider = "AdGuard DNS", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://dns.adguard-dns.com/dns-query", PrimaryIp = "94.140.14.14", SecondaryIp = "94.140.15.15", PrimaryIpv6 = "2a10:50c0::ad1:ff", Port = 443, Filtering = DnsFilteringCapability.AdsAndTrackers, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Ad-Blocking" },
        new() { Id = "adguard-dot", Name = "AdGuard DNS (DoT)", Provider = "AdGuard DNS", Protocol = DnsProtocol.DnsOverTls, Endpoint = "dns.adguard-dns.com", PrimaryIp = "94.140.14.14", SecondaryIp = "94.140.15.15", PrimaryIpv6 = "2a10:50c0::ad1:ff", Port = 853, Filtering = DnsFilteringCapability.AdsAndTrackers, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Ad-Blocking" },
        new() { Id = "adguard-dnscrypt", Name = "AdGuard DNS (DNSCrypt)", Provider = "AdGuard DNS", Protocol = DnsProtocol.DnsCrypt, Endpoint = "sdns://AQMAAAAAAAAAETk0LjE0MC4xNC4xNDo1NDQzINErR_JS3PLCu_iZEIbq95zkSV2LFsigxDIuUso_OQhzIjIuZG5zY3J5cHQuZGVmYXVsdC5uczEuYWRndWFyZC5jb20", PrimaryIp = "94.140.14.14", SecondaryIp = "94.140.15.15", PrimaryIpv6 = "2a10:50c0::ad1:ff", Port = 5443, Filtering = DnsFilteringCapability.AdsAndTrackers, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Ad-Blocking" },

        // 6. Control D
        new() { Id = "controld-unfiltered-doh", Name = "Control D Unfiltered (DoH)", Provider = "Control D", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://freedns.controld.com/p0", PrimaryIp = "76.76.2.0", SecondaryIp = "76.76.10.0", PrimaryIpv6 = "2606:1a40::", Port = 443, Filtering = DnsFilteringCapability.None, SupportsDnssec = true, NoLogPolicy = true, GroupName = "General" },
        new() { Id = "controld-malware-doh", Name = "Control D Malware Filter (DoH)", Provider = "Control D", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://freedns.controld.com/p1", PrimaryIp = "76.76.2.1", SecondaryIp = "76.76.10.1", PrimaryIpv6 = "2606:1a40::1", Port = 443, Filtering = DnsFilteringCapability.Malware, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Security" },
        new() { Id = "controld-ads-dot", Name = "Control D Ads & Trackers (DoT)", Provider = "Control D", Protocol = DnsProtocol.DnsOverTls, Endpoint = "p2.freedns.controld.com", PrimaryIp = "76.76.2.2", SecondaryIp = "76.76.10.2", PrimaryIpv6 = "2606:1a40::2", Port = 853, Filtering = DnsFilteringCapability.AdsAndTrackers, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Ad-Blocking" },

        // 7. NextDNS
        new() { Id = "nextdns-doh", Name = "NextDNS Anycast (DoH)", Provider = "NextDNS", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://dns.nextdns.io/dns-query", PrimaryIp = "45.90.28.0", SecondaryIp = "45.90.30.0", PrimaryIpv6 = "2a07:a8c0::", Port = 443, Filtering = DnsFilteringCapability.AdsAndTrackers, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Privacy" },
        new() { Id = "nextdns-dot", Name = "NextDNS Anycast (DoT)", Provider = "NextDNS", Protocol = DnsProtocol.DnsOverTls, Endpoint = "dns.nextdns.io", PrimaryIp = "45.90.28.0", SecondaryIp = "45.90.30.0", PrimaryIpv6 = "2a07:a8c0::", Port = 853, Filtering = DnsFilteringCapability.AdsAndTrackers, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Privacy" },

        // 8. Mullvad
        new() { Id = "mullvad-doh", Name = "Mullvad Public DNS (DoH)", Provider = "Mullvad DNS", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://dns.mullvad.net/dns-query", PrimaryIp = "194.242.2.2", SecondaryIp = "194.242.2.3", PrimaryIpv6 = "2a07:e340::2", Port = 443, Filtering = DnsFilteringCapability.None, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Privacy" },
        new() { Id = "mullvad-adblock-doh", Name = "Mullvad Ad-Blocking (DoH)", Provider = "Mullvad DNS", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://adblock.dns.mullvad.net/dns-query", PrimaryIp = "194.242.2.3", SecondaryIp = "194.242.2.2", PrimaryIpv6 = "2a07:e340::3", Port = 443, Filtering = DnsFilteringCapability.AdsAndTrackers, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Privacy" },
        new() { Id = "mullvad-dot", Name = "Mullvad Public DNS (DoT)", Provider = "Mullvad DNS", Protocol = DnsProtocol.DnsOverTls, Endpoint = "dns.mullvad.net", PrimaryIp = "194.242.2.2", SecondaryIp = "194.242.2.3", PrimaryIpv6 = "2a07:e340::2", Port = 853, Filtering = DnsFilteringCapability.None, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Privacy" },

        // 9. DNS0.eu
        new() { Id = "dns0-zero-doh", Name = "DNS0.eu ZERO Security (DoH)", Provider = "DNS0", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://zero.dns0.eu/", PrimaryIp = "193.110.81.9", SecondaryIp = "185.253.5.9", PrimaryIpv6 = "2a0f:fc80::9", Port = 443, Filtering = DnsFilteringCapability.Malware, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Security" },
        new() { Id = "dns0-zero-dot", Name = "DNS0.eu ZERO Security (DoT)", Provider = "DNS0", Protocol = DnsProtocol.DnsOverTls, Endpoint = "zero.dns0.eu", PrimaryIp = "193.110.81.9", SecondaryIp = "185.253.5.9", PrimaryIpv6 = "2a0f:fc80::9", Port = 853, Filtering = DnsFilteringCapability.Malware, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Security" },
        new() { Id = "dns0-kids-doh", Name = "DNS0.eu KIDS Family (DoH)", Provider = "DNS0", Protocol = DnsProtocol.DnsOverHttps, Endpoint = "https://kids.dns0.eu/", PrimaryIp = "193.110.81.1", SecondaryIp = "185.253.5.1", PrimaryIpv6 = "2a0f:fc80::1", Port = 443, Filtering = DnsFilteringCapability.Family, SupportsDnssec = true, NoLogPolicy = true, GroupName = "Security" }
    ];
}
