/*
 * Keeps a bounded, newest-first log of observed DNS queries plus running totals under one lock,
 * and builds per-domain analytics from a copy taken under that lock. Every diagnostic query goes
 * through QueryAsync, which uses the first upstream client whose protocol matches the resolver,
 * sends a wire-format query and turns the response into success, latency, response code, AD bit
 * and records. ResolveResolver supplies the default resolver: the given id, else the active id
 * from settings, else the library's primary. Comparison and propagation send the same query to
 * every usable enabled resolver in parallel and report progress as each one finishes.
 */
using System.Diagnostics;
using System.Net;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.DNS.Wire;

namespace GarleDex.Network.Diagnostics;

/// <summary>
/// Holds the live query monitor the DNS engine feeds, and runs the one-shot DNS tests by sending
/// real queries through the upstream clients to the library's resolvers.
/// </summary>
public sealed class NetworkDiagnosticsService : INetworkDiagnosticsService
{
    /// <summary>
    /// When a new entry makes the count 5001, the oldest entry is removed, so the list never holds
    /// more than 5000; the totals are not reduced by this trimming, so they can exceed the list
    /// count.
    /// </summary>
    private const int MaxMonitorEntries = 5000;
    /// <summary>
    /// Used by the DNSSEC and connectivity tests; the DNSSEC verdict depends on this zone being
    /// signed.
    /// </summary>
    private const string SignedTestDomain = "cloudflare.com";
    /// <summary>
    /// Resolved through the OS resolver with Dns.GetHostAddressesAsync, not through the upstream
    /// clients.
    /// </summary>
    private const string FirefoxCanaryDomain = "use-application-dns.net";

    private readonly IBrowserPolicyInspector _browserPolicy;
    private readonly IResolverLibraryService _resolverLibrary;
    /// <summary>
    /// Materialized once here; lookups pick the first client with a matching protocol, so a second
    /// client for the same protocol is never used.
    /// </summary>
    private readonly IReadOnlyList<IDnsUpstreamClient> _upstreams;
    private readonly ISettingsService _settings;
    private readonly INetworkInfoService _networkInfo;
    private readonly ILogger<NetworkDiagnosticsService> _logger;
    /// <summary>
    /// Guards _entries, _sequence, _sessionStarted and the four totals together, so a snapshot
    /// reads values that belong to the same moment.
    /// </summary>
    private readonly object _monitorLock = new();
    /// <summary>
    /// Newest entry at the head: recording adds to the front and trims from the back, and
    /// GetBlockedQueriesPerMinute depends on that order.
    /// </summary>
    private readonly LinkedList<LiveQueryMonitorEntry> _entries = new();
    /// <summary>
    /// Incremented only under the lock and not reset by ClearMonitorEntries, so sequence ids keep
    /// rising across sessions.
    /// </summary>
    private long _sequence;
    private DateTimeOffset _sessionStarted = DateTimeOffset.UtcNow;
    /// <summary>
    /// Session-wide counters that only ClearMonitorEntries resets.
    /// </summary>
    private long _totalObserved;
    private long _totalBlocked;
    private long _totalCached;
    private long _totalFailed;

    public NetworkDiagnosticsService(
        IBrowserPolicyInspector browserPolicy,
        IResolverLibraryService resolverLibrary,
        IEnumerable<IDnsUpstreamClient> upstreams,
        ISettingsService settings,
        INetworkInfoService networkInfo,
        ILogger<NetworkDiagnosticsService> logger)
    {
        _browserPolicy = browserPolicy;
        _resolverLibrary = resolverLibrary;
        _upstreams = upstreams.ToList();
        _settings = settings;
        _networkInfo = networkInfo;
        _logger = logger;
    }

    /// <summary>
    /// Raised after the lock is released, with the stored copy that carries the sequence id, so
    /// slow handlers do not hold up other threads that are recording.
    /// </summary>
    public event EventHandler<LiveQueryMonitorEntry>? QueryObserved;

    /// <summary>While paused, recorded entries are dropped: they are neither stored nor raised.</summary>
    public bool IsMonitorPaused { get; set; }

    /// <summary>
    /// Returns a copy in newest-first order that callers can enumerate while recording continues.
    /// </summary>
    public IReadOnlyList<LiveQueryMonitorEntry> GetMonitorEntries()
    {
        lock (_monitorLock)
            return _entries.ToList();
    }

