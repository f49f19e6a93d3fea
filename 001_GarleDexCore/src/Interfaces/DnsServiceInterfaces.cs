/*
 * Declares contracts for three DNS services: a response cache keyed by query wire bytes, a
 * filtering service built from blocklists, custom blocked domains and an allowlist, and a routing
 * service that maps domains to profiles and rules. Several members carry default bodies so
 * implementations may omit them. Serve-stale always misses, the prefetch lookup defers to the
 * plain lookup, blocklist reload does nothing, and local rewrites behave as if none exist. Each
 * service exposes events for state or log changes.
 */
using GarleDex.Core.Models;

namespace GarleDex.Core.Interfaces;

public interface IDnsCacheService
{
    event EventHandler<DnsCacheStats> StatsChanged;

    bool IsEnabled { get; }
    DnsCacheStats GetStats();
    Task SetEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    /// <summary>
    /// Cache hit path (expect &lt;50 µs). Patches the DNS transaction id from the stored template.
    /// </summary>
    bool TryGetResponse(ReadOnlySpan<byte> queryWire, out byte[] responseBytes);

    /// <summary>
    /// RFC 8767 serve-stale.
    /// </summary>
    bool TryGetStaleResponse(ReadOnlySpan<byte> queryWire, out byte[] responseBytes) {
        // Default implementation never serves stale data; it misses with an empty array rather
        // than null, so callers can use responseBytes without a null check.
        responseBytes = Array.Empty<byte>();
        return false;
    }

    /// <summary>
    /// Default overload never requests a prefetch and forwards to the two-argument lookup, so an
    /// implementation without prefetch support only has to provide the basic TryGetResponse.
    /// </summary>
    bool TryGetResponse(ReadOnlySpan<byte> queryWire, out byte[] responseBytes, out bool shouldPrefetch) {
        shouldPrefetch = false;
        return TryGetResponse(queryWire, out responseBytes);
    }

    /// <summary>
    /// Stores a transaction-id neutral response template; ID is patched per-request on retrieval.
    /// </summary>
    void StoreResponse(ReadOnlySpan<byte> queryWire, ReadOnlySpan<byte> responseWire);

    void Clear();

    int EvictExpired();
}

public interface IDnsFilteringService
{
    event EventHandler? FilteringChanged;
    event EventHandler<FilterLogEntry>? DecisionLogged;

    bool IsFilteringEnabled { get; }
    long BlockedQueryCount { get; }
    int TotalBlockedDomains { get; }

    Task SetFilteringEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    IReadOnlyList<DnsBlocklistSource> GetBlocklists();
    IReadOnlyList<string> GetCustomBlockedDomains();
    IReadOnlyList<DnsAllowlistEntry> GetAllowlist();

    Task SetBlocklistEnabledAsync(string listId, bool enabled, CancellationToken cancellationToken = default);
    Task<(bool success, int importedCount, string? error)> UpdateBlocklistAsync(
        string listId,
        HttpClient? httpClient = null,
        CancellationToken cancellationToken = default);

    Task<(int updated, int failed)> UpdateAllEnabledBlocklistsAsync(
        HttpClient? httpClient = null,
        CancellationToken cancellationToken = default);

    Task<(bool success, int importedCount, string? error)> ImportHostsTextAsync(
        string hostsContent,
        string? listName = null,
        CancellationToken cancellationToken = default);

    Task<bool> AddCustomBlockedDomainAsync(string domain, CancellationToken cancellationToken = default);
    Task<bool> RemoveCustomBlockedDomainAsync(string domain, CancellationToken cancellationToken = default);

    Task<bool> AddAllowlistEntryAsync(string domain, string note, TimeSpan? temporaryDuration = null, CancellationToken cancellationToken = default);
    Task<bool> RemoveAllowlistEntryAsync(string domain, CancellationToken cancellationToken = default);

    /// <summary>
    /// recordStats is opt-in and defaults to false, so a caller that wants the evaluation counted
    /// must pass true.
    /// </summary>
    FilterDecision EvaluateDomain(string domain, bool recordStats = false);

    IReadOnlyList<FilterLogEntry> GetRecentLogs();
    void ClearLogs();

    /// <summary>
    /// Default body does nothing; an implementation overrides it only if it can reload its lists
    /// from storage.
    /// </summary>
    void ReloadBlocklistsFromDisk() { }
}

public interface IDnsRoutingService
{
    event EventHandler? RoutingChanged;
    event EventHandler<RoutingLogEntry>? LogAdded;

    bool IsRoutingEnabled { get; }

    Task SetRoutingEnabledAsync(bool enabled, CancellationToken cancellationToken = default);

    IReadOnlyList<DnsRoutingProfile> GetProfiles();
    DnsRoutingProfile GetActiveProfile();
    Task SetActiveProfileAsync(string profileId, CancellationToken cancellationToken = default);
    Task SetProfileFallbackResolverAsync(string profileId, string resolverId, CancellationToken cancellationToken = default);

    Task<(bool success, DnsRoutingProfile? profile, string? error)> AddCustomProfileAsync(
        string name,
        string description,
        string? fallbackResolverId,
        CancellationToken cancellationToken = default);

    Task<bool> RemoveCustomProfileAsync(string profileId, CancellationToken cancellationToken = default);

    IReadOnlyList<DnsRoutingRule> GetRulesForProfile(string profileId);
    IReadOnlyList<DnsRoutingRule> GetAllRules();

    Task<(bool success, DnsRoutingRule? rule, string? error)> AddOrUpdateRuleAsync(
        DnsRoutingRule rule,
        CancellationToken cancellationToken = default);

    Task<bool> RemoveRuleAsync(string ruleId, CancellationToken cancellationToken = default);
    Task SetRuleEnabledAsync(string ruleId, bool enabled, CancellationToken cancellationToken = default);

    /// <summary>
    /// profileIdOverride defaults to null, so a caller that does not name a profile passes nothing.
    /// </summary>
    RoutingDecision ResolveForDomain(string domain, string? profileIdOverride = null);

    void RecordRoutingLog(RoutingDecision decision, string queryType, double? latencyMs);
    IReadOnlyList<RoutingLogEntry> GetRecentLogs();
    void ClearLogs();

    /// <summary>
    /// Every local rewrite member has a default. Listing returns an empty collection, add or update
    /// reports failure with a "Not implemented." message, and removal returns false. Enabling
    /// completes without effect, and matching finds no rule. A routing implementation without
    /// rewrite support therefore behaves as if no rewrites exist.
    /// </summary>
    IReadOnlyList<LocalDnsRewriteRule> GetLocalRewrites() => [];
    Task<(bool success, LocalDnsRewriteRule? rule, string? error)> AddOrUpdateLocalRewriteAsync(
        LocalDnsRewriteRule rule,
        CancellationToken cancellationToken = default) =>
        Task.FromResult<(bool success, LocalDnsRewriteRule? rule, string? error)>((false, null, "Not implemented."));
    Task<bool> RemoveLocalRewriteAsync(string rewriteId, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);
    Task SetLocalRewriteEnabledAsync(string rewriteId, bool enabled, CancellationToken cancellationToken = default) =>
        Task.CompletedTask;
    LocalDnsRewriteRule? FindMatchingRewrite(string domain, string recordType) => null;
}
