/*
 * Describes a local DNS rewrite rule that answers a matching domain pattern with a fixed A, AAAA
 * or CNAME value, and checks such a rule before use. Validate first runs the pattern check shared
 * with routing rules in RoutingMatcher, then checks the TTL range, then checks the target value
 * for the record type. It returns the first failure message, or (true, null) when every check
 * passes.
 */
namespace GarleDex.Core.Models;

public sealed record LocalDnsRewriteRule
{
    public required string Id { get; init; }
    public required string Pattern { get; init; }
    public RoutingMatchKind MatchKind { get; init; } = RoutingMatchKind.Exact;
    public LocalDnsRewriteRecordType RecordType { get; init; } = LocalDnsRewriteRecordType.A;
    public required string TargetValue { get; init; }
    /// <summary>
    /// Default TTL is 60 seconds; Validate accepts 1 to 86400 (one day) inclusive.
    /// </summary>
    public int TtlSeconds { get; init; } = 60;
    public bool IsEnabled { get; init; } = true;
    public string Note { get; init; } = string.Empty;
}

public static class LocalDnsRewriteValidator
{
    public static (bool IsValid, string? ErrorMessage) Validate(LocalDnsRewriteRule rule)
    {
        ArgumentNullException.ThrowIfNull(rule);

        // Because the pattern check is shared, '*' is accepted only for the Wildcard match kind; a
        // null message from the matcher falls back to a generic one.
        if (!RoutingMatcher.IsValidPattern(rule.Pattern, rule.MatchKind, out var patternError))
        {
            return (false, patternError ?? "Invalid domain pattern.");
        }

        if (rule.TtlSeconds is < 1 or > 86400)
        {
            return (false, "TTL must be between 1 and 86400 seconds.");
        }

        // A null target becomes empty, which then fails every branch below instead of throwing.
        var targetValue = rule.TargetValue?.Trim() ?? string.Empty;
        switch (rule.RecordType)
        {
            case LocalDnsRewriteRecordType.A:
                // The address family check rejects IPv6 text such as '::1', which TryParse would
                // otherwise accept for an A record.
                if (!System.Net.IPAddress.TryParse(targetValue, out var ipv4)
                    || ipv4.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    return (false, "Target value for A record must be a valid IPv4 address.");
                }
                break;
            case LocalDnsRewriteRecordType.AAAA:
                if (!System.Net.IPAddress.TryParse(targetValue, out var ipv6)
                    || ipv6.AddressFamily != System.Net.Sockets.AddressFamily.InterNetworkV6)
                {
                    return (false, "Target value for AAAA record must be a valid IPv6 address.");
                }
                break;
            case LocalDnsRewriteRecordType.CNAME:
                // The target is trimmed, stripped of trailing dots and lowercased first, so
                // 'Example.COM.' is checked as 'example.com'.
                if (!IsValidHostName(RoutingMatcher.NormalizeDomain(targetValue)))
                {
                    return (false, "Target value for CNAME record must be a valid domain name.");
                }
                break;
            default:
                return (false, "Unsupported local rewrite record type.");
        }

        return (true, null);
    }

    private static bool IsValidHostName(string domain)
    {
        // 253 characters is the DNS limit for a full name; '*' is refused so a CNAME target can
        // never be a wildcard.
        if (string.IsNullOrWhiteSpace(domain) || domain.Length > 253 || domain.Contains('*', StringComparison.Ordinal))
        {
            return false;
        }

        var labels = domain.Split('.');
        foreach (var label in labels)
        {
            // Empty labels come from leading or doubled dots, e.g. 'a..b' splits into 'a', '', 'b'
            // and fails.
            if (label.Length is > 63 or 0)
            {
                return false;
            }

            if (label.StartsWith('-') || label.EndsWith('-'))
            {
                return false;
            }

            foreach (var ch in label)
            {
                // Only ASCII letters, digits, hyphens and underscores pass, so names with
                // non-ASCII characters are rejected.
                if (!char.IsAsciiLetterOrDigit(ch) && ch != '-' && ch != '_')
                {
                    return false;
                }
            }
        }

        return true;
    }
}