    public void ClearMonitorEntries()
    {
        lock (_monitorLock)
        {
            _entries.Clear();
            // The sequence counter is left as it is, so ids from before the clear are not reused.
            _sessionStarted = DateTimeOffset.UtcNow;
            _totalObserved = _totalBlocked = _totalCached = _totalFailed = 0;
        }
    }

    public void RecordMonitorEntry(LiveQueryMonitorEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // Checked outside the lock, so an entry recorded at the same moment as a pause toggle may
        // land on either side of it.
        if (IsMonitorPaused)
            return;

        LiveQueryMonitorEntry stored;
        lock (_monitorLock)
        {
            // The copy made by 'with' gets the sequence id, and that copy is what is stored and
            // raised.
            stored = entry with { SequenceId = ++_sequence };
            _entries.AddFirst(stored);
            if (_entries.Count > MaxMonitorEntries)
                _entries.RemoveLast();
            _totalObserved++;
            // Outcomes are classified by a case-insensitive prefix, so "Blocked" and "blocked"
            // both count; the three prefixes differ, so an entry adds to at most one of these
            // totals.
            if (HasOutcomePrefix(stored, "Block")) _totalBlocked++;
            if (HasOutcomePrefix(stored, "Cache")) _totalCached++;
            if (HasOutcomePrefix(stored, "Fail")) _totalFailed++;
        }

        QueryObserved?.Invoke(this, stored);
    }

    public QueryAnalyticsSnapshot GetQueryAnalyticsSnapshot(int topN = 50)
    {
        List<LiveQueryMonitorEntry> entries;
        QueryAnalyticsSnapshot totals;
        lock (_monitorLock)
        {
            // Copying under the lock and aggregating afterwards keeps the lock held only briefly
            // while the grouping below runs.
            entries = _entries.ToList();
            totals = new QueryAnalyticsSnapshot
            {
                SessionStartedUtc = _sessionStarted,
                TotalObservedQueries = _totalObserved,
                TotalBlockedQueries = _totalBlocked,
                TotalCachedQueries = _totalCached,
                TotalFailedQueries = _totalFailed,
                TopQueried = [],
                TopBlocked = [],
                TopFailed = [],
            };
        }

        var now = DateTimeOffset.UtcNow;
        // Grouping is case-insensitive; GroupBy keeps source order inside each group, so with
        // newest-first entries g.First() is the most recent query for that domain.
        var aggregates = entries
            .GroupBy(e => e.Domain, StringComparer.OrdinalIgnoreCase)
            .Select(g =>
            {
                var last = g.First();
                // Counts entries no older than one minute; a domain with 30 or more of them is
                // flagged as high frequency.
                var perMinute = g.Count(e => now - e.Timestamp <= TimeSpan.FromMinutes(1));
                // Only entries that carry a latency are averaged, and a domain with none reports
                // 0; for example, 12 and 15 ms average to 13.5.
                var latencies = g.Where(e => e.LatencyMs is not null).Select(e => e.LatencyMs!.Value).ToList();
                return new DomainQueryAggregate
                {
                    Domain = g.Key,
                    TotalCount = g.Count(),
                    BlockedCount = g.Count(e => HasOutcomePrefix(e, "Block")),
                    CachedCount = g.Count(e => HasOutcomePrefix(e, "Cache")),
                    FailedCount = g.Count(e => HasOutcomePrefix(e, "Fail")),
                    RoutedCount = g.Count(e => HasOutcomePrefix(e, "Rout")),
                    RewrittenCount = g.Count(e => HasOutcomePrefix(e, "Rewrit")),
                    AverageLatencyMs = latencies.Count > 0 ? Math.Round(latencies.Average(), 1) : 0,
                    QueriesPerMinute = perMinute,
                    IsHighFrequency = perMinute >= 30,
                    LastOutcome = last.Outcome,
                    LastResolverName = last.ResolverName,
                    LastAnswerSummary = last.AnswerSummary,
                    LastSeenUtc = last.Timestamp,
                };
            })
            .ToList();

        // Keeps only domains whose count is above zero, sorts by count, breaks ties by the most
        // recent sighting, and always returns at least one item: a topN of 0 still takes 1.
        List<DomainQueryAggregate> Top(Func<DomainQueryAggregate, long> key) =>
            aggregates.Where(a => key(a) > 0).OrderByDescending(key).ThenByDescending(a => a.LastSeenUtc).Take(Math.Max(topN, 1)).ToList();

        // The totals come from the locked read, but BlockedQueriesPerMinute takes the lock again,
        // so it can include entries recorded after the copy was made.
        return totals with
        {
            UniqueDomainCount = aggregates.Count,
            CurrentQueriesPerMinute = entries.Count(e => now - e.Timestamp <= TimeSpan.FromMinutes(1)),
            BlockedQueriesPerMinute = GetBlockedQueriesPerMinute(),
            TopQueried = Top(a => a.TotalCount),
            TopBlocked = Top(a => a.BlockedCount),
            TopFailed = Top(a => a.FailedCount),
        };
    }

