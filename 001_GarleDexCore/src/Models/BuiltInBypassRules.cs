/*
 * Supplies the built-in catalogue of bypass rules, grouped under three category strings, plus a
 * short list of local host patterns. Every entry in All is built through the private Rule helper,
 * which marks it as built-in. CreateDefaultRules hands callers a separate collection holding the
 * same entries in the same order.
 */
using System.Collections.Generic;
using GarleDex.Core.Models;

namespace GarleDex.Core.Models;

/// <summary>
/// Static, so the catalogue needs no instance and the same shared lists serve every caller.
/// </summary>
public static class BuiltInBypassRules
{
    /// <summary>
    /// These constants are the Category values the catalogue stores; the web group's stored string
    /// is BlockedWeb, not Web, so any code comparing categories must use the constant or that exact
    /// text.
    /// </summary>
    public const string CategorySteam = "Steam";
    public const string CategoryGaming = "Gaming";
    public const string CategoryWeb = "BlockedWeb";

    /// <summary>
    /// Holds the loopback name, the IPv4 loopback address and two wildcard suffix patterns; how the
    /// wildcards are matched is left to the code that reads this list.
    /// </summary>
    public static IReadOnlyList<string> DefaultDirectExclusions { get; } =
    [
        "localhost",
        "127.0.0.1",
        "*.local",
        "*.lan"
    ];

    /// <summary>
    /// Built once, when the class is first used: 30 rules, of which 8 are Steam, 14 Gaming and 8
    /// web. All use AutoHybrid mode, and all but the Akamai Steam host match by domain suffix
    /// rather than exactly. Seven gaming entries, from Epic Games through itch.io, start disabled,
    /// while the PUBG and Krafton entries start enabled.
    /// </summary>
    public static IReadOnlyList<BypassRule> All { get; } =
    [
        Rule("steam-store", "Steam Store", "steampowered.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategorySteam, enabled: true),
        Rule("steam-community", "Steam Community", "steamcommunity.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategorySteam, enabled: true),
        Rule("steam-static", "Steam Static CDN", "steamstatic.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategorySteam, enabled: true),
        Rule("steam-usercontent", "Steam User Content", "steamusercontent.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategorySteam, enabled: true),
        Rule("steam-chat", "Steam Chat", "steam-chat.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategorySteam, enabled: true),
        Rule("steam-games", "Steam Games", "steamgames.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategorySteam, enabled: true),
        Rule("steam-content", "Steam Content", "steamcontent.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategorySteam, enabled: true),
        Rule("steam-akamai", "Steam Akamai CDN", "steamcdn-a.akamaihd.net", RoutingMatchKind.Exact, BypassMode.AutoHybrid, CategorySteam, enabled: true),

        Rule("gaming-discord", "Discord", "discord.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: true),
        Rule("gaming-discordapp", "Discord Media", "discordapp.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: true),
        Rule("gaming-discordgg", "Discord Invites", "discord.gg", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: true),
        Rule("gaming-nexusmods", "Nexus Mods", "nexusmods.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: true),
        Rule("gaming-epic", "Epic Games", "epicgames.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: false),
        Rule("gaming-riot", "Riot Games", "riotgames.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: false),
        Rule("gaming-ea", "EA Games", "ea.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: false),
        Rule("gaming-ubisoft", "Ubisoft", "ubisoft.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: false),
        Rule("gaming-battlenet", "Battle.net", "battle.net", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: false),
        Rule("gaming-gog", "GOG", "gog.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: false),
        Rule("gaming-itch", "itch.io", "itch.io", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: false),
        Rule("gaming-pubg", "PUBG", "pubg.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: true),
        Rule("gaming-playbattlegrounds", "PUBG Lobby", "playbattlegrounds.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: true),
        Rule("gaming-krafton", "Krafton Accounts", "krafton.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryGaming, enabled: true),

        Rule("web-medium", "Medium", "medium.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryWeb, enabled: true),
        Rule("web-reddit", "Reddit", "reddit.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryWeb, enabled: true),
        Rule("web-reddit-short", "Reddit Short", "redd.it", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryWeb, enabled: true),
        Rule("web-imgur", "Imgur", "imgur.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryWeb, enabled: true),
        Rule("web-bbc", "BBC News", "bbc.com", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryWeb, enabled: true),
        Rule("web-bbc-uk", "BBC UK", "bbc.co.uk", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryWeb, enabled: true),
        Rule("web-telegram", "Telegram Web", "telegram.org", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryWeb, enabled: true),
        Rule("web-telegram-short", "Telegram Short", "t.me", RoutingMatchKind.DomainSuffix, BypassMode.AutoHybrid, CategoryWeb, enabled: true)
    ];

    /// <summary>
    /// Spreads All into a new collection on each call, so a caller gets its own list rather than
    /// the shared All instance; the order matches All.
    /// </summary>
    public static IReadOnlyList<BypassRule> CreateDefaultRules() => [.. All];

    /// <summary>
    /// Maps its arguments one to one onto BypassRule properties and always sets IsBuiltIn to true,
    /// so every entry of All is flagged built-in.
    /// </summary>
    private static BypassRule Rule(
        string id,
        string name,
        string pattern,
        RoutingMatchKind matchKind,
        BypassMode mode,
        string category,
        bool enabled) =>
        new()
        {
            Id = id,
            Name = name,
            Pattern = pattern,
            MatchKind = matchKind,
            Mode = mode,
            Category = category,
            Enabled = enabled,
            IsBuiltIn = true
        };
}
