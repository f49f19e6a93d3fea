/*
 * Runs a DNS "gaming mode". It merges built-in and custom platform profiles from settings and
 * picks one resolver through a fixed priority chain: session pin, manual override, profile
 * preference, best benchmark result, then the primary resolver. It writes exact-match routing
 * rules that send the profile's domains to that resolver, then asks the DNS engine to switch to
 * it. The benchmark probes enabled resolvers three at a time, scores each one and keeps the ranked
 * list for later selection. The pinned resolver id and the last results are shared state. Most
 * mutators persist through settings first, then act, then raise GamingStateChanged.
 */
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.DNS.DNSOverHTTPS;
using GarleDex.DNS.DNSOverTLS;
using GarleDex.DNS.Resolver;
using GarleDex.DNS.Wire;

namespace GarleDex.Network.Gaming;

/// <summary>
/// Implements IDisposable so it can unhook the engine's StateChanged handler and dispose the
/// default DoH and DoT clients it built itself.
/// </summary>
public sealed class GamingEngineService : IGamingEngineService, IDisposable
{
    private readonly ISettingsService _settings;
    private readonly IResolverLibraryService _resolverLibrary;
    private readonly IDnsRoutingService _routing;
    private readonly IDnsCacheService _cache;
    private readonly IDnsEngine _dnsEngine;
    private readonly ILogger<GamingEngineService> _logger;
    /// <summary>
    /// Keyed by protocol, so the benchmark can only probe resolvers whose protocol has an entry
    /// here; ToDictionary throws on two clients with the same protocol.
    /// </summary>
    private readonly Dictionary<DnsProtocol, IDnsUpstreamClient> _upstreams;
    /// <summary>
    /// These two fields are set only when the constructor builds the default clients, and stay null
    /// when custom upstreams are supplied.
    /// </summary>
    private readonly DohDnsUpstream? _defaultDoh;
    private readonly DotDnsUpstream? _defaultDot;

    /// <summary>
    /// Kept in memory only. It is set on enable, on a manual override and on degraded-engine
    /// recovery, and cleared on disable.
    /// </summary>
    private string? _pinnedResolverId;
    private bool _disposed;
    private readonly object _resultsLock = new();
    /// <summary>
    /// Replaced as a whole under _resultsLock and never changed after assignment, so the copy a
    /// reader takes stays consistent.
    /// </summary>
    private List<ResolverBenchmarkResult> _lastResults = new();

    public event EventHandler? GamingStateChanged;
    public event EventHandler<IReadOnlyList<ResolverBenchmarkResult>>? BenchmarkCompleted;

    public bool IsGamingModeEnabled => _settings.Current.Gaming.IsGamingModeEnabled;

    /// <summary>
    /// Also checks the settings flag, so a leftover pin counts only while gaming mode is on in
    /// settings.
    /// </summary>
    public bool IsSessionPinned =>
        IsGamingModeEnabled && !string.IsNullOrWhiteSpace(_pinnedResolverId);

    public GamingSelectionProfile SelectionProfile => _settings.Current.Gaming.SelectionProfile;

    public string? ManualOverrideResolverId => _settings.Current.Gaming.ManualOverrideResolverId;

    public GamingEngineService(
        ISettingsService settings,
        IResolverLibraryService resolverLibrary,
        IDnsRoutingService routing,
        IDnsCacheService cache,
        IDnsEngine dnsEngine,
        ILogger<GamingEngineService> logger,
        IEnumerable<IDnsUpstreamClient>? customUpstreams = null)
    {
        _settings = settings;
        _resolverLibrary = resolverLibrary;
        _routing = routing;
        _cache = cache;
        _dnsEngine = dnsEngine;
        _logger = logger;

        // Materialized once; a null or empty sequence falls back to the three built-in upstream
        // clients.
        var customList = customUpstreams?.ToList();
        if (customList is { Count: > 0 })
        {
            _upstreams = customList.ToDictionary(u => u.Protocol);
        }
        else
        {
            _defaultDoh = new DohDnsUpstream();
            _defaultDot = new DotDnsUpstream();
            var resolverUdpTcp = new UdpTcpDnsUpstream();
            var clients = new IDnsUpstreamClient[] { _defaultDoh, _defaultDot, resolverUdpTcp };
            _upstreams = clients.ToDictionary(u => u.Protocol);
        }

        // Lets a degraded engine trigger recovery to the secondary resolver; Dispose removes this
        // subscription.
        _dnsEngine.StateChanged += OnEngineStateChanged;
    }