    /// <summary>Blocked queries seen in the last wall-clock minute.</summary>
    public double GetBlockedQueriesPerMinute()
    {
        // TakeWhile stops at the first entry older than a minute, so only the recent head of the
        // newest-first list is scanned; this holds only while timestamps do not increase along the
        // list.
        var since = DateTimeOffset.UtcNow.AddMinutes(-1);
        lock (_monitorLock)
            return _entries.TakeWhile(e => e.Timestamp >= since).Count(e => HasOutcomePrefix(e, "Block"));
    }

    public async Task<DnsLookupReport> LookupAsync(string domain, string recordType, string? resolverId = null, CancellationToken cancellationToken = default)
    {
        var resolver = ResolveResolver(resolverId);
        // Parsing ignores case, so "a" gives A, and a name that does not parse also falls back to
        // A.
        var type = Enum.TryParse<DnsRecordType>(recordType, true, out var parsed) ? parsed : DnsRecordType.A;
        var answer = await QueryAsync(resolver, domain, type, false, cancellationToken).ConfigureAwait(false);
        return new DnsLookupReport
        {
            Domain = domain,
            RecordType = type.ToString(),
            ResolverName = resolver.Name,
            Protocol = resolver.Protocol,
            Success = answer.Success,
            ResponseCode = answer.ResponseCode,
            LatencyMs = answer.LatencyMs,
            AuthenticDataBit = answer.AuthenticData,
            Records = answer.Records,
            ErrorMessage = answer.Error,
        };
    }

    /// <summary>
    /// Asks for a signed zone with the AD bit set (RFC 6840 5.7); a validating resolver answers
    /// with AD set.
    /// </summary>
    public async Task<DnssecTestReport> TestDnssecAsync(string? resolverId = null, CancellationToken cancellationToken = default)
    {
        var resolver = ResolveResolver(resolverId);
        // Passing true sets the AD flag in the query; SupportsDnssecValidation reflects the AD bit
        // alone, while SignedDomainVerified also requires a NoError answer.
        var answer = await QueryAsync(resolver, SignedTestDomain, DnsRecordType.A, true, cancellationToken).ConfigureAwait(false);
        var verified = answer.Success && answer.AuthenticData;
        return new DnssecTestReport
        {
            ResolverName = resolver.Name,
            SupportsDnssecValidation = answer.AuthenticData,
            SignedDomainVerified = verified,
            LatencyMs = answer.LatencyMs,
            Summary = !answer.Success
                ? $"{resolver.Name} did not answer for {SignedTestDomain}: {answer.Error}"
                : verified
                    ? $"{resolver.Name} validated DNSSEC for {SignedTestDomain} (AD bit set)."
                    : $"{resolver.Name} answered for {SignedTestDomain} without the AD bit: it does not validate DNSSEC.",
        };
    }

    /// <summary>
    /// Both connectivity tests share TestConnectivityAsync and differ only in the protocol and the
    /// label used in messages.
    /// </summary>
    public Task<(bool IsSuccess, double LatencyMs, string Message)> TestDohConnectivityAsync(string? resolverId = null, CancellationToken cancellationToken = default) =>
        TestConnectivityAsync(DnsProtocol.DnsOverHttps, "DoH", resolverId, cancellationToken);

    public Task<(bool IsSuccess, double LatencyMs, string Message)> TestDnsCryptConnectivityAsync(string? resolverId = null, CancellationToken cancellationToken = default) =>
        TestConnectivityAsync(DnsProtocol.DnsCrypt, "DNSCrypt", resolverId, cancellationToken);

