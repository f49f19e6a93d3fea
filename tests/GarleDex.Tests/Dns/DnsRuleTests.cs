/*
 * Tests the DNS pieces one at a time: hosts-list parsing, cache TTL and serve-stale timing,
 * filtering precedence, routing rule choice, failover chains with failure classification, and
 * removal of a custom resolver. Every test builds its services from a SettingsService made by
 * CreateSettings. That service holds a fresh AppSettings changed by a lambda and is backed by
 * NullStore, so settings the services save are dropped rather than written anywhere. The cache
 * test passes its own clock so that expiry can be stepped forward exactly. The resolver library
 * tests also need an AppPaths, which points at a new temporary directory.
 */
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.Core.Services;
using GarleDex.DNS.Cache;
using GarleDex.DNS.Filtering;
using GarleDex.DNS.Routing;
using GarleDex.DNS.Wire;
using GarleDex.Network.Failover;
using Microsoft.Extensions.Logging.Abstractions;

namespace GarleDex.Tests.Dns;

public class DnsRuleTests
{
    /// <summary>
    /// Applies configure to a new AppSettings and hands it over as an already-loaded result with
    /// outcome NotFound. Any save made through the returned service goes to NullStore and is
    /// dropped.
    /// </summary>
    private static SettingsService CreateSettings(Action<AppSettings> configure)
    {
        var settings = new AppSettings();
        configure(settings);
        return new SettingsService(new NullStore(), NullLogger<SettingsService>.Instance, new SettingsLoadResult(settings, SettingsLoadOutcome.NotFound));
    }

    [Fact]
    public void Hosts_parser_reads_hosts_adblock_and_plain_lines_and_skips_the_rest()
    {
        var (ok, domains, _) = HostsFileParser.ParseAndValidate(
            "# comment\n0.0.0.0 ads.example.com tracker.example.net # tail\n127.0.0.1 localhost\n||Pixel.Example.org^\nplain.example.io\n" +
            "not-an-ip host.example.com\nsingle\n0.0.0.0 www.msftconnecttest.com\n");

        Assert.True(ok);
        // Order() sorts the result, so the check does not depend on the order the parser returns.
        Assert.Equal(["ads.example.com", "pixel.example.org", "plain.example.io", "tracker.example.net"], domains.Order());
        Assert.False(HostsFileParser.ParseAndValidate("<!DOCTYPE html><html></html>").Success);
        // Input that parses but yields no domain (only a comment and localhost) is reported as
        // failure, just like the HTML page above.
        Assert.False(HostsFileParser.ParseAndValidate("# nothing\n127.0.0.1 localhost").Success);
    }

    [Fact]
    public void Cache_serves_remaining_ttl_then_expires_into_serve_stale()
    {
        var now = DateTimeOffset.UtcNow;
        // The lambda reads the local now, so reassigning now below moves the cache's clock. The
        // minimum positive TTL of 1 leaves the 100-second answer TTL unchanged, and stale copies
        // get a 60-second grace.
        var cache = new DnsCacheService(CreateSettings(s => { s.Cache.MinPositiveTtlSeconds = 1; s.Cache.ServeStaleGraceSeconds = 60; }), () => now);
        var query = DnsPacket.CreateQuery("ttl.example.com", DnsRecordType.A);
        cache.StoreResponse(query, DnsPacket.CreateAnswerResponse(query, DnsRecordType.A, "192.0.2.1", 100));

        // 40 of the 100 seconds have passed, so a fresh hit should carry the remaining 60 seconds,
        // as checked below.
        now = now.AddSeconds(40);
        // Different case and a trailing dot must still map to the same cache key as
        // "ttl.example.com".
        var repeat = DnsPacket.CreateQuery("TTL.example.com.", DnsRecordType.A);
        Assert.True(cache.TryGetResponse(repeat, out var hit));
        DnsPacket.TryParse(hit, out var packet);
        Assert.Equal(60u, packet!.Answers[0].Ttl);
        // The first two bytes are the DNS transaction ID: the cached reply must be rewritten to
        // carry the ID of the repeat query, not the stored one.
        Assert.Equal(repeat[..2], hit[..2]);

        // At 101 seconds the 100-second TTL has run out, but the entry is still inside the
        // 60-second grace, which ends at 160 seconds.
        now = now.AddSeconds(61);
        Assert.False(cache.TryGetResponse(repeat, out _));
        Assert.True(cache.TryGetStaleResponse(repeat, out var stale));
        DnsPacket.TryParse(stale, out var stalePacket);
        // The stale copy comes back with a 30-second TTL rather than the expired remainder.
        Assert.Equal(30u, stalePacket!.Answers[0].Ttl);

        // At 162 seconds the grace has also passed, so not even a stale copy is served.
        now = now.AddSeconds(61);
        Assert.False(cache.TryGetStaleResponse(repeat, out _));
    }