    // ── Built-in + custom profiles ────────────────────────────────────────

    public IReadOnlyList<GamingPlatformProfile> GetGamingProfiles()
    {
        var custom = _settings.Current.Gaming.CustomGamingProfiles;
        var merged = new List<GamingPlatformProfile>(BuiltInGamingProfiles.All.Count + custom.Count);
        // Built-ins go first, so a custom profile whose id equals a built-in id is never returned
        // by the id lookups below.
        merged.AddRange(BuiltInGamingProfiles.All);
        foreach (var c in custom)
        {
            // The record copy forces IsBuiltIn to false, whatever value was stored in settings.
            merged.Add(c with { IsBuiltIn = false });
        }
        return merged;
    }

    public GamingPlatformProfile GetActiveGamingProfile()
    {
        var id = _settings.Current.Gaming.ActiveGamingProfileId;
        var all = GetGamingProfiles();
        // An unknown or null id yields the first profile in the merged list; an empty list would
        // make all[0] throw.
        return all.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
            ?? all[0];
    }

    // ── Benchmark results ─────────────────────────────────────────────────

    public IReadOnlyList<ResolverBenchmarkResult> GetLastBenchmarkResults()
    {
        lock (_resultsLock)
        {
            // Returns a detached copy taken under the lock, so callers can enumerate it freely.
            return _lastResults.ToList();
        }
    }

    /// <summary>
    /// Each step that finds an id stops the chain; if that id is not in the library, it returns the
    /// primary resolver and does not try later steps. For example, an override id that no longer
    /// exists gives the primary resolver even when benchmark results are present.
    /// </summary>
    public DnsResolverEndpoint GetSelectedGamingResolver()
    {
        if (IsSessionPinned && !string.IsNullOrWhiteSpace(_pinnedResolverId))
        {
            return _resolverLibrary.GetByIdOrDefault(_pinnedResolverId) ?? _resolverLibrary.GetPrimaryResolver();
        }

        var manual = _settings.Current.Gaming.ManualOverrideResolverId;
        if (!string.IsNullOrWhiteSpace(manual))
        {
            return _resolverLibrary.GetByIdOrDefault(manual) ?? _resolverLibrary.GetPrimaryResolver();
        }

        var profile = GetActiveGamingProfile();
        if (!string.IsNullOrWhiteSpace(profile.PreferredResolverId))
        {
            return _resolverLibrary.GetByIdOrDefault(profile.PreferredResolverId) ?? _resolverLibrary.GetPrimaryResolver();
        }

        // Benchmark results are used only when no pin, override or profile preference applies.
        var results = GetLastBenchmarkResults();
        if (results.Count > 0)
        {
            var best = SelectBestBenchmarkResult(results, SelectionProfile);
            if (best is not null)
            {
                return _resolverLibrary.GetByIdOrDefault(best.ResolverId) ?? _resolverLibrary.GetPrimaryResolver();
            }
        }

        return _resolverLibrary.GetPrimaryResolver();
    }

    public async Task SetSelectionProfileAsync(
        GamingSelectionProfile profile,
        CancellationToken cancellationToken = default)
    {
        // The selection profile only affects benchmark-based choice, so no routing rules are
        // rewritten here.
        await _settings.UpdateAsync(s => s.Gaming.SelectionProfile = profile, cancellationToken)
            .ConfigureAwait(false);
        RaiseGamingStateChanged();
    }

    public async Task SetManualOverrideResolverAsync(
        string? resolverId,
        CancellationToken cancellationToken = default)
    {
        // Blank input is stored as null, which clears the override.
        await _settings.UpdateAsync(
                s => s.Gaming.ManualOverrideResolverId =
                    string.IsNullOrWhiteSpace(resolverId) ? null : resolverId.Trim(),
                cancellationToken)
            .ConfigureAwait(false);

        // Clearing the override leaves the pin and routing alone; a new override takes effect only
        // while gaming mode is on. The pin is set first, so the selection call below returns the
        // pinned resolver.
        if (!string.IsNullOrWhiteSpace(resolverId) && IsGamingModeEnabled)
        {
            _pinnedResolverId = resolverId.Trim();
            // The rules get the resolver the selection returns (the primary one if the id is
            // unknown), while the engine below is handed the trimmed id itself.
            var resolver = GetSelectedGamingResolver();
            await ApplyGamingRoutingRulesAsync(GetActiveGamingProfile(), resolver, cancellationToken)
                .ConfigureAwait(false);
            var (success, error) = await _dnsEngine.SwitchResolverAsync(_pinnedResolverId, cancellationToken)
                .ConfigureAwait(false);
            // A failed switch is only logged; the settings and rules stay written and the event
            // still fires.
            if (!success)
            {
                _logger.LogWarning(
                    "Gaming Mode could not switch to override resolver {Resolver}: {Error}",
                    resolver.Name,
                    error);
            }
        }

        RaiseGamingStateChanged();
    }