    public Task<IReadOnlyList<ResolverComparisonEntry>> CompareResolversAsync(string domain, string recordType = "A", CancellationToken cancellationToken = default) =>
        CompareResolversAsync(domain, recordType, null, cancellationToken);

    /// <summary>Fastest successful resolver first; failures last.</summary>
    public async Task<IReadOnlyList<ResolverComparisonEntry>> CompareResolversAsync(string domain, string recordType, IProgress<DiagnosticStepProgress>? progress, CancellationToken cancellationToken = default)
    {
        var entries = await QueryAllResolversAsync(domain, recordType, DiagnosticTestCategory.Compare, progress, cancellationToken).ConfigureAwait(false);
        // Ordering by a descending bool puts successes first; each group is then sorted by
        // latency, so failures are ordered by latency too.
        return entries.OrderByDescending(e => e.Success).ThenBy(e => e.LatencyMs).ToList();
    }

    public Task<IReadOnlyList<ResolverComparisonEntry>> CheckPropagationAsync(string domain, string recordType = "A", CancellationToken cancellationToken = default) =>
        CheckPropagationAsync(domain, recordType, null, cancellationToken);

    /// <summary>
    /// Same queries as the comparison, in library order; a final step tells whether every
    /// resolver that answered gave the same first answer.
    /// </summary>
    public async Task<IReadOnlyList<ResolverComparisonEntry>> CheckPropagationAsync(string domain, string recordType, IProgress<DiagnosticStepProgress>? progress, CancellationToken cancellationToken = default)
    {
        var entries = await QueryAllResolversAsync(domain, recordType, DiagnosticTestCategory.Propagation, progress, cancellationToken).ConfigureAwait(false);
        // Only successful entries are compared; exactly one distinct first answer gives Pass,
        // while zero successes report "0 different answers" with a Warning, and answers[0] is read
        // only when the count is 1.
        var answers = entries.Where(e => e.Success).Select(e => e.PrimaryAnswerSummary).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        progress?.Report(new DiagnosticStepProgress(DiagnosticTestCategory.Propagation, "Propagation", domain,
            answers.Count == 1 ? DiagnosticStepOutcome.Pass : DiagnosticStepOutcome.Warning, null,
            answers.Count == 1 ? $"All resolvers agree: {answers[0]}" : $"{answers.Count} different answers across resolvers",
            entries.Count, entries.Count, DateTimeOffset.Now));
        return entries;
    }

    /// <summary>
    /// A leak is an adapter DNS server other than the loopback proxy, or an active resolver that
    /// sends queries in plain text.
    /// </summary>
    public Task<DnsLeakTestReport> RunDnsLeakTestAsync(CancellationToken cancellationToken = default)
    {
        var adapter = _networkInfo.GetSnapshot().PrimaryAdapter;
        var servers = adapter?.DnsServers ?? [];
        // True only when at least one server exists and every server is loopback; an empty list
        // gives false.
        var usingLocalProxy = servers.Count > 0 && servers.All(IPAddress.IsLoopback);
        var resolver = ResolveResolver(null);
        // With no adapter servers and an encrypted resolver there is no leak, and the summary says
        // that no servers were found; an unencrypted resolver takes precedence in the message.
        var leak = servers.Any(s => !IPAddress.IsLoopback(s)) || !resolver.IsEncrypted;
        var summary = leak
            ? !resolver.IsEncrypted
                ? $"Queries leave this machine unencrypted through {resolver.Name}."
                : $"Adapter {adapter?.Name} also uses DNS servers outside the local proxy; queries can bypass {resolver.Name}."
            : usingLocalProxy
                ? $"No leak: the adapter uses the local proxy and {resolver.Name} encrypts upstream queries."
                : "No adapter DNS servers were found.";
        // Nothing here awaits, so the report is returned as an already completed task.
        return Task.FromResult(new DnsLeakTestReport
        {
            IsLeakDetected = leak,
            IsAdapterUsingLocalProxy = usingLocalProxy,
            AdapterDnsServers = servers.Select(s => s.ToString()).ToList(),
            ActiveEncryptedResolver = resolver.Name,
            ActiveProtocol = resolver.Protocol,
            Summary = summary,
        });
    }