    [Fact]
    public void Cache_keeps_nxdomain_for_the_negative_ttl_and_never_serves_it_stale()
    {
        var now = DateTimeOffset.UtcNow;
        // NXDOMAIN answers are kept for NegativeTtlSeconds (10 here) and then expire with no stale
        // grace.
        var cache = new DnsCacheService(CreateSettings(s => s.Cache.NegativeTtlSeconds = 10), () => now);
        var query = DnsPacket.CreateQuery("missing.example.com", DnsRecordType.A);
        cache.StoreResponse(query, DnsPacket.CreateErrorResponse(query, DnsResponseCode.NxDomain));

        Assert.True(cache.TryGetResponse(query, out _));
        now = now.AddSeconds(11);
        Assert.False(cache.TryGetResponse(query, out _));
        Assert.False(cache.TryGetStaleResponse(query, out _));
        // After expiry, the stats report no negative entries left.
        Assert.Equal(0, cache.GetStats().NegativeEntries);
    }

    [Fact]
    public async Task Filtering_lets_allowlist_and_essential_domains_win_over_blocks()
    {
        // custom.example.com is blocked through settings, while ads.example.com and
        // listed.example.org come from the imported hosts text.
        var filtering = new DnsFilteringService(CreateSettings(s => s.Filtering.CustomBlockedDomains = ["custom.example.com"]), NullLogger<DnsFilteringService>.Instance);
        Assert.True((await filtering.ImportHostsTextAsync("0.0.0.0 ads.example.com\n0.0.0.0 listed.example.org")).success);

        // A subdomain of a listed domain is blocked too, so blocklist entries match by suffix.
        var listed = filtering.EvaluateDomain("deep.ads.example.com");
        Assert.Equal((true, FilterAction.BlockedByBlocklist), (listed.IsBlocked, listed.Action));
        Assert.Equal(FilterAction.BlockedByCustomRule, filtering.EvaluateDomain("custom.example.com").Action);

        // Allowlisting ads.example.com also covers its subdomains and beats the blocklist. The
        // other listed domain stays blocked.
        await filtering.AddAllowlistEntryAsync("ads.example.com", "needed");
        var allowed = filtering.EvaluateDomain("deep.ads.example.com");
        Assert.Equal((false, FilterAction.AllowedByUserAllowlist), (allowed.IsBlocked, allowed.Action));
        Assert.True(filtering.EvaluateDomain("listed.example.org").IsBlocked);

        // An essential domain cannot be added as a custom block (the call returns false), and
        // evaluating it reports the essential-domain guard.
        Assert.False(await filtering.AddCustomBlockedDomainAsync("www.msftconnecttest.com"));
        Assert.Equal(FilterAction.AllowedByEssentialWindowsGuard, filtering.EvaluateDomain("www.msftconnecttest.com").Action);
    }

    [Fact]
    public void Routing_picks_by_priority_then_longer_pattern_skipping_disabled_rules()
    {
        // Every rule goes into the "privacy" profile, which the settings below make active.
        DnsRoutingRule Rule(string id, string pattern, RoutingMatchKind kind, string resolver, int priority, bool enabled = true) => new()
        {
            Id = id, ProfileId = "privacy", Name = id, Pattern = pattern, MatchKind = kind, ResolverId = resolver, Priority = priority, IsEnabled = enabled
        };
        var routing = new DnsRoutingService(CreateSettings(s =>
        {
            s.Routing.ActiveProfileId = "privacy";
            s.Routing.Rules =
            [
                Rule("suffix", "example.com", RoutingMatchKind.DomainSuffix, "google-doh", 10),
                Rule("longer", "mail.example.com", RoutingMatchKind.DomainSuffix, "quad9-doh", 10),
                Rule("exact", "www.example.com", RoutingMatchKind.Exact, "cloudflare-dot", 5),
                Rule("off", "www.example.com", RoutingMatchKind.Exact, "adguard-doh", 1, enabled: false)
            ];
        }), NullLogger<DnsRoutingService>.Instance);

        // Both the exact rule (priority 5) and the suffix rule (priority 10) match, and the exact
        // rule wins, so a lower number takes precedence. The disabled rule with priority 1 is
        // ignored. Case and the trailing dot are normalised away.
        Assert.Equal("exact", routing.ResolveForDomain("WWW.example.com.").MatchedRuleId);
        // Both suffix rules have priority 10 here, so the longer pattern "mail.example.com"
        // decides.
        Assert.Equal("longer", routing.ResolveForDomain("a.mail.example.com").MatchedRuleId);
        // Only the "example.com" suffix rule matches the bare apex, so its resolver is chosen.
        Assert.Equal("google-doh", routing.ResolveForDomain("example.com").ResolverId);
        var fallback = routing.ResolveForDomain("other.org");
        // With no matching rule the result is flagged as fallback, and under default settings the
        // fallback resolver is mullvad-doh.
        Assert.Equal((true, "mullvad-doh"), (fallback.IsFallback, fallback.ResolverId));
    }

