namespace GarleDex.Core.Security;

/// <summary>
/// Names the organization behind a connection without going online: by the domain it was looked
/// up under, or by the well-known infrastructure ranges.
/// </summary>
public static class OfflineOrganizationDatabase
{
    private static readonly (string Suffix, string Organization)[] DomainSuffixes =
    [
        ("google.com", "Google"), ("googleapis.com", "Google"), ("gstatic.com", "Google"), ("youtube.com", "Google"),
        ("microsoft.com", "Microsoft"), ("windows.com", "Microsoft"), ("live.com", "Microsoft"), ("office.com", "Microsoft"),
        ("apple.com", "Apple"), ("icloud.com", "Apple"),
        ("amazonaws.com", "Amazon AWS"), ("amazon.com", "Amazon"),
        ("cloudflare.com", "Cloudflare"), ("akamaiedge.net", "Akamai CDN"), ("fastly.net", "Fastly CDN"),
        ("facebook.com", "Meta"), ("fbcdn.net", "Meta"), ("whatsapp.net", "Meta"),
        ("steampowered.com", "Valve"), ("riotgames.com", "Riot Games"), ("epicgames.com", "Epic Games"),
        ("discord.com", "Discord"), ("github.com", "GitHub")
    ];

    /// <summary>Parsed once here, not on every lookup of every connection row.</summary>
    private static readonly (CidrNetwork Network, string Organization)[] Ranges = Array.ConvertAll(
    [
        ("1.1.1.0/24", "Cloudflare"), ("1.0.0.0/24", "Cloudflare"), ("8.8.8.0/24", "Google"), ("8.8.4.0/24", "Google"),
        ("9.9.9.0/24", "Quad9"), ("3.0.0.0/9", "Amazon AWS"), ("52.0.0.0/11", "Amazon AWS"),
        ("151.101.0.0/16", "Fastly CDN"), ("23.0.0.0/12", "Akamai CDN")
    ], r => (CidrNetwork.TryParse(r.Item1, out var network, out _) ? network : default, r.Item2));

    public static bool TryResolve(string ip, string? domain, out OfflineOrgMatch match)
    {
        if (!string.IsNullOrWhiteSpace(domain))
        {
            var host = domain.Trim().TrimEnd('.').ToLowerInvariant();
            foreach (var (suffix, organization) in DomainSuffixes)
            {
                if (host == suffix || host.EndsWith("." + suffix, StringComparison.Ordinal))
                {
                    match = new OfflineOrgMatch(organization);
                    return true;
                }
            }
        }

        if (System.Net.IPAddress.TryParse(ip, out var address))
        {
            foreach (var (network, organization) in Ranges)
            {
                if (network.Contains(address))
                {
                    match = new OfflineOrgMatch(organization);
                    return true;
                }
            }
        }

        match = null!;
        return false;
    }
}
