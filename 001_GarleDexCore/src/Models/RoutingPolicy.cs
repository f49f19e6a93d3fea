/*
 * Matches queried domain names against rule patterns and supplies the built-in routing profiles
 * with their default rules. Domains and patterns go through NormalizeDomain (trim, drop trailing
 * dots, lowercase) before they are compared. IsValidPattern checks a pattern on its own, while
 * IsMatch compares an already normalized domain against a pattern by Exact, DomainSuffix or
 * Wildcard kind. Simple '*.name' wildcards are handled by string comparison; other wildcard
 * patterns become regular expressions kept in a size-capped cache shared across threads.
 * BuiltInRoutingProfiles ties rules to profiles through ProfileId and names resolvers only by
 * string ids.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;

namespace GarleDex.Core.Models;

public static class RoutingMatcher
{
    /// <summary>
    /// Shared by all callers on any thread and keyed by normalized pattern with ordinal comparison,
    /// so equal patterns reuse one compiled regex.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Regex> WildcardRegexCache = new(StringComparer.Ordinal);
    /// <summary>
    /// Once this many entries exist, the whole cache is dropped rather than evicting single
    /// entries.
    /// </summary>
    private const int MaxCompiledWildcardCache = 512;

    public static string NormalizeDomain(string? domain)
    {
        // Null, empty or whitespace-only input yields an empty string, which IsMatch and
        // IsValidPattern treat as no domain.
        if (string.IsNullOrWhiteSpace(domain))
        {
            return string.Empty;
        }

        // Trailing dots are removed, so the fully qualified form 'Example.com.' and 'example.com'
        // both become 'example.com'.
        return domain.Trim().TrimEnd('.').ToLowerInvariant();
    }

    public static bool IsValidPattern(string? pattern, RoutingMatchKind matchKind, out string? errorMessage)
    {
        // Control characters are checked on the raw text before trimming, so a tab or newline at
        // either end is rejected rather than trimmed away.
        if (string.IsNullOrWhiteSpace(pattern) || pattern.Any(ch => char.IsControl(ch) || ch == '\u2028' || ch == '\u2029'))
        {
            errorMessage = "Domain pattern is required and must not contain control characters.";
            return false;
        }

        var normalized = NormalizeDomain(pattern);
        // A pattern made only of dots, such as '...', passes the whitespace check but normalizes
        // to empty.
        if (string.IsNullOrEmpty(normalized))
        {
            errorMessage = "Domain pattern is required.";
            return false;
        }

        // Refusing colons and slashes rules out ports, URLs and IPv6 literals as patterns.
        if (normalized.Contains(' ') || normalized.Contains('/') || normalized.Contains(':') || normalized.Contains(';') || normalized.Contains('\'') || normalized.Contains('"') || normalized.Contains('\\'))
        {
            errorMessage = "Domain pattern must not contain spaces, slashes, ports, quotes, or control characters.";
            return false;
        }

        // Exact and DomainSuffix patterns may not contain '*'; '?' is not checked here.
        if (matchKind != RoutingMatchKind.Wildcard && normalized.Contains('*'))
        {
            errorMessage = "Wildcard '*' is only allowed when match type is Wildcard.";
            return false;
        }

        errorMessage = null;
        return true;
    }

    public static bool IsMatch(string normalizedDomain, string rulePattern, RoutingMatchKind matchKind)
    {
        // Only the pattern is normalized here; the domain is expected to arrive already normalized
        // by the caller.
        if (string.IsNullOrEmpty(normalizedDomain) || string.IsNullOrWhiteSpace(rulePattern))
        {
            return false;
        }

        var normalizedPattern = NormalizeDomain(rulePattern);
        if (string.IsNullOrEmpty(normalizedPattern))
        {
            return false;
        }

        switch (matchKind)
        {
            case RoutingMatchKind.Exact:
                return string.Equals(normalizedDomain, normalizedPattern, StringComparison.OrdinalIgnoreCase);

            case RoutingMatchKind.DomainSuffix:
            // A leading '*.' or '.' is stripped, so 'steampowered.com', '.steampowered.com' and
            // '*.steampowered.com' all match the apex and every subdomain.
            if (normalizedPattern.StartsWith("*.", StringComparison.Ordinal))
            {
                normalizedPattern = normalizedPattern[2..];
            }
            else if (normalizedPattern.StartsWith('.'))
            {
                normalizedPattern = normalizedPattern[1..];
            }
            // The added '.' stops partial label matches: 'store.steampowered.com' matches
            // 'steampowered.com' but 'notsteampowered.com' does not.
            return string.Equals(normalizedDomain, normalizedPattern, StringComparison.OrdinalIgnoreCase)
                || normalizedDomain.EndsWith("." + normalizedPattern, StringComparison.OrdinalIgnoreCase);
        case RoutingMatchKind.Wildcard:
            // A '*.name' pattern with no further '*' or '?' takes a string path that also matches
            // the bare apex: '*.riotgames.com' matches both 'riotgames.com' and
            // 'na.riotgames.com'. The regex form '^.*\.riotgames\.com$' would require a dot before
            // the apex.
            if (normalizedPattern.StartsWith("*.", StringComparison.Ordinal)
                && !normalizedPattern[2..].Contains('*')
                && !normalizedPattern[2..].Contains('?'))
            {
                var apex = normalizedPattern[2..];
                return string.Equals(normalizedDomain, apex, StringComparison.OrdinalIgnoreCase)
                    || normalizedDomain.EndsWith("." + apex, StringComparison.OrdinalIgnoreCase);
            }

            // Other patterns, such as 'ads.*', go through a regex; a match that exceeds the 50 ms
            // timeout is reported as no match instead of throwing.
            try
            {
                return GetOrCreateWildcardRegex(normalizedPattern).IsMatch(normalizedDomain);
            }
            catch (RegexMatchTimeoutException)
            {
                return false;
            }

            default:
                return false;
        }
    }

    private static Regex GetOrCreateWildcardRegex(string normalizedPattern)
    {
        // Lookup comes first, so a cached pattern is not compiled again.
        if (WildcardRegexCache.TryGetValue(normalizedPattern, out var cachedRegex))
        {
            return cachedRegex;
        }

        // Clearing when full keeps the cache bounded at about 512 compiled regexes; patterns used
        // afterwards are simply compiled again.
        if (WildcardRegexCache.Count >= MaxCompiledWildcardCache)
        {
            WildcardRegexCache.Clear();
        }

        // Escape turns '*' into '\*' and '?' into '\?', which are then replaced by '.*' and '.',
        // so every other character stays literal; 'ads.*' becomes '^ads\..*$'. The anchors force a
        // match on the whole name.
        var regexPattern = "^" + Regex.Escape(normalizedPattern).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        // Compiled for repeated use; CultureInvariant keeps case-insensitive matching independent
        // of the current culture, and the 50 ms timeout bounds each match.
        var compiledRegex = new Regex(
            regexPattern,
            RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(50));

        // If another thread stored the same pattern first, GetOrAdd returns that stored instance
        // and this one is discarded.
        return WildcardRegexCache.GetOrAdd(normalizedPattern, compiledRegex);
    }
}

public static class BuiltInRoutingProfiles
{
    /// <summary>
    /// Profile ids that rules reference through ProfileId; the resolver ids in the rules below are
    /// plain strings that are not checked here.
    /// </summary>
    public const string GamingProfileId = "gaming";
    public const string PrivacyProfileId = "privacy";
    public const string SecurityProfileId = "security";
    public const string CustomProfileId = "custom";

    /// <summary>
    /// Builds new rule objects and a new list on each call, so callers may change or keep the
    /// result without affecting later calls. Some patterns appear in more than one profile with
    /// different resolvers and priorities, e.g. 'steampowered.com' under both gaming and privacy.
    /// </summary>
    public static IReadOnlyList<DnsRoutingRule> CreateDefaultRules()
    {
        return
        [
            new()
            {
                Id = "rule-gaming-steam-1",
                ProfileId = GamingProfileId,
                Name = "Steam Community",
                Pattern = "steamcommunity.com",
                MatchKind = RoutingMatchKind.DomainSuffix,
                ResolverId = "cloudflare-doh",
                Priority = 10
            },
            new()
            {
                Id = "rule-gaming-steam-2",
                ProfileId = GamingProfileId,
                Name = "Steam Store & CDN",
                Pattern = "steampowered.com",
                MatchKind = RoutingMatchKind.DomainSuffix,
                ResolverId = "cloudflare-doh",
                Priority = 10
            },
            new()
            {
                Id = "rule-gaming-riot",
                ProfileId = GamingProfileId,
                Name = "Riot Games",
                Pattern = "*.riotgames.com",
                MatchKind = RoutingMatchKind.Wildcard,
                ResolverId = "cloudflare-doh",
                Priority = 20
            },
            new()
            {
                Id = "rule-gaming-epic",
                ProfileId = GamingProfileId,
                Name = "Epic Games",
                Pattern = "epicgames.com",
                MatchKind = RoutingMatchKind.DomainSuffix,
                ResolverId = "cloudflare-doh",
                Priority = 20
            },
            new()
            {
                Id = "rule-gaming-battlenet",
                ProfileId = GamingProfileId,
                Name = "Battle.net & Blizzard",
                Pattern = "battle.net",
                MatchKind = RoutingMatchKind.DomainSuffix,
                ResolverId = "google-doh",
                Priority = 30
            },
            new()
            {
                Id = "rule-gaming-pubg",
                ProfileId = GamingProfileId,
                Name = "PUBG Lobby",
                Pattern = "playbattlegrounds.com",
                MatchKind = RoutingMatchKind.DomainSuffix,
                ResolverId = "cloudflare-doh",
                Priority = 25
            },
            new()
            {
                Id = "rule-gaming-pubg-core",
                ProfileId = GamingProfileId,
                Name = "PUBG Core",
                Pattern = "pubg.com",
                MatchKind = RoutingMatchKind.DomainSuffix,
                ResolverId = "cloudflare-doh",
                Priority = 25
            },
            new()
            {
                Id = "rule-gaming-ads",
                ProfileId = GamingProfileId,
                Name = "Telemetry & Ads Filter",
                Pattern = "*.doubleclick.net",
                MatchKind = RoutingMatchKind.Wildcard,
                ResolverId = "adguard-doh",
                Priority = 50
            },
            new()
            {
                Id = "rule-privacy-search",
                ProfileId = PrivacyProfileId,
                Name = "Search & Knowledge",
                Pattern = "*.wikipedia.org",
                MatchKind = RoutingMatchKind.Wildcard,
                ResolverId = "mullvad-doh",
                Priority = 10
            },
            new()
            {
                Id = "rule-privacy-ads",
                ProfileId = PrivacyProfileId,
                Name = "Ad-Blocked Browsing",
                Pattern = "ads.*",
                MatchKind = RoutingMatchKind.Wildcard,
                ResolverId = "mullvad-adblock-doh",
                Priority = 20
            },
            new()
            {
                Id = "rule-privacy-gaming-bypass",
                ProfileId = PrivacyProfileId,
                Name = "Steam Direct CDN",
                Pattern = "steampowered.com",
                MatchKind = RoutingMatchKind.DomainSuffix,
                ResolverId = "cloudflare-doh",
                Priority = 30
            },
            new()
            {
                Id = "rule-security-zero",
                ProfileId = SecurityProfileId,
                Name = "High-Security Zero Trust",
                Pattern = "*.login.live.com",
                MatchKind = RoutingMatchKind.Wildcard,
                ResolverId = "dns0-zero-doh",
                Priority = 10
            },
            new()
            {
                Id = "rule-security-quad9",
                ProfileId = SecurityProfileId,
                Name = "Microsoft Identity",
                Pattern = "microsoftonline.com",
                MatchKind = RoutingMatchKind.DomainSuffix,
                ResolverId = "quad9-doh",
                Priority = 20
            },
            new()
            {
                Id = "rule-custom-example",
                ProfileId = CustomProfileId,
                Name = "Example Custom Rule",
                Pattern = "steamcommunity.com",
                MatchKind = RoutingMatchKind.DomainSuffix,
                ResolverId = "cloudflare-doh",
                Priority = 10
            }
        ];
    }

    /// <summary>
    /// Built once and shared by all callers; there is one entry per profile id constant above, and
    /// each one is flagged IsBuiltIn.
    /// </summary>
    public static IReadOnlyList<DnsRoutingProfile> All { get; } =
    [
        new()
        {
            // Reusing the constants keeps profile ids spelled the same as the ProfileId values in
            // CreateDefaultRules.
            Id = GamingProfileId,
            Name = "Gaming",
            Description = "Routes Steam, Riot Games, Epic Games, Battle.net, EA and Ubisoft domains to low-latency resolvers.",
            FallbackResolverId = "cloudflare-doh",
            IsBuiltIn = true
        },
        new()
        {
            Id = PrivacyProfileId,
            Name = "Privacy",
            Description = "Routes browsing and search domains through no-log encrypted resolvers.",
            FallbackResolverId = "mullvad-doh",
            IsBuiltIn = true
        },
        new()
        {
            Id = SecurityProfileId,
            Name = "Security",
            Description = "Routes traffic through malware and phishing filtering resolvers.",
            FallbackResolverId = "quad9-doh",
            IsBuiltIn = true
        },
        new()
        {
            Id = CustomProfileId,
            Name = "Custom",
            Description = "User-defined domain routing rules and fallback resolver.",
            FallbackResolverId = "cloudflare-doh",
            IsBuiltIn = true
        }
    ];
}
