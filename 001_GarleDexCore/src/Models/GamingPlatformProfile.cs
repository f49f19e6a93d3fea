/*
 * Defines an immutable profile that ties a platform name to a list of domains, and a static
 * catalog of built-in profiles plus a default domain list for benchmarks. Both lists are built
 * once by static initialization and exposed read-only. Every built-in entry sets IsBuiltIn, and
 * none sets PreferredResolverId. Several domains appear in more than one profile, so code that
 * merges profiles should expect duplicates.
 */
namespace GarleDex.Core.Models;

/// <summary>
/// A gaming platform profile that maps a human-friendly name to a set of domains.
/// Used to power one-click profiles ("Steam") and domain resolution-time prioritization/overrides.
/// </summary>
public sealed record GamingPlatformProfile
{
    /// <summary>
    /// Plain string with no format check here; every built-in entry uses the "gaming-" prefix.
    /// </summary>
    public required string Id { get; init; }

    /// <summary>
    /// User-facing display name (e.g., "Steam", "Riot Games").
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Domains associated with this platform. These are used by PlatformGamingPack and
    /// one-click profile generation.
    /// </summary>
    public required IReadOnlyList<string> Domains { get; init; }

    /// <summary>
    /// Optional preferred resolver ID for this profile.
    /// When set, domain-to-resolver routing may prefer this resolver.
    /// </summary>
    public string? PreferredResolverId { get; init; }

    /// <summary>
    /// Indicates whether this profile is built-in (vs. user-defined).
    /// </summary>
    public bool IsBuiltIn { get; init; }
}

/// <summary>
/// Canonical built-in gaming platform profiles.
/// </summary>
public static class BuiltInGamingProfiles
{
    /// <summary>
    /// Exposed as a constant so callers can find the General Gaming entry by ID without matching on
    /// names; that catalog entry uses this same constant, which keeps the two in step.
    /// </summary>
    public const string GeneralGamingId = "gaming-general";

    /// <summary>
    /// Collection expression assigned to a get-only auto-property, so the list is created once
    /// during the type's static initialization and the same instance is returned on every access.
    /// Order follows declaration: seven single-platform profiles, then General Gaming, then Custom.
    /// </summary>
    public static IReadOnlyList<GamingPlatformProfile> All { get; } =
    [
        new GamingPlatformProfile
        {
            // Domains carry no leading dot or wildcard, and some profiles list a parent domain
            // next to one of its own subdomains (ea.com and ears.ea.com, ubi.com and
            // ubiservices.ubi.com), so the lists are not reduced to minimal sets.
            Id = "gaming-steam",
            Name = "Steam",
            Domains =
            [
                "steampowered.com",
                "steamcommunity.com",
                "steamgames.com",
                "steamstatic.com",
                "steamcontent.com"
            ],
            IsBuiltIn = true
        },
        new GamingPlatformProfile
        {
            Id = "gaming-riot",
            Name = "Riot Games",
            Domains =
            [
                "riotgames.com",
                "pvp.net",
                "leagueoflegends.com",
                "playvalorant.com",
                "riotcdn.net"
            ],
            IsBuiltIn = true
        },
        new GamingPlatformProfile
        {
            Id = "gaming-epic",
            Name = "Epic Games",
            Domains =
            [
                "epicgames.com",
                "unrealengine.com",
                "fortnite.com",
                "ol.epicgames.net"
            ],
            IsBuiltIn = true
        },
        new GamingPlatformProfile
        {
            Id = "gaming-ea",
            Name = "EA Games",
            Domains =
            [
                "ea.com",
                "origin.com",
                "tnt-ea.com",
                "ears.ea.com"
            ],
            IsBuiltIn = true
        },
        new GamingPlatformProfile
        {
            Id = "gaming-ubisoft",
            Name = "Ubisoft Connect",
            Domains =
            [
                "ubisoft.com",
                "ubi.com",
                "uplay.com",
                "ubiservices.ubi.com"
            ],
            IsBuiltIn = true
        },
        new GamingPlatformProfile
        {
            Id = "gaming-battlenet",
            Name = "Battle.net",
            Domains =
            [
                "battle.net",
                "blizzard.com",
                "bnet.com",
                "actual.battle.net"
            ],
            IsBuiltIn = true
        },
        new GamingPlatformProfile
        {
            Id = "gaming-pubg",
            Name = "PUBG: Battlegrounds",
            Domains =
            [
                "pubg.com",
                "playbattlegrounds.com",
                "krafton.com",
                "acs.pubg.com",
                "battlegrounds.com"
            ],
            IsBuiltIn = true
        },
        new GamingPlatformProfile
        {
            Id = GeneralGamingId,
            Name = "General Gaming",
            Domains =
            [
                "steampowered.com",
                "steamcommunity.com",
                "riotgames.com",
                "epicgames.com",
                "ea.com",
                "ubisoft.com",
                "battle.net",
                "playbattlegrounds.com",
                "xboxlive.com",
                "playstation.net"
            ],
            IsBuiltIn = true
        },
        new GamingPlatformProfile
        {
            Id = "gaming-custom",
            Name = "Custom",
            Domains =
            [
                "steamcommunity.com",
                "riotgames.com",
                "epicgames.com"
            ],
            IsBuiltIn = true
        }
    ];

    /// <summary>
    /// Each of these six domains also appears in the General Gaming profile, so a benchmark over
    /// this list samples a subset of that profile. Like All, it is created once and shared.
    /// </summary>
    public static IReadOnlyList<string> DefaultBenchmarkDomains { get; } =
    [
        "steamcommunity.com",
        "steampowered.com",
        "riotgames.com",
        "epicgames.com",
        "battle.net",
        "ea.com"
    ];
}
