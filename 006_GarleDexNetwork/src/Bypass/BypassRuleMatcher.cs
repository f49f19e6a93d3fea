/*
 * Decides which bypass mode each host gets and keeps a short-lived, per-host memory of strategies
 * learned at runtime. EvaluateDecision normalizes the host and sends local, private and excluded
 * hosts direct. It then takes the first enabled rule that matches, lets an active learned strategy
 * replace an AutoHybrid result, and otherwise falls back to the coverage settings.
 * RecordLearnedHost writes hints into a concurrent dictionary with a 30-minute expiry, and every
 * reader removes expired entries as it meets them. ParseHostAndPort and NormalizeHost turn user
 * input into the lowercase host form that all lookups use.
 */
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;

namespace GarleDex.Network.Bypass;

public sealed class BypassRuleMatcher
{
    /// <summary>
    /// Size limit for learned hosts: when it is reached, RecordLearnedHost first removes expired
    /// entries and, if the count is still at the limit, clears every hint.
    /// </summary>
    private const int MaxLearnedHosts = 2048;
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, LearnedHostEntry> _learnedHosts = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// An entry counts as gone once ExpiresAt &lt;= now; every reader in this class applies that
    /// test.
    /// </summary>
    private static readonly TimeSpan AdaptiveHintTtl = TimeSpan.FromMinutes(30);

    public BypassMode Evaluate(string host, BypassSettings settings)
    {
        return EvaluateDecision(host, settings).Mode;
    }

    /// <summary>
    /// Precedence is: empty or excluded host, then the first enabled matching rule, then the
    /// learned strategy, then coverage and default. Strategy is non-null only when a learned entry
    /// chose the mode.
    /// </summary>
    public (BypassMode Mode, LearnedHostStrategy? Strategy) EvaluateDecision(string host, BypassSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var normalizedHost = NormalizeHost(host);
        if (string.IsNullOrEmpty(normalizedHost) || IsDirectExcluded(normalizedHost, settings.DirectExclusionDomains))
            return (BypassMode.Direct, null);

        // Upstream counts as available only when it is enabled and its kind is not the enum's
        // default value; this decides whether an UpstreamTunnel hint can apply.
        var upstreamAvailable = settings.Upstream.Enabled && settings.Upstream.Kind != default(UpstreamTunnelKind);
        // The lookup also removes this host's entry if it has expired.
        var learnedActive = TryGetActiveLearnedEntry(normalizedHost, out var learnedEntry);

        if (settings.Rules is not null)
        {
            foreach (var rule in settings.Rules)
            {
                // Rules are checked in list order and the first enabled match ends the search, so
                // a later rule never overrides an earlier one.
                if (!rule.Enabled || !RoutingMatcher.IsMatch(normalizedHost, rule.Pattern, rule.MatchKind))
                    continue;

                // Only an AutoHybrid rule can be replaced by a learned strategy. If the mapping
                // yields null, for example UpstreamTunnel with no upstream available, the rule's
                // own mode is returned.
                if (rule.Mode is BypassMode.AutoHybrid && learnedActive && learnedEntry is not null
                    && settings.EnableSmartSelfHealing)
                {
                    var adaptive = MapLearnedMode(learnedEntry.Strategy, upstreamAvailable);
                    if (adaptive is not null)
                        return (adaptive.Value, learnedEntry.Strategy);
                }

                return (rule.Mode, null);
            }
        }

        // Reached only when no enabled rule matched, so a learned hint applies even to hosts that
        // no rule covers.
        if (learnedActive && learnedEntry is not null && settings.EnableSmartSelfHealing)
        {
            var adaptive = MapLearnedMode(learnedEntry.Strategy, upstreamAvailable);
            if (adaptive is not null)
                return (adaptive.Value, learnedEntry.Strategy);
        }

        // Unmatched hosts use the configured default mode only when coverage is AllWebsitesSmart; any
        // other coverage sends them direct.
        if (settings.CoverageMode != BypassCoverageMode.AllWebsitesSmart)
            return (BypassMode.Direct, null);

        return (settings.DefaultUnmatchedMode, null);
    }

    public void RecordAutoFallbackHint(string host)
    {
        // A DPI failure is stored as an UpstreamTunnel hint, which takes effect only while
        // upstream is available.
        RecordLearnedHost(host, LearnedHostStrategy.UpstreamTunnel, "Auto-fallback after DPI failure");
    }