    /// <summary>
    /// Combines the browser policy registry check (Windows) with the Firefox canary: when the OS
    /// resolver gets no address for the canary domain, Firefox keeps its own DoH off.
    /// </summary>
    public async Task<BrowserDohCheckReport> CheckBrowserDohBypassAsync(CancellationToken cancellationToken = default)
    {
        var findings = _browserPolicy.InspectConfiguredBrowserDohPolicies().ToList();
        bool canaryBlocked;
        try
        {
            // An empty address list and a SocketException both count as blocked; other exceptions,
            // including cancellation, propagate to the caller.
            canaryBlocked = (await Dns.GetHostAddressesAsync(FirefoxCanaryDomain, cancellationToken).ConfigureAwait(false)).Length == 0;
        }
        catch (System.Net.Sockets.SocketException)
        {
            canaryBlocked = true;
        }

        var servers = _networkInfo.GetSnapshot().PrimaryAdapter?.DnsServers ?? [];
        var adapterLocal = servers.Count > 0 && servers.All(IPAddress.IsLoopback);
        // Policy findings take precedence over the canary result in the summary; on platforms
        // other than Windows a note is appended below.
        var summary = findings.Count > 0
            ? $"{findings.Count} browser policy setting(s) force DNS-over-HTTPS past the local resolver."
            : !canaryBlocked
                ? $"The Firefox canary {FirefoxCanaryDomain} resolves, so Firefox may enable its own DoH."
                : "No browser DoH bypass found.";
        return new BrowserDohCheckReport
        {
            FirefoxCanaryBlocked = canaryBlocked,
            AdapterPointsToLocalProxy = adapterLocal,
            BrowserPolicyDetected = findings.Count > 0,
            BrowserPolicyDetail = findings.Count > 0 ? string.Join("; ", findings) : null,
            Findings = findings,
            Summary = OperatingSystem.IsWindows() ? summary : summary + " Browser policy inspection is only supported on Windows.",
        };
    }

    private async Task<(bool IsSuccess, double LatencyMs, string Message)> TestConnectivityAsync(DnsProtocol protocol, string label, string? resolverId, CancellationToken ct)
    {
        // An explicit id is looked up directly and must match the protocol; without one, the
        // active resolver is tried first, then each enabled resolver, and the first with this
        // protocol wins. For example, with a DoH active resolver, the DNSCrypt test uses the first
        // enabled DNSCrypt resolver.
        var resolver = resolverId is not null
            ? _resolverLibrary.GetByIdOrDefault(resolverId)
            : new[] { ResolveResolver(null) }.Concat(_resolverLibrary.GetEnabled()).FirstOrDefault(r => r.Protocol == protocol);
        if (resolver is null || resolver.Protocol != protocol)
            return (false, 0, $"No {label} resolver is available.");

        var answer = await QueryAsync(resolver, SignedTestDomain, DnsRecordType.A, false, ct).ConfigureAwait(false);
        return answer.Success
            ? (true, answer.LatencyMs, $"{label} via {resolver.Name} answered in {answer.LatencyMs:0} ms.")
            : (false, answer.LatencyMs, $"{label} via {resolver.Name} failed: {answer.Error}");
    }

    private async Task<List<ResolverComparisonEntry>> QueryAllResolversAsync(string domain, string recordType, DiagnosticTestCategory category, IProgress<DiagnosticStepProgress>? progress, CancellationToken ct)
    {
        var type = Enum.TryParse<DnsRecordType>(recordType, true, out var parsed) ? parsed : DnsRecordType.A;
        // Enabled resolvers whose protocol has no client are left out of the results entirely
        // rather than listed as failures.
        var resolvers = _resolverLibrary.GetEnabled().Where(r => _upstreams.Any(u => u.Protocol == r.Protocol)).ToList();
        var completed = 0;
        // All queries run at once; Task.WhenAll returns results in resolver order, so propagation
        // output follows library order, while Interlocked numbers the progress steps 1..N in the
        // order they finish.
        var results = await Task.WhenAll(resolvers.Select(async resolver =>
        {
            var answer = await QueryAsync(resolver, domain, type, false, ct).ConfigureAwait(false);
            // First record value, else the error text, else the response code; a NoError answer
            // with no records is therefore summarized as "NOERROR".
            var summary = answer.Records.FirstOrDefault()?.Value ?? answer.Error ?? answer.ResponseCode;
            progress?.Report(new DiagnosticStepProgress(category, resolver.Name, domain,
                answer.Success ? DiagnosticStepOutcome.Pass : DiagnosticStepOutcome.Fail,
                answer.Success ? answer.LatencyMs : null, summary,
                Interlocked.Increment(ref completed), resolvers.Count, DateTimeOffset.Now));
            return new ResolverComparisonEntry(resolver.Name, resolver.Provider, resolver.Protocol, answer.Success,
                answer.LatencyMs, answer.ResponseCode, summary);
        })).ConfigureAwait(false);
        // A cancellation requested by the time every query has finished raises here instead of
        // returning results.
        ct.ThrowIfCancellationRequested();
        return results.ToList();
    }