    [Fact]
    public async Task A_default_rule_can_be_disabled_or_removed_before_any_rule_is_saved()
    {
        // The settings hold no rules, so the built-in gaming profile's rules are the ones in
        // force.
        var routing = new DnsRoutingService(CreateSettings(s => s.Routing.ActiveProfileId = BuiltInRoutingProfiles.GamingProfileId), NullLogger<DnsRoutingService>.Instance);
        Assert.Equal("rule-gaming-steam-1", routing.ResolveForDomain("steamcommunity.com").MatchedRuleId);

        await routing.SetRuleEnabledAsync("rule-gaming-steam-1", false);
        // Removing a built-in rule succeeds even though no rule list has been saved yet.
        Assert.True(await routing.RemoveRuleAsync("rule-gaming-steam-2"));

        Assert.True(routing.ResolveForDomain("steamcommunity.com").IsFallback);
        Assert.True(routing.ResolveForDomain("store.steampowered.com").IsFallback);
    }

    /// <summary>
    /// Each row gives a policy, whether an unencrypted resolver may appear in the chain, and the
    /// exact chain length to check (0 means the length is not checked).
    /// </summary>
    [Theory]
    [InlineData(FailoverPolicy.PrimaryAndSecondaryOnly, false, 2)]
    [InlineData(FailoverPolicy.EncryptedOnly, false, 0)]
    [InlineData(FailoverPolicy.EncryptedThenPlainFallback, true, 0)]
    public void Failover_chain_follows_the_policy(FailoverPolicy policy, bool plainIncluded, int exactLength)
    {
        var settings = CreateSettings(s => { s.Resilience.Policy = policy; s.Dns.ActiveResolverId = "google-doh"; });
        // The library keeps its data in a new temporary directory, so each run starts without
        // saved custom resolvers.
        var library = new GarleDex.DNS.Resolver.ResolverLibraryService(settings, new AppPaths(Directory.CreateTempSubdirectory("garledex-failover-").FullName), NullLogger<GarleDex.DNS.Resolver.ResolverLibraryService>.Instance, []);
        var failover = new DnsFailoverService(library, settings, NullLogger<DnsFailoverService>.Instance, []);

        var chain = failover.GetFailoverChain(library.GetByIdOrDefault("google-doh"));

        // Under every policy tested, the chain starts with the active resolver followed by
        // quad9-doh.
        Assert.Equal(["google-doh", "quad9-doh"], chain.Take(2).Select(r => r.Id));
        Assert.Equal(plainIncluded, chain.Any(r => !r.IsEncrypted));
        if (exactLength > 0)
            Assert.Equal(exactLength, chain.Count);
        // Failures are classified from the error text: a timeout message maps to ResolverTimeout,
        // and an HTTP status from the DoH resolver at chain[0] maps to DohEndpointFailure.
        Assert.Equal(DnsFailureCategory.ResolverTimeout, failover.ClassifyFailure(chain[0], "Query timed out after 2000 ms."));
        Assert.Equal(DnsFailureCategory.DohEndpointFailure, failover.ClassifyFailure(chain[0], "HTTP 502"));
    }

    [Fact]
    public async Task Removed_custom_primary_stays_removed_and_primary_falls_back_to_the_default()
    {
        var settings = CreateSettings(_ => { });
        var library = new GarleDex.DNS.Resolver.ResolverLibraryService(settings, new AppPaths(Directory.CreateTempSubdirectory("garledex-library-").FullName), NullLogger<GarleDex.DNS.Resolver.ResolverLibraryService>.Instance, []);
        // The Id is left empty, so the library assigns one, and the returned resolver carries it.
        var (added, resolver, _) = await library.AddCustomResolverAsync(new DnsResolverEndpoint
        {
            Id = "", Name = "Local", Provider = "Local", Protocol = DnsProtocol.UdpTcp, Endpoint = "127.0.0.1", PrimaryIp = "127.0.0.1", Port = 5390
        });
        Assert.True(added);
        Assert.True((await library.SetPrimaryResolverAsync(resolver!.Id)).Success);

        // This removes the resolver that is currently primary, so the active resolver must be
        // reassigned.
        Assert.True(await library.RemoveCustomResolverAsync(resolver.Id));

        Assert.DoesNotContain(library.GetAll(), r => r.Id == resolver.Id);
        // With the custom primary gone, the active resolver goes back to cloudflare-doh.
        Assert.Equal("cloudflare-doh", settings.Current.Dns.ActiveResolverId);
    }

    /// <summary>
    /// Store stub: Load returns defaults with outcome NotFound, and SaveAsync discards what it is
    /// given.
    /// </summary>
    private sealed class NullStore : ISettingsStore
    {
        public SettingsLoadResult Load() => new(new AppSettings(), SettingsLoadOutcome.NotFound);
        public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}
