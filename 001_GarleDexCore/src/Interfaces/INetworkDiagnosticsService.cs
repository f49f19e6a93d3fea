using GarleDex.Core.Models;
using System.Linq;

namespace GarleDex.Core.Interfaces;

/// <summary>
/// Live query monitoring, one-shot DNS tests and resolver comparisons; members with bodies give
/// fallbacks that an implementation may override.
/// </summary>
public interface INetworkDiagnosticsService
{
    /// <summary>
    /// Raised for each observed query; handlers may run on the thread that records the entry.
    /// </summary>
    event EventHandler<LiveQueryMonitorEntry>? QueryObserved;

    bool IsMonitorPaused { get; set; }

    IReadOnlyList<LiveQueryMonitorEntry> GetMonitorEntries();

    /// <summary>
    /// Same ordering as <see cref="GetMonitorEntries"/>; only rows with <see cref="LiveQueryMonitorEntry.SequenceId"/>
    /// strictly greater than <paramref name="afterSequenceId"/> (for timeline pagination).
    /// </summary>
    IReadOnlyList<LiveQueryMonitorEntry> GetMonitorEntriesSince(long afterSequenceId, int maxCount = 1000)
    {
        // maxCount is clamped to 1..5000, so zero or negative still returns up to one row and
        // large requests return at most 5000.
        return GetMonitorEntries()
            .Where(e => e.SequenceId > afterSequenceId)
            .Take(Math.Clamp(maxCount, 1, 5000))
            .ToList();
    }

    /// <summary>Aggregates from real monitor rows (same VM-derived history as the Live Query Monitor).</summary>
    QueryAnalyticsSnapshot GetQueryAnalyticsSnapshot(int topN = 50)
    {
        // Fallback returns empty lists with a start time of now, so callers see no data rather
        // than an error; topN is ignored here.
        return new QueryAnalyticsSnapshot
        {
            SessionStartedUtc = DateTimeOffset.UtcNow,
            TopQueried = Array.Empty<DomainQueryAggregate>(),
            TopBlocked = Array.Empty<DomainQueryAggregate>(),
            TopFailed = Array.Empty<DomainQueryAggregate>()
        };
    }

    /// <summary>Blocked-query rate implied by DNS outcomes in the GarleDex monitor (per wall-clock minute).</summary>
    double GetBlockedQueriesPerMinute() => 0;
    /// <summary>Clears the in-memory live query monitor buffer.</summary>
    void ClearMonitorEntries();
    /// <summary>Records a monitored query event into the in-memory buffer.</summary>
    void RecordMonitorEntry(LiveQueryMonitorEntry entry);

    /// <summary>
    /// resolverId null lets the implementation pick its resolver; recordType is a DNS type name
    /// such as "A".
    /// </summary>
    Task<DnsLookupReport> LookupAsync(
        string domain,
        string recordType,
        string? resolverId = null,
        CancellationToken cancellationToken = default);

    Task<DnssecTestReport> TestDnssecAsync(
        string? resolverId = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The tuple reports success, round-trip latency in milliseconds and a display message instead
    /// of throwing for connectivity failures.
    /// </summary>
    Task<(bool IsSuccess, double LatencyMs, string Message)> TestDohConnectivityAsync(
        string? resolverId = null,
        CancellationToken cancellationToken = default);

    Task<(bool IsSuccess, double LatencyMs, string Message)> TestDnsCryptConnectivityAsync(
        string? resolverId = null,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ResolverComparisonEntry>> CompareResolversAsync(
        string domain,
        string recordType = "A",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Overload that reports per-step progress; the shorter overload has no progress parameter and
    /// defaults recordType to "A".
    /// </summary>
    Task<IReadOnlyList<ResolverComparisonEntry>> CompareResolversAsync(
        string domain,
        string recordType,
        IProgress<DiagnosticStepProgress>? progress,
        CancellationToken cancellationToken = default);

    Task<DnsLeakTestReport> RunDnsLeakTestAsync(
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<ResolverComparisonEntry>> CheckPropagationAsync(
        string domain,
        string recordType = "A",
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Returns one comparison row per queried resolver, the same shape as resolver comparison.
    /// </summary>
    Task<IReadOnlyList<ResolverComparisonEntry>> CheckPropagationAsync(
        string domain,
        string recordType,
        IProgress<DiagnosticStepProgress>? progress,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Heuristic report for browser-level DoH bypass (e.g. Firefox TRR indicators). Does not capture DoH/TLS/HTTP.
    /// </summary>
    Task<BrowserDohCheckReport> CheckBrowserDohBypassAsync(CancellationToken cancellationToken = default)
    {
        // Fallback reports every indicator as false with an explicit summary, so callers can tell
        // no check ran.
        return Task.FromResult(new BrowserDohCheckReport
        {
            FirefoxCanaryBlocked = false,
            AdapterPointsToLocalProxy = false,
            BrowserPolicyDetected = false,
            Findings = Array.Empty<string>(),
            Summary = "Not implemented."
        });
    }
}