    public void RecordLearnedHost(string host, LearnedHostStrategy strategy, string reason)
    {
        var normalized = NormalizeHost(host);
        if (string.IsNullOrEmpty(normalized))
            return;

        var now = DateTimeOffset.UtcNow;
        // Example: with 2048 entries of which 10 have expired, the sweep removes those 10 and the
        // new entry is added. If none have expired, all hints are cleared first.
        if (_learnedHosts.Count >= MaxLearnedHosts)
        {
            foreach (var kv in _learnedHosts)
            {
                if (kv.Value.ExpiresAt <= now)
                    _learnedHosts.TryRemove(kv.Key, out _);
            }
            if (_learnedHosts.Count >= MaxLearnedHosts)
                _learnedHosts.Clear();
        }

        // The indexer overwrites any existing entry, so recording a host again replaces its
        // strategy and restarts its 30-minute window.
        _learnedHosts[normalized] = new LearnedHostEntry(
            normalized,
            strategy,
            reason,
            now,
            now.Add(AdaptiveHintTtl));
    }

    public IReadOnlyList<LearnedHostEntry> GetLearnedHosts()
    {
        var now = DateTimeOffset.UtcNow;
        var list = new List<LearnedHostEntry>();
        // ConcurrentDictionary permits removal during enumeration, so expired entries are pruned
        // while the list is built. The result is sorted newest first.
        foreach (var kv in _learnedHosts)
        {
            if (kv.Value.ExpiresAt <= now)
            {
                _learnedHosts.TryRemove(kv.Key, out _);
                continue;
            }

            list.Add(kv.Value);
        }

        list.Sort((a, b) => b.LearnedAt.CompareTo(a.LearnedAt));
        return list;
    }

    /// <summary>
    /// Counts only unexpired entries and prunes the rest, so the result can be lower than the
    /// dictionary's raw Count.
    /// </summary>
    public int ActiveLearnedHostCount
    {
        get
        {
            var now = DateTimeOffset.UtcNow;
            var count = 0;
            foreach (var kv in _learnedHosts)
            {
                if (kv.Value.ExpiresAt <= now)
                {
                    _learnedHosts.TryRemove(kv.Key, out _);
                    continue;
                }
                count++;
            }
            return count;
        }
    }

    public void ClearHints() => _learnedHosts.Clear();

    private bool TryGetActiveLearnedEntry(string normalizedHost, out LearnedHostEntry? entry)
    {
        if (_learnedHosts.TryGetValue(normalizedHost, out var stored))
        {
            if (stored.ExpiresAt > DateTimeOffset.UtcNow)
            {
                entry = stored;
                return true;
            }

            _learnedHosts.TryRemove(normalizedHost, out _);
        }

        entry = null;
        return false;
    }

    /// <summary>
    /// Returns null when a learned strategy cannot be applied, and callers then fall through to
    /// their next step.
    /// </summary>
    internal static BypassMode? MapLearnedMode(LearnedHostStrategy strategy, bool upstreamAvailable)
    {
        return strategy switch
        {
            LearnedHostStrategy.Direct => BypassMode.Direct,
            LearnedHostStrategy.EscalatedDpi16B => BypassMode.DpiFragment,
            LearnedHostStrategy.UpstreamTunnel => upstreamAvailable ? BypassMode.UpstreamTunnel : null,
            _ => null
        };
    }

