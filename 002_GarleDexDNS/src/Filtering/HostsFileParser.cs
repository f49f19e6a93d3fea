/*
 * Reads the text of a downloaded or imported hosts file or domain list and returns the set of
 * domains it names for blocking, or a failure with a message. ParseAndValidate first rejects empty
 * and HTML content. It then accepts three line forms: adblock host rules, bare domains, and hosts
 * entries that start with an IP address. Every candidate goes through
 * RoutingMatcher.NormalizeDomain and then IsValidBlockDomain before it is added, and a list that
 * yields no domain counts as a failure.
 */
using System.Net;
using GarleDex.Core.Models;

namespace GarleDex.DNS.Filtering;

/// <summary>
/// Validates and parses hosts-file / domain-list content for adblock.
/// </summary>
public static class HostsFileParser
{
    /// <summary>
    /// Local and special host names that hosts files map to loopback; they are matched
    /// case-insensitively and never become block entries.
    /// </summary>
    private static readonly HashSet<string> IgnoredHosts = new(StringComparer.OrdinalIgnoreCase)
    {
        "localhost",
        "localhost.localdomain",
        "local",
        "broadcasthost",
        "ip6-localhost",
        "ip6-loopback",
        "ip6-localnet",
        "ip6-mcastprefix",
        "ip6-allnodes",
        "ip6-allrouters",
        "ip6-allhosts",
        "0.0.0.0"
    };

    public static (bool Success, HashSet<string> Domains, string? ErrorMessage) ParseAndValidate(string? content)
    {
        // Case-insensitive set, so "Ads.Example.com" and "ads.example.com" collapse into one
        // entry. The same set is returned on failure, empty or partly filled.
        var domains = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(content))
            return (false, domains, "Downloaded or imported list is empty.");

        // Leading whitespace is skipped so an HTML page that starts with blank lines is still
        // caught; only the start of the content is checked.
        var trimmed = content.AsSpan().TrimStart();
        if (trimmed.StartsWith("<!DOCTYPE", StringComparison.OrdinalIgnoreCase) ||
            trimmed.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
        {
            return (false, domains, "Content appears to be an HTML document rather than a domain or hosts list.");
        }

        using var reader = new StringReader(content);
        string? rawLine;
        while ((rawLine = reader.ReadLine()) is not null)
        {
            var line = rawLine.Trim();
            // Lines starting with '#' are hosts comments and lines starting with '!' are adblock
            // comments.
            if (line.Length == 0 || line.StartsWith('#') || line.StartsWith('!'))
                continue;

            var commentIdx = line.IndexOf('#');
            if (commentIdx >= 0)
            {
                line = line[..commentIdx].Trim();
                if (line.Length == 0)
                    continue;
            }

            // Adblock-style host rule: ||example.com^
            if (line.StartsWith("||", StringComparison.Ordinal) && line.EndsWith('^'))
            {
                // Strips the leading "||" and trailing '^'. A rule with extra options such as
                // "||a.com^$third-party" does not end in '^', so it falls through to the token
                // parsing below, where the '|' character fails validation.
                var hostPart = line[2..^1];
                var adblockDomain = RoutingMatcher.NormalizeDomain(hostPart);
                if (IsValidBlockDomain(adblockDomain))
                    domains.Add(adblockDomain);
                continue;
            }

            // A line with a single token is treated as a bare domain; two or more tokens are read
            // as a hosts entry.
            var parts = line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
            {
                var domainOnly = RoutingMatcher.NormalizeDomain(parts[0]);
                if (IsValidBlockDomain(domainOnly))
                    domains.Add(domainOnly);
            }
            else if (parts.Length >= 2)
            {
                if (!IPAddress.TryParse(parts[0], out _))
                    continue;
                for (var i = 1; i < parts.Length; i++)
                {
                    var candidate = RoutingMatcher.NormalizeDomain(parts[i]);
                    if (IsValidBlockDomain(candidate))
                        domains.Add(candidate);
                }
            }
        }

        if (domains.Count == 0)
            return (false, domains, "No valid domains were found in the list.");

        return (true, domains, null);
    }

    /// <summary>
    /// Rejects names over 253 characters, names without a dot, ignored local names, names reported
    /// as protected by EssentialWindowsDomains, and IP literals. Any remaining name may contain
    /// only letters, digits, '-', '.' and '_'.
    /// </summary>
    private static bool IsValidBlockDomain(string domain)
    {
        if (string.IsNullOrWhiteSpace(domain) || domain.Length > 253 || !domain.Contains('.'))
            return false;
        if (IgnoredHosts.Contains(domain))
            return false;
        if (EssentialWindowsDomains.IsProtected(domain))
            return false;
        if (IPAddress.TryParse(domain, out _))
            return false;

        foreach (var ch in domain)
        {
            if (!char.IsLetterOrDigit(ch) && ch != '-' && ch != '.' && ch != '_')
                return false;
        }

        return true;
    }
}