    private DnsResolverEndpoint ResolveResolver(string? resolverId) =>
        _resolverLibrary.GetByIdOrDefault(resolverId ?? _settings.Current.Dns.ActiveResolverId) ?? _resolverLibrary.GetPrimaryResolver();

    private async Task<(bool Success, double LatencyMs, string ResponseCode, bool AuthenticData, IReadOnlyList<DnsLookupRecordItem> Records, string? Error)> QueryAsync(
        DnsResolverEndpoint resolver, string domain, DnsRecordType type, bool requestAuthenticData, CancellationToken ct)
    {
        var upstream = _upstreams.FirstOrDefault(u => u.Protocol == resolver.Protocol);
        if (upstream is null)
            return (false, 0, "N/A", false, [], $"No client for {resolver.Protocol}.");

        // Surrounding whitespace and a trailing dot are removed, so " example.com. " is queried as
        // "example.com".
        var query = DnsPacket.CreateQuery(domain.Trim().TrimEnd('.'), type, recursionDesired: true);
        // Byte 3 is the second flags byte of the DNS header, and 0x20 in it is the AD bit.
        if (requestAuthenticData)
            query[3] |= 0x20;
        // The configured timeout is clamped to 1 to 10 seconds: 500 ms becomes 1000 ms and 30000
        // ms becomes 10000 ms.
        var timeout = TimeSpan.FromMilliseconds(Math.Clamp(_settings.Current.Dns.QueryTimeoutMs, 1000, 10_000));
        var sw = Stopwatch.StartNew();
        DnsQueryResult result;
        try
        {
            result = await upstream.QueryAsync(query, resolver, timeout, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            // Any failure other than cancellation becomes a failed result with the elapsed time;
            // once the caller's token is cancelled, the exception propagates instead.
            _logger.LogDebug(ex, "Diagnostic query to {Resolver} failed.", resolver.Name);
            return (false, Math.Round(sw.Elapsed.TotalMilliseconds, 1), "N/A", false, [], ex.Message);
        }

        // The client's own latency figure is preferred, and the stopwatch is used only when the
        // client reports zero or less.
        var latency = Math.Round(result.LatencyMs > 0 ? result.LatencyMs : sw.Elapsed.TotalMilliseconds, 1);
        if (!result.Success || !DnsPacket.TryParse(result.ResponseBytes, out var packet) || packet is null)
            return (false, latency, "N/A", false, [], result.Error ?? "Unreadable response.");

        var rcode = packet.Header.ResponseCode;
        var records = packet.Answers
            .Select(a => new DnsLookupRecordItem(a.Name, a.Type.ToString(), a.Ttl, a.DataSummary))
            .ToList();
        // Only NoError counts as success; another code such as NXDOMAIN is returned upper-cased
        // with an error message, and any answer records are still included.
        return (rcode == DnsResponseCode.NoError, latency, rcode.ToString().ToUpperInvariant(), packet.Header.IsAuthenticData, records,
            rcode == DnsResponseCode.NoError ? null : $"Resolver answered {rcode}.");
    }

    /// <summary>
    /// Case-insensitive prefix test shared by the running totals and the per-domain aggregates.
    /// </summary>
    private static bool HasOutcomePrefix(LiveQueryMonitorEntry entry, string outcomePrefix) =>
        entry.Outcome.StartsWith(outcomePrefix, StringComparison.OrdinalIgnoreCase);
}