    /// <summary>
    /// Checks run in this order: literal localhost, then loopback, private or link-local IP
    /// literals, then built-in exclusions, then custom patterns. Blank custom patterns are skipped.
    /// </summary>
    public static bool IsDirectExcluded(string normalizedHost, IEnumerable<string>? customExclusions)
    {
        if (string.Equals(normalizedHost, "localhost", StringComparison.OrdinalIgnoreCase))
            return true;

        if (System.Net.IPAddress.TryParse(normalizedHost, out var ip))
        {
            var mapped = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
            if (System.Net.IPAddress.IsLoopback(mapped) || IsPrivateOrLinkLocal(mapped))
                return true;
        }

        foreach (var builtIn in BuiltInBypassRules.DefaultDirectExclusions)
        {
            if (MatchesExclusion(normalizedHost, builtIn))
                return true;
        }

        if (customExclusions is not null)
        {
            foreach (var pattern in customExclusions)
            {
                if (!string.IsNullOrWhiteSpace(pattern) && MatchesExclusion(normalizedHost, pattern))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Blank input returns an empty host with the default port. HasExplicitPort is true only when a
    /// valid port was actually written.
    /// </summary>
    public static (string Host, int Port, bool HasExplicitPort) ParseHostAndPort(string input, int defaultPort = 443)
    {
        if (string.IsNullOrWhiteSpace(input))
            return (string.Empty, defaultPort, false);

        var text = input.Trim();
        var schemeIdx = text.IndexOf("://", StringComparison.Ordinal);
        if (schemeIdx >= 0)
        {
            // Uri reports the scheme's default port even when the input has none, so the authority
            // text is inspected to see whether a port was typed.
            if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && !string.IsNullOrWhiteSpace(uri.Host))
            {
                var authority = text[(schemeIdx + 3)..];
                var authorityStop = authority.IndexOfAny(new[] { '/', '?', '#' });
                if (authorityStop >= 0)
                    authority = authority[..authorityStop];
                // LastIndexOf returns -1 when there is no '@', so adding 1 keeps the whole
                // authority.
                authority = authority[(authority.LastIndexOf('@') + 1)..];
                var portWritten = authority.LastIndexOf(':') > authority.LastIndexOf(']') && !authority.EndsWith(':');
                var hasPort = uri.Port > 0 && (!uri.IsDefaultPort || portWritten);
                return (NormalizeHost(uri.Host), hasPort ? uri.Port : defaultPort, hasPort);
            }
            // When Uri cannot parse the input, the scheme is dropped and the rest is parsed by
            // hand below.
            text = text[(schemeIdx + 3)..];
        }

        var authorityEnd = text.IndexOfAny(new[] { '/', '?', '#' });
        if (authorityEnd >= 0)
            text = text[..authorityEnd];

        if (text.StartsWith('['))
        {
            var close = text.IndexOf(']');
            // close > 1 requires at least one character inside the brackets. A port after "]:"
            // must be 1–65535; otherwise the default port is used and HasExplicitPort is false.
            if (close > 1)
            {
                var bracketHost = NormalizeHost(text[..(close + 1)]);
                if (close + 1 < text.Length && text[close + 1] == ':')
                {
                    if (int.TryParse(text[(close + 2)..], out var bp) && bp is > 0 and <= 65_535)
                        return (bracketHost, bp, true);
                }
                return (bracketHost, defaultPort, false);
            }
        }

        // Only a single colon is read as host:port, so a bare IPv6 address such as ::1 is kept
        // whole. "example.com:8080" gives ("example.com", 8080, true), and "example.com:abc" gives
        // the default port with false.
        if (text.Count(c => c == ':') == 1)
        {
            var idx = text.IndexOf(':');
            if (int.TryParse(text[(idx + 1)..], out var port) && port is > 0 and <= 65_535)
                return (NormalizeHost(text[..idx]), port, true);

            return (NormalizeHost(text[..idx]), defaultPort, false);
        }

        return (NormalizeHost(text), defaultPort, false);
    }

    /// <summary>
    /// " [FE80::1] " becomes "fe80::1" and "Example.COM." becomes "example.com". "[]" is not
    /// unwrapped because its length is not greater than 2.
    /// </summary>
    public static string NormalizeHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
            return string.Empty;

        var normalized = host.Trim();

        if (normalized.StartsWith('[') && normalized.EndsWith(']') && normalized.Length > 2)
            normalized = normalized[1..^1];

        return normalized.TrimEnd('.').ToLowerInvariant();
    }

    private static bool MatchesExclusion(string normalizedHost, string pattern)
    {
        var domainPattern = RoutingMatcher.NormalizeDomain(pattern);
        if (string.IsNullOrEmpty(domainPattern))
            return false;

        // Patterns containing * or ? are matched as wildcards and all others exactly; a pattern
        // that is empty after normalization never matches.
        if (domainPattern.Contains('*') || domainPattern.Contains('?'))
            return RoutingMatcher.IsMatch(normalizedHost, domainPattern, RoutingMatchKind.Wildcard);

        return RoutingMatcher.IsMatch(normalizedHost, domainPattern, RoutingMatchKind.Exact);
    }

    private static bool IsPrivateOrLinkLocal(System.Net.IPAddress ip)
    {
        if (ip.IsIPv4MappedToIPv6)
            ip = ip.MapToIPv4();

        // IPv6 addresses match on link-local, site-local or unique-local. IPv4 addresses match
        // 10/8, 127/8, 169.254/16, 172.16–172.31 and 192.168/16, and any other address family
        // returns false.
        if (ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
            return ip.IsIPv6LinkLocal || ip.IsIPv6SiteLocal || ip.IsIPv6UniqueLocal;

        if (ip.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            return false;

        var octets = ip.GetAddressBytes();
        return octets[0] switch
        {
            10 => true,
            127 => true,
            169 when octets[1] == 254 => true,
            172 when octets[1] is >= 16 and <= 31 => true,
            192 when octets[1] == 168 => true,
            _ => false
        };
    }
}