    public async Task SetActiveGamingProfileAsync(
        string? profileId,
        CancellationToken cancellationToken = default)
    {
        var profiles = GetGamingProfiles();
        var match = profiles.FirstOrDefault(p =>
            string.Equals(p.Id, profileId, StringComparison.OrdinalIgnoreCase));
        // An unknown id changes nothing and raises no event.
        if (match is null)
            return;

        await _settings.UpdateAsync(
                s => s.Gaming.ActiveGamingProfileId = match.Id,
                cancellationToken)
            .ConfigureAwait(false);

        // Rules for this profile's domains are added or replaced; rules written for an earlier
        // profile's domains remain in the list.
        if (IsGamingModeEnabled)
        {
            var resolver = GetSelectedGamingResolver();
            await ApplyGamingRoutingRulesAsync(match, resolver, cancellationToken).ConfigureAwait(false);
        }

        RaiseGamingStateChanged();
    }

    public async Task<(bool Success, GamingPlatformProfile? Profile, string? ErrorMessage)> AddCustomGamingProfileAsync(
        string name,
        IReadOnlyList<string> domains,
        string? preferredResolverId = null,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return (false, null, "Gaming profile name is required.");
        }

        // Normalizes each name, drops empty ones and names without a dot (so "localhost" is
        // rejected), and removes case-insensitive duplicates.
        var cleanedDomains = (domains ?? Array.Empty<string>())
            .Select(RoutingMatcher.NormalizeDomain)
            .Where(d => !string.IsNullOrEmpty(d) && d.Contains('.'))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (cleanedDomains.Count == 0)
        {
            return (false, null, "At least one valid gaming domain is required.");
        }

        var profile = new GamingPlatformProfile
        {
            Id = "gaming-custom-" + Guid.NewGuid().ToString("N").Substring(0, 6),
            Name = name.Trim(),
            Domains = cleanedDomains,
            PreferredResolverId = string.IsNullOrWhiteSpace(preferredResolverId)
                ? null
                : preferredResolverId.Trim(),
            IsBuiltIn = false,
        };

        // The new profile becomes active in the same update, but no routing rules are applied,
        // even with gaming mode on.
        await _settings.UpdateAsync(s =>
        {
            s.Gaming.CustomGamingProfiles.Add(profile);
            s.Gaming.ActiveGamingProfileId = profile.Id;
        }, cancellationToken).ConfigureAwait(false);

        RaiseGamingStateChanged();
        return (true, profile, null);
    }

    public async Task<bool> RemoveCustomGamingProfileAsync(
        string profileId,
        CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(profileId))
            return false;

        var removed = false;
        // removed is set inside the update delegate and read after the await returns.
        await _settings.UpdateAsync(s =>
        {
            // Only custom profiles are searched, so passing a built-in id returns false.
            var count = s.Gaming.CustomGamingProfiles.RemoveAll(p =>
                string.Equals(p.Id, profileId, StringComparison.OrdinalIgnoreCase));
            removed = count > 0;
            if (removed && string.Equals(
                    s.Gaming.ActiveGamingProfileId, profileId, StringComparison.OrdinalIgnoreCase))
            {
                // If "gaming-general" is not among the profiles, GetActiveGamingProfile falls back
                // to the first one.
                s.Gaming.ActiveGamingProfileId = "gaming-general";
            }
        }, cancellationToken).ConfigureAwait(false);

        if (removed)
        {
            RaiseGamingStateChanged();
        }
        return removed;
    }

    // ── Benchmark ─────────────────────────────────────────────────────────

    public Task<IReadOnlyList<ResolverBenchmarkResult>> RunBenchmarkAsync(
        int roundsPerDomain = 2,
        IProgress<(int, int, string)>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Both overloads share one core; each passes only its own progress sink, and the other one
        // stays null.
        return RunBenchmarkCoreAsync(roundsPerDomain, progress, null, cancellationToken);
    }

    public Task<IReadOnlyList<ResolverBenchmarkResult>> RunBenchmarkAsync(
        int roundsPerDomain,
        IProgress<GamingBenchmarkProgress>? detailedProgress,
        CancellationToken cancellationToken = default)
    {
        return RunBenchmarkCoreAsync(roundsPerDomain, null, detailedProgress, cancellationToken);
    }

    private async Task<IReadOnlyList<ResolverBenchmarkResult>> RunBenchmarkCoreAsync(
        int roundsPerDomain,
        IProgress<(int Tested, int Total, string CurrentName)>? legacyProgress,
        IProgress<GamingBenchmarkProgress>? detailedProgress,
        CancellationToken cancellationToken)
    {
        // For example, 1 becomes 2 and 15 becomes 10.
        roundsPerDomain = Math.Clamp(roundsPerDomain, 2, 10);
        var gamingProfile = GetActiveGamingProfile();
        // Profiles with fewer than three domains use the default benchmark list; at most five
        // domains are probed. The progress reports index domains[0], so this list must not be
        // empty.
        var domains = gamingProfile.Domains.Count >= 3
            ? gamingProfile.Domains.Take(5).ToList()
            : BuiltInGamingProfiles.DefaultBenchmarkDomains.Take(5).ToList();
        // Resolvers without a client for their protocol are left out entirely, not reported as
        // failed.
        var resolvers = _resolverLibrary.GetEnabled()
            .Where(r => _upstreams.ContainsKey(r.Protocol))
            .ToList();

        var totalResolvers = resolvers.Count;
        // For example, 4 resolvers × 5 domains × 2 rounds gives 40 queries.
        var totalQueriesTarget = totalResolvers * domains.Count * roundsPerDomain;
        var results = new List<ResolverBenchmarkResult>(totalResolvers);
        var resultsLock = new object();

        // Hard deadlines keep the benchmark snappy: a resolver that's
        // blackholing traffic should never block the others. We enforce
        //   per-query timeout (≤ 2.2s) for the DNS payload,
        //   plus a tiny wall-clock guard around the whole race.
        var perQueryTimeoutMs = Math.Clamp(_settings.Current.Dns.QueryTimeoutMs, 1000, 2200);
        var perQueryTimeout = TimeSpan.FromMilliseconds(perQueryTimeoutMs);
        // With a configured timeout of 5000 ms, the per-query limit clamps to 2200 ms and the hard
        // deadline is 2600 ms.
        var hardDeadline = perQueryTimeout + TimeSpan.FromMilliseconds(400);

        // These counters are shared by the concurrent probes, which update them with Interlocked
        // and read them with Volatile.
        var completedResolvers = 0;
        var completedQueries = 0;
        // Only ever set to true, by any probe that sees cancellation, and read after WhenAll has
        // finished.
        var cancelled = false;

        // Up to 3 resolvers probe in parallel.
        var throttle = new SemaphoreSlim(3, 3);

        try
        {
            // WhenAll enumerates this sequence, which starts every lambda; each then waits on the
            // semaphore.
            var tasks = resolvers.Select(async resolver =>
            {
                // The semaphore is released only if WaitAsync succeeded; releasing after a
                // cancelled wait would push the count above its maximum and throw.
                var acquired = false;
                try
                {
                    await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
                    acquired = true;
                    cancellationToken.ThrowIfCancellationRequested();

                    // Reports how many resolvers have finished, not how many have started.
                    var startedCount = Volatile.Read(ref completedResolvers);
                    legacyProgress?.Report((startedCount, totalResolvers, resolver.Name));
                    detailedProgress?.Report(new GamingBenchmarkProgress(
                        GamingBenchmarkProgressStage.ResolverStarted,
                        resolver.Id,
                        resolver.Name,
                        resolver.Protocol,
                        domains[0],
                        Round: 1,
                        TotalRounds: roundsPerDomain,
                        CompletedResolvers: startedCount,
                        TotalResolvers: totalResolvers,
                        CompletedQueries: Volatile.Read(ref completedQueries),
                        TotalQueries: totalQueriesTarget,
                        Success: true,
                        TimedOut: false,
                        LatencyMs: 0,
                        AverageLatencyMs: 0,
                        ReliabilityScore: 0,
                        Error: string.Empty,
                        Timestamp: DateTimeOffset.Now));

                    // This lookup cannot miss, because the resolvers were filtered with
                    // ContainsKey.
                    var upstream = _upstreams[resolver.Protocol];
                    var latencies = new List<double>(domains.Count * roundsPerDomain);
                    var resolverTotalQueries = 0;
                    var successQueries = 0;
                    var timeoutQueries = 0;

                    // Rounds form the outer loop, so every domain is queried once per round before
                    // any domain is repeated.
                    for (var round = 0; round < roundsPerDomain; round++)
                    {
                        foreach (var domain in domains)
                        {
                            cancellationToken.ThrowIfCancellationRequested();
                            resolverTotalQueries++;

                            DnsQueryResult queryResult;
                            try
                            {
                                var query = DnsPacket.CreateQuery(
                                    domain,
                                    DnsRecordType.A,
                                    recursionDesired: true);

                                // Hard wall-clock deadline guards against upstreams
                                // that ignore the per-query timeout.
                                queryResult = await upstream
                                    .QueryAsync(query, resolver, perQueryTimeout, cancellationToken)
                                    .WaitAsync(hardDeadline, cancellationToken)
                                    .ConfigureAwait(false);
                            }
                            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                            {
                                // Only cancellation from the caller's token is rethrown; other
                                // cancellations fall to the general catch and count as failed
                                // queries.
                                throw;
                            }
                            catch (TimeoutException)
                            {
                                // This catch handles the hard deadline expiring in WaitAsync;
                                // "Timed out" matches the text check below, so it counts as a
                                // timeout.
                                queryResult = new DnsQueryResult(
                                    Success: false,
                                    ResponseBytes: Array.Empty<byte>(),
                                    LatencyMs: perQueryTimeout.TotalMilliseconds,
                                    ResolverId: resolver.Id,
                                    Protocol: resolver.Protocol,
                                    Error: "Timed out");
                            }
                            catch (Exception ex)
                            {
                                // Any other exception is a failure; it counts as a timeout only if
                                // its message contains one of the words checked below.
                                queryResult = new DnsQueryResult(
                                    Success: false,
                                    ResponseBytes: Array.Empty<byte>(),
                                    LatencyMs: 0,
                                    ResolverId: resolver.Id,
                                    Protocol: resolver.Protocol,
                                    Error: ex.Message);
                            }

                            // Timeouts are recognized from the error text, so an upstream's own
                            // timeout result counts too. A failure without those words counts as
                            // neither a success nor a timeout.
                            var queryTimedOut = !queryResult.Success &&
                                                queryResult.Error is not null &&
                                                (queryResult.Error.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
                                                 queryResult.Error.Contains("timeout", StringComparison.OrdinalIgnoreCase));

                            // Only successful latencies feed the statistics, so a failure never
                            // drags down the average.
                            if (queryResult.Success)
                            {
                                successQueries++;
                                latencies.Add(queryResult.LatencyMs);
                            }
                            else if (queryTimedOut)
                            {
                                timeoutQueries++;
                            }

                            var done = Interlocked.Increment(ref completedQueries);
                            detailedProgress?.Report(new GamingBenchmarkProgress(
                                GamingBenchmarkProgressStage.DomainProbed,
                                resolver.Id,
                                resolver.Name,
                                resolver.Protocol,
                                domain,
                                Round: round + 1,
                                TotalRounds: roundsPerDomain,
                                CompletedResolvers: Volatile.Read(ref completedResolvers),
                                TotalResolvers: totalResolvers,
                                CompletedQueries: done,
                                TotalQueries: totalQueriesTarget,
                                Success: queryResult.Success,
                                TimedOut: queryTimedOut,
                                LatencyMs: queryResult.LatencyMs,
                                AverageLatencyMs: 0,
                                ReliabilityScore: 0,
                                Error: queryResult.Error ?? string.Empty,
                                Timestamp: DateTimeOffset.Now));
                        }
                    }

                    var metric = BuildBenchmarkMetric(
                        resolver,
                        totalQueries: resolverTotalQueries,
                        successQueries: successQueries,
                        timeoutQueries: timeoutQueries,
                        latencies: latencies);

                    // Several probes add their results concurrently, and List is not thread-safe.
                    lock (resultsLock)
                    {
                        results.Add(metric);
                    }

                    var finished = Interlocked.Increment(ref completedResolvers);
                    legacyProgress?.Report((finished, totalResolvers, resolver.Name));
                    detailedProgress?.Report(new GamingBenchmarkProgress(
                        GamingBenchmarkProgressStage.ResolverCompleted,
                        resolver.Id,
                        resolver.Name,
                        resolver.Protocol,
                        string.Join(", ", domains.Take(2)),
                        Round: roundsPerDomain,
                        TotalRounds: roundsPerDomain,
                        CompletedResolvers: finished,
                        TotalResolvers: totalResolvers,
                        CompletedQueries: Volatile.Read(ref completedQueries),
                        TotalQueries: totalQueriesTarget,
                        Success: metric.SuccessfulQueries > 0,
                        TimedOut: metric.TimeoutQueries == metric.TotalQueries,
                        LatencyMs: metric.AverageLatencyMs,
                        AverageLatencyMs: metric.AverageLatencyMs,
                        ReliabilityScore: metric.ReliabilityScore,
                        Error: metric.SuccessfulQueries == 0 ? "All probes failed" : string.Empty,
                        Timestamp: DateTimeOffset.Now));
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    // Cancellation ends just this probe without adding a result; metrics already
                    // added by finished resolvers are kept and ranked.
                    cancelled = true;
                    return;
                }
                finally
                {
                    if (acquired)
                    {
                        // The release happens in finally, so a slot is freed whether the probe
                        // finishes, fails or is cancelled.
                        throttle.Release();
                    }
                }
            });

            await Task.WhenAll(tasks).ConfigureAwait(false);

            if (cancelled)
            {
                // The Cancelled report carries empty resolver fields and the counts reached so
                // far.
                detailedProgress?.Report(new GamingBenchmarkProgress(
                    GamingBenchmarkProgressStage.Cancelled,
                    string.Empty,
                    string.Empty,
                    DnsProtocol.UdpTcp,
                    string.Empty,
                    roundsPerDomain,
                    roundsPerDomain,
                    completedResolvers,
                    totalResolvers,
                    completedQueries,
                    totalQueriesTarget,
                    false,
                    false,
                    0,
                    0,
                    0,
                    "Cancelled",
                    DateTimeOffset.Now));
            }

            // Resolvers with any success come first, then lower average latency; all-failed ones
            // carry the 9999 sentinel average anyway.
            var ranked = results
                .OrderByDescending(r => r.SuccessfulQueries > 0)
                .ThenBy(r => r.AverageLatencyMs)
                .ToList();

            // An empty ranking keeps the previous results and skips BenchmarkCompleted, but a
            // cancelled run with partial results replaces them.
            if (ranked.Count > 0)
            {
                lock (_resultsLock)
                {
                    _lastResults = ranked;
                }
                BenchmarkCompleted?.Invoke(this, ranked);
            }

            // The state event fires whether or not the ranking was empty.
            RaiseGamingStateChanged();
            return ranked;
        }
        finally
        {
            throttle.Dispose();
        }
    }

    public ResolverBenchmarkResult? SelectBestBenchmarkResult(
        IReadOnlyList<ResolverBenchmarkResult> results,
        GamingSelectionProfile profile)
    {
        if (results is null || results.Count == 0)
            return null;

        // Resolvers with no successful query are never chosen, whatever the profile.
        var candidates = results.Where(r => r.SuccessfulQueries > 0).ToList();
        if (candidates.Count == 0)
            return null;

        // Any profile value not matched here uses the balanced ordering.
        return profile switch
        {
            GamingSelectionProfile.LowestLatency => SelectLowLatency(candidates),
            GamingSelectionProfile.MaximumReliability => SelectMostReliable(candidates),
            _ => SelectBalanced(candidates),
        };
    }

    private static ResolverBenchmarkResult SelectLowLatency(List<ResolverBenchmarkResult> candidates)
    {
        // Uses resolvers with at least 80% success, or all candidates if none qualify. For
        // example, average 20 and p95 40 score 27, while average 25 and p95 30 score 26.75 and
        // win.
        var pool = candidates.Where(r => r.SuccessRatePercent >= 80).ToList();
        if (pool.Count == 0) pool = candidates;

        return pool
            .OrderBy(r => r.AverageLatencyMs * 0.65 + r.P95LatencyMs * 0.35)
            .First();
    }

    private static ResolverBenchmarkResult SelectMostReliable(List<ResolverBenchmarkResult> candidates)
    {
        // Uses resolvers with at least 90% success, or all candidates if none qualify. For
        // example, reliability 90, average 30 and p95 50 score 126 − 10.5 − 7.5 = 108.
        var pool = candidates.Where(r => r.SuccessRatePercent >= 90).ToList();
        if (pool.Count == 0) pool = candidates;

        return pool
            .OrderByDescending(r =>
                r.ReliabilityScore * 1.4
                - r.AverageLatencyMs * 0.35
                - r.P95LatencyMs * 0.15)
            .First();
    }

    private static ResolverBenchmarkResult SelectBalanced(List<ResolverBenchmarkResult> candidates)
    {
        // Lexicographic order: each later key only breaks ties left by the keys before it.
        return candidates
            .OrderByDescending(r => r.SuccessRatePercent)
            .ThenBy(r => r.TimeoutRatePercent)
            .ThenByDescending(r => r.ReliabilityScore)
            .ThenBy(r => r.P95LatencyMs)
            .First();
    }

    public async Task<(bool Success, string Message)> SetGamingModeAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        // Persisted first, so IsSessionPinned and IsGamingModeEnabled below already see the new
        // value.
        await _settings.UpdateAsync(s => s.Gaming.IsGamingModeEnabled = enabled, cancellationToken)
            .ConfigureAwait(false);

        if (!enabled)
        {
            // Disabling only unpins; routing rules, the routing profile, the cache and the active
            // resolver are left as they are.
            _pinnedResolverId = null;
            _logger.LogInformation("Gaming Mode disabled; session resolver unpinned.");
            RaiseGamingStateChanged();
            return (true, string.Empty);
        }

        // Enabling again while a pin is still set returns that same pin, because the chain checks
        // the pin first.
        var chosen = GetSelectedGamingResolver();
        _pinnedResolverId = chosen.Id;

        if (!_cache.IsEnabled)
        {
            // The cache is turned on here and is not turned off again on disable.
            await _cache.SetEnabledAsync(true, cancellationToken).ConfigureAwait(false);
        }

        var gamingProfile = GetActiveGamingProfile();
        await ApplyGamingRoutingRulesAsync(gamingProfile, chosen, cancellationToken).ConfigureAwait(false);

        var (success, error) = await _dnsEngine
            .SwitchResolverAsync(chosen.Id, cancellationToken)
            .ConfigureAwait(false);

        // Logged as enabled even when the switch failed; the failure reaches the caller through
        // the returned tuple.
        _logger.LogInformation(
            "Gaming Mode enabled with pinned resolver {Resolver} ({Profile})",
            chosen.Name,
            gamingProfile.Name);

        RaiseGamingStateChanged();
        return (success, error ?? string.Empty);
    }

    public void Dispose()
    {
        // Repeated calls do nothing after the first one.
        if (_disposed)
            return;

        _disposed = true;
        _dnsEngine.StateChanged -= OnEngineStateChanged;
        _defaultDoh?.Dispose();
        _defaultDot?.Dispose();
    }

    private static ResolverBenchmarkResult BuildBenchmarkMetric(
        DnsResolverEndpoint resolver,
        int totalQueries,
        int successQueries,
        int timeoutQueries,
        List<double> latencies)
    {
        // A resolver with no successes keeps the 9999 latency sentinels and zero jitter.
        double average = 9999;
        double min = 9999;
        double max = 9999;
        double p95 = 9999;
        double jitter = 0;

        if (latencies.Count > 0)
        {
            var sorted = latencies.OrderBy(x => x).ToList();
            average = Math.Round(sorted.Average(), 1);
            min = Math.Round(sorted[0], 1);
            max = Math.Round(sorted[^1], 1);

            // Nearest-rank p95: with 10 samples the index is ceil(9.5) − 1 = 9, the maximum; with
            // 20 samples it is 18; with 1 sample it is 0.
            var p95Index = (int)Math.Ceiling(sorted.Count * 0.95) - 1;
            p95 = Math.Round(sorted[Math.Clamp(p95Index, 0, sorted.Count - 1)], 1);

            var mean = sorted.Average();
            // Population variance; its square root is reported as jitter.
            var variance = sorted.Sum(x => (x - mean) * (x - mean)) / sorted.Count;
            jitter = Math.Round(Math.Sqrt(variance), 1);
        }

        var successRate = totalQueries > 0
            ? Math.Round(successQueries * 100.0 / totalQueries, 1)
            : 0;

        var timeoutRate = totalQueries > 0
            ? Math.Round(timeoutQueries * 100.0 / totalQueries, 1)
            : 0;

        var reliability = 0.0;
        if (successQueries > 0)
        {
            // Score of at most 100: 70 for success rate, 15 for speed, 15 for jitter. For example,
            // 100% success, average 40 ms and jitter 12 ms give 70 + 13.5 + 13.5 = 97.
            var speedComponent = (1.0 - Math.Clamp(average / 400.0, 0.0, 1.0)) * 15.0;
            var jitterComponent = (1.0 - Math.Clamp(jitter / 120.0, 0.0, 1.0)) * 15.0;
            var successComponent = (successRate / 100.0) * 70.0;
            reliability = Math.Round(successComponent + jitterComponent + speedComponent, 1);
        }

        return new ResolverBenchmarkResult
        {
            ResolverId = resolver.Id,
            ResolverName = resolver.Name,
            Provider = resolver.Provider,
            Protocol = resolver.Protocol,
            TotalQueries = totalQueries,
            SuccessfulQueries = successQueries,
            TimeoutQueries = timeoutQueries,
            AverageLatencyMs = average,
            MinLatencyMs = min,
            MaxLatencyMs = max,
            P95LatencyMs = p95,
            JitterMs = jitter,
            SuccessRatePercent = successRate,
            TimeoutRatePercent = timeoutRate,
            ReliabilityScore = reliability,
            MeasuredAt = DateTimeOffset.UtcNow,
        };
    }

    private async Task ApplyGamingRoutingRulesAsync(
        GamingPlatformProfile gamingProfile,
        DnsResolverEndpoint resolver,
        CancellationToken cancellationToken)
    {
        await _settings.UpdateAsync(s =>
        {
            // Enabling gaming mode switches routing on and makes "gaming" the active routing
            // profile, and queries that match no rule go to this resolver.
            s.Routing.IsRoutingEnabled = true;
            s.Routing.ActiveProfileId = "gaming";
            s.Routing.ProfileFallbackOverrides["gaming"] = resolver.Id;

            // A null rule list is seeded with the default rules before gaming rules are merged in.
            s.Routing.Rules ??= BuiltInRoutingProfiles.CreateDefaultRules().ToList();

            foreach (var domain in gamingProfile.Domains)
            {
                var normalized = RoutingMatcher.NormalizeDomain(domain);
                // The id is stable per domain (for example "example.net" becomes
                // "gaming-auto-example-net"), so reapplying replaces rules instead of adding
                // duplicates.
                var ruleId = "gaming-auto-" + domain.Replace('.', '-');
                var rule = new DnsRoutingRule
                {
                    Id = ruleId,
                    ProfileId = "gaming",
                    Name = $"{gamingProfile.Name} ({domain})",
                    Pattern = normalized,
                    MatchKind = RoutingMatchKind.Exact,
                    ResolverId = resolver.Id,
                    Priority = 5,
                    IsEnabled = true,
                };

                // The id comparison ignores case, so ids that differ only in case replace the same
                // rule.
                var idx = s.Routing.Rules.FindIndex(r =>
                    string.Equals(r.Id, ruleId, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    s.Routing.Rules[idx] = rule;
                }
                else
                {
                    s.Routing.Rules.Add(rule);
                }
            }
        }, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Runs on whatever thread the engine raises StateChanged on.
    /// </summary>
    private void OnEngineStateChanged(object? sender, DnsEngineRuntimeStats stats)
    {
        if (!IsGamingModeEnabled)
            return;

        if (stats.State == GarleDex.Core.Ipc.DnsEngineState.Degraded)
        {
            var fallback = _resolverLibrary.GetSecondaryResolver();
            // No switch if the secondary resolver is already active, so a degraded secondary does
            // not switch to itself again.
            if (!string.Equals(fallback.Id, stats.ActiveResolverId, StringComparison.OrdinalIgnoreCase))
            {
                _pinnedResolverId = fallback.Id;
                _logger.LogWarning(
                    "Gaming Mode detected degraded resolver; recovering to secondary {Resolver}",
                    fallback.Name);
                // The switch is started without waiting for it; its result and any exception are
                // never observed.
                _ = _dnsEngine.SwitchResolverAsync(fallback.Id);
            }
        }
    }

    private void RaiseGamingStateChanged()
    {
        // Raised synchronously on the caller's thread after each state change.
        GamingStateChanged?.Invoke(this, EventArgs.Empty);
    }
}
