/*
 * Backs a WPF diagnostics page. It shows a snapshot of the primary network adapter and live DNS
 * engine stats, and it runs one-shot or streaming DNS tests through injected services, writing
 * each result into a newest-first step log with PASS/FAIL counters. Every test command has the
 * same shape: StartSession cancels any earlier scan and returns a fresh token, the service call is
 * awaited, results become log rows through AddStepLog, and FinishSession closes the console.
 * Streaming scans report intermediate steps through a Progress callback into
 * HandleStreamingStepProgress. Engine stats arrive through an event that is subscribed only while
 * the page is shown, and they are moved onto the UI dispatcher before being applied.
 */
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarleDex.App.Localization;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

/// <summary>
/// Advanced Network Diagnostics &amp; Verification Suite — featuring heuristic connectivity spectrum,
/// IPv4/IPv6 probes, Interactive DNS Lookup, DNSSEC validation proofing, DoH/DNSCrypt verification,
/// DNS leak / proxy verification, HTTPS/443 fallback restriction detection, and cross-resolver
/// propagation/comparison matrix.
/// </summary>
public sealed partial class DiagnosticsViewModel : PageViewModel
{
    /// <summary>Maximum number of step-level log rows retained for memory stability during long scans.</summary>
    private const int MaxScanLogEntries = 300;

    private readonly INetworkDiagnosticsService _diagnostics;
    private readonly IDnsFailoverService _failover;
    private readonly INetworkInfoService _network;
    private readonly IDnsEngine _dnsEngine;
    /// <summary>
    /// Null when no WPF Application dispatcher exists at construction. Every use goes through ?.,
    /// so in that case the live elapsed tick is skipped and only FinishSession writes the final
    /// time.
    /// </summary>
    private readonly DispatcherTimer? _elapsedTimer;
    /// <summary>
    /// Source for the scan that currently owns the console. Each StartSession replaces and disposes
    /// it, and CancelTest and Dispose cancel it.
    /// </summary>
    private CancellationTokenSource? _activeTestCts;
    /// <summary>
    /// Holds, per async flow, the source that flow's own StartSession created. StartSession is a
    /// plain synchronous method, so the value it writes stays in the calling command's execution
    /// context and follows that command across its awaits. FinishSession uses it to tell whether
    /// that command still owns _activeTestCts.
    /// </summary>
    private readonly AsyncLocal<CancellationTokenSource?> _sessionCts = new();
    /// <summary>
    /// Start time shared by the timer tick and FinishSession for the elapsed display.
    /// </summary>
    private DateTimeOffset _testStartedAt;

    /// <summary>Raw UTF-8 clipboard-ready export of the latest full scan log (supports right-click Copy All).</summary>
    [ObservableProperty]
    private string? _diagnosticLogClipboardText;

    /// <summary>Forces a snapshot refresh each time the residents navigate into the Diagnostics page.</summary>
    public override void OnNavigatedTo()
    {
        // Subscribed only while the page is shown. The snapshot refresh then pulls current stats
        // right away, so the page does not wait for the next event.
        _dnsEngine.StateChanged += OnEngineStateChanged;
        RefreshLocalSnapshot();
    }

    public override void OnNavigatedFrom()
    {
        // Mirrors the subscription in OnNavigatedTo, so a hidden page stops receiving engine
        // updates.
        _dnsEngine.StateChanged -= OnEngineStateChanged;
    }

    /// <summary>
    /// Stops the ticker and cancels any scan still running so its service call can end. It also
    /// detaches the engine handler in case OnNavigatedFrom was never reached.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _elapsedTimer?.Stop();
            _activeTestCts?.Cancel();
            _activeTestCts?.Dispose();
            _dnsEngine.StateChanged -= OnEngineStateChanged;
        }
        base.Dispose(disposing);
    }

    // ------------------------------------------------------------------
    // Live observables & parameters
    // ------------------------------------------------------------------

    [ObservableProperty] private LocalConnectivity _localConnectivity;

    /// <summary>
    /// "—" is the placeholder for every text field without a value. RefreshLocalSnapshot writes it
    /// back when no adapter is found.
    /// </summary>
    [ObservableProperty] private string _adapterName = "—";
    [ObservableProperty] private string _localIp = "—";
    [ObservableProperty] private string _gateway = "—";
    [ObservableProperty] private string _activeDnsServers = "—";
    [ObservableProperty] private string _ipv4StatusText = "—";
    [ObservableProperty] private string _ipv6StatusText = "—";

    [ObservableProperty] private DnsEngineState _engineState = DnsEngineState.Stopped;
    [ObservableProperty] private string _activeResolverName = "—";

    /// <summary>
    /// ProtocolName is derived from this field, so a change here also raises a notification for
    /// ProtocolName.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProtocolName))]
    private DnsProtocol _activeProtocol;

    public string ProtocolName => DnsProtocolNames.ShortName(ActiveProtocol);

    [ObservableProperty] private string _lastLatencyText = "—";

    /// <summary>
    /// Shared input for lookup, comparison and propagation. A blank or whitespace value makes those
    /// three commands return before any session starts.
    /// </summary>
    [ObservableProperty] private string _lookupDomain = "cloudflare.com";
    [ObservableProperty] private string _selectedRecordType = "A";

    /// <summary>
    /// True from StartSession until the owning scan's FinishSession. While it is set, ClearScanLog
    /// refuses to run and the timer tick updates the elapsed text.
    /// </summary>
    [ObservableProperty] private bool _isBusy;

    /// <summary>The currently running (or last running) diagnostic category — drives scan header labels.</summary>
    [ObservableProperty] private DiagnosticTestCategory _activeTestKind;

    /// <summary>
    /// True once any scan has been launched — keeps the Live Scan Console card mounted (even after
    /// completion so the user can review the final transcript) until ClearScanLog is invoked.
    /// </summary>
    [ObservableProperty] private bool _hasScanPanel;

    /// <summary>Set when the latest scan was ended by the Cancel button — changes the header copy.</summary>
    [ObservableProperty] private bool _scanWasCancelled;

    /// <summary>Indeterminate flag — single-shot scans (Lookup, DNSSEC, DoH, DNSCrypt, Leak, Restriction scan) use a
    /// looping indicator instead of a meaningless 0% progress bar.</summary>
    [ObservableProperty] private bool _scanIsIndeterminate;

    /// <summary>Progress fill percentage (0-100) for determinate scans (comparison, propagation).</summary>
    [ObservableProperty] private double _scanProgressPercent;

    /// <summary>Localization key for the scan header line — swapped between Running / Done / Cancelled
    /// without ever needing to break out of XAML binding through MarkupExtension inside a DataTemplate.</summary>
    [ObservableProperty] private string _scanHeaderKey = "Diag_Scan_Header_Idle";

    /// <summary>The resolver/port/domain currently being probed — rendered on the second header line.</summary>
    [ObservableProperty] private string _scanCurrentTarget = "—";

    /// <summary>Raw element counter text ("3 / 8") — independent of the main header so wrapping never
    /// needs to wrestle with interpolation hole escaping inside localization values.</summary>
    [ObservableProperty] private string _scanStepCounterText = "0 / 0";

    /// <summary>"12.4s" elapsed display maintained by a 200ms UI-thread tick while <see cref="IsBusy"/>.</summary>
    [ObservableProperty] private string _scanElapsedDisplay = "0.0s";

    /// <summary>Running PASS counter surfaced as a summary pill next to the log column header.</summary>
    [ObservableProperty] private int _scanPassCount;

    /// <summary>Running FAIL/blocked counter surfaced as a summary pill next to the log column header.</summary>
    [ObservableProperty] private int _scanFailCount;

    /// <summary>
    /// Result texts per test family. The DNSSEC, DoH, DNSCrypt and leak tests all write
    /// ExternalTestResult, so the last one run wins.
    /// </summary>
    [ObservableProperty] private string? _lookupSummary;
    [ObservableProperty] private string? _externalTestResult;
    [ObservableProperty] private string? _restrictionSummary;
    [ObservableProperty] private string? _browserDohSummary;
    [ObservableProperty] private string? _errorMessage;

    /// <summary>
    /// Choices for SelectedRecordType. The selected string is passed unchanged to the diagnostics
    /// service.
    /// </summary>
    public IReadOnlyList<string> RecordTypes { get; } = ["A", "AAAA", "CNAME", "MX", "TXT", "NS"];

    /// <summary>
    /// Records of the latest lookup, replaced as a whole on every lookup.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<DnsLookupRecordItem> LookupRecords { get; } = [];
    /// <summary>
    /// Shared by the comparison and propagation scans; whichever ran last fills it.
    /// </summary>
    public System.Collections.ObjectModel.ObservableCollection<ResolverComparisonEntry> ComparisonResults { get; } = [];

    /// <summary>Rolling step-level transcript for the latest streaming scan (Restriction / Comparison / Propagation).</summary>
    public System.Collections.ObjectModel.ObservableCollection<DiagnosticLogEntry> ScanLogs { get; } = [];

    /// <summary>
    /// Stores the services and builds the elapsed ticker when a UI dispatcher is available. It then
    /// fills the adapter and engine fields once, so the page has values before its first
    /// navigation.
    /// </summary>
    public DiagnosticsViewModel(
        INetworkDiagnosticsService diagnostics,
        IDnsFailoverService failover,
        INetworkInfoService network,
        IDnsEngine dnsEngine)
        : base("Nav_Diagnostics", "Page_Diagnostics_Subtitle")
    {
        _diagnostics = diagnostics;
        _failover = failover;
        _network = network;
        _dnsEngine = dnsEngine;

        // DispatcherTimer requires a captured UI Dispatcher at construction time.
        if (Application.Current?.Dispatcher is { } dispatcher)
        {
            // Bound to the captured dispatcher, so ticks run on the UI thread and can set bindable
            // properties directly.
            _elapsedTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(200),
            };
            _elapsedTimer.Tick += (_, _) =>
            {
                // The session methods start and stop the timer, but the tick still checks IsBusy.
                // Example: 12.43 s after start this writes "12.4s". Math.Max turns a negative
                // difference into 0.
                if (IsBusy)
                {
                    var elapsed = Math.Max(0, (DateTimeOffset.Now - _testStartedAt).TotalSeconds);
                    // Invariant culture keeps the decimal separator a dot in every locale.
                    ScanElapsedDisplay = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{elapsed:0.0}s");
                }
            };
        }

        RefreshLocalSnapshot();
    }

    // ------------------------------------------------------------------
    // Commands
    // ------------------------------------------------------------------

    [RelayCommand]
    private void RefreshLocalSnapshot()
    {
        // Reads one snapshot and copies every field from it, so all fields below describe the same
        // moment.
        var snap = _network.GetSnapshot();
        LocalConnectivity = snap.Connectivity;

        if (snap.PrimaryAdapter is { } adapter)
        {
            AdapterName = adapter.Name;
            // Lists are joined with ", ", and an empty list shows "—".
            LocalIp = adapter.IPv4Addresses.Count > 0 ? string.Join(", ", adapter.IPv4Addresses) : "—";
            Gateway = adapter.Gateways.Count > 0 ? string.Join(", ", adapter.Gateways) : "—";
            ActiveDnsServers = adapter.DnsServers.Count > 0 ? string.Join(", ", adapter.DnsServers) : "—";

            Ipv4StatusText = adapter.IPv4Addresses.Count > 0 ? "Configured" : "None";
            // Any global IPv6 address gives "Global". Otherwise any IPv6 address at all is
            // labelled "Link-local", and no IPv6 address gives "None".
            Ipv6StatusText = adapter.HasGlobalIPv6 ? "Global" : (adapter.IPv6Addresses.Count > 0 ? "Link-local" : "None");
        }
        else
        {
            // With no primary adapter every field is reset, so values from an earlier refresh
            // never linger.
            AdapterName = "—";
            LocalIp = "—";
            Gateway = "—";
            ActiveDnsServers = "—";
            Ipv4StatusText = "None";
            Ipv6StatusText = "None";
        }

        // Pulls engine stats directly, without waiting for the StateChanged event.
        ApplyEngineStats(_dnsEngine.GetStats());
    }

    /// <summary>Cancels whatever scan is currently running (wired to the console's Cancel button).</summary>
    [RelayCommand]
    private void CancelTest()
    {
        // Only signals the token. The running command then ends itself, either in its
        // OperationCanceledException branch or through the IsCancellationRequested check used by
        // the comparison, propagation and browser scans, and FinishSession marks the scan
        // cancelled.
        _activeTestCts?.Cancel();
    }

    /// <summary>Clears the latest scan transcript and resets the PASS/FAIL pills (never allowed mid-scan).</summary>
    [RelayCommand]
    private void ClearScanLog()
    {
        // Refused mid-scan so a running scan never loses its rows or counters. StartSession never
        // clears the log or counters, so rows and PASS/FAIL totals build up across scans until
        // this command runs.
        if (IsBusy) return;

        ScanLogs.Clear();
        DiagnosticLogClipboardText = null;
        ScanPassCount = 0;
        ScanFailCount = 0;
        HasScanPanel = false;
        // default resets the category to the enum's zero value.
        ActiveTestKind = default;
    }

    // ------------------------------------------------------------------
    // DNS lookup
    // ------------------------------------------------------------------

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunLookupAsync()
    {
        // Blank input returns before a session starts, so IsBusy and the console stay as they
        // were.
        if (string.IsNullOrWhiteSpace(LookupDomain)) return;

        // The target reads like "cloudflare.com (A)".
        var token = StartSession(DiagnosticTestCategory.Lookup, indeterminate: true,
            initialTarget: LookupDomain + " (" + SelectedRecordType + ")",
            initialDetail: $"Querying {LookupDomain} ({SelectedRecordType})...");
        try
        {
            var report = await _diagnostics.LookupAsync(LookupDomain, SelectedRecordType, cancellationToken: token);
            // Cleared before the success check, so a failed lookup shows whatever records its
            // report carries, which may be none.
            LookupRecords.Clear();
            foreach (var rec in report.Records) LookupRecords.Add(rec);

            if (report.Success)
            {
                LookupSummary = LocalizationManager.Instance.Format("Diag_Lookup_Summary",
                    report.Domain,
                    report.RecordType,
                    report.ResponseCode,
                    report.LatencyMs,
                    report.ResolverName,
                    report.Records.Count);

                ScanProgressPercent = 100;
                // Logged before the record rows. Because AddStepLog inserts at the top, the record
                // rows end up above this summary row in the console.
                AddStepLog(DiagnosticTestCategory.Lookup, DiagnosticStepOutcome.Pass,
                    $"{report.ResolverName} ({report.Protocol})",
                    report.LatencyMs,
                    $"RCODE={report.ResponseCode}, AD={report.AuthenticDataBit}, {report.Records.Count} record(s)");
                // At most 10 records become Info rows, which move neither counter. LookupRecords
                // still holds the full set.
                foreach (var rec in report.Records.Take(10))
                {
                    AddStepLog(DiagnosticTestCategory.Lookup, DiagnosticStepOutcome.Info,
                        $"{rec.Name} [{rec.RecordType}]",
                        null,
                        $"TTL {rec.Ttl}s → {rec.Value}");
                }
            }
            else
            {
                ErrorMessage = report.ErrorMessage;
                // Latency shows only when it is positive. The detail falls back to the response
                // code when the report has no error text.
                AddStepLog(DiagnosticTestCategory.Lookup, DiagnosticStepOutcome.Fail,
                    report.ResolverName,
                    report.LatencyMs > 0 ? (double?)report.LatencyMs : null,
                    report.ErrorMessage ?? report.ResponseCode);
            }
            FinishSession(cancelled: false);
        }
        catch (OperationCanceledException)
        {
            // A cancelled lookup ends here, and FinishSession adds the "Cancelled by user." row.
            FinishSession(cancelled: true);
        }
        catch (Exception ex)
        {
            // Any other exception becomes one Fail row and a normal finish, not a cancelled one.
            ErrorMessage = ex.Message;
            AddStepLog(DiagnosticTestCategory.Lookup, DiagnosticStepOutcome.Fail, LookupDomain, null, ex.Message);
            FinishSession(cancelled: false);
        }
    }

    // ------------------------------------------------------------------
    // Integrity test triggers
    // ------------------------------------------------------------------

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunDnssecTestAsync()
    {
        // Captured before the await, so the exception row names the resolver that was active at
        // launch even if engine stats change in the meantime.
        var resolver = ActiveResolverName;
        var token = StartSession(DiagnosticTestCategory.Dnssec, indeterminate: true,
            initialTarget: resolver,
            initialDetail: "Querying DNSSEC signed zone (cloudflare.com) with DO=1...");
        try
        {
            var report = await _diagnostics.TestDnssecAsync(cancellationToken: token);
            ExternalTestResult = report.Summary;

            ScanProgressPercent = 100;
            // PASS depends only on SignedDomainVerified. SupportsDnssecValidation appears in the
            // detail text but does not change the outcome.
            AddStepLog(DiagnosticTestCategory.Dnssec,
                    report.SignedDomainVerified ? DiagnosticStepOutcome.Pass : DiagnosticStepOutcome.Fail,
                    report.ResolverName,
                    report.LatencyMs > 0 ? (double?)report.LatencyMs : null,
                    $"SupportsDnssec={report.SupportsDnssecValidation} · {report.Summary}");
            FinishSession(cancelled: false);
        }
        catch (OperationCanceledException)
        {
            FinishSession(cancelled: true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            AddStepLog(DiagnosticTestCategory.Dnssec, DiagnosticStepOutcome.Fail, resolver, null, ex.Message);
            FinishSession(cancelled: false);
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunDohTestAsync()
    {
        var token = StartSession(DiagnosticTestCategory.Doh, indeterminate: true,
            initialTarget: "DoH HTTPS/443",
            initialDetail: "Testing TLS + HTTP/2 DNS-over-HTTPS connectivity...");
        try
        {
            // The service returns a plain tuple. A latency of 0 or below is shown as no latency.
            var (passed, latency, msg) = await _diagnostics.TestDohConnectivityAsync(cancellationToken: token);
            ExternalTestResult = msg;

            ScanProgressPercent = 100;
            AddStepLog(DiagnosticTestCategory.Doh,
                    passed ? DiagnosticStepOutcome.Pass : DiagnosticStepOutcome.Fail,
                    "DoH HTTPS/443",
                    latency > 0 ? (double?)latency : null,
                    msg);
            FinishSession(cancelled: false);
        }
        catch (OperationCanceledException)
        {
            FinishSession(cancelled: true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            AddStepLog(DiagnosticTestCategory.Doh, DiagnosticStepOutcome.Fail, "DoH HTTPS/443", null, ex.Message);
            FinishSession(cancelled: false);
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunDnsCryptTestAsync()
    {
        var token = StartSession(DiagnosticTestCategory.DnsCrypt, indeterminate: true,
            initialTarget: "DNSCrypt",
            initialDetail: "Validating sdns:// stamp & testing DNSCrypt relay connectivity...");
        try
        {
            // Same tuple shape as the DoH test, with a fixed row target.
            var (passed, latency, msg) = await _diagnostics.TestDnsCryptConnectivityAsync(cancellationToken: token);
            ExternalTestResult = msg;

            ScanProgressPercent = 100;
            AddStepLog(DiagnosticTestCategory.DnsCrypt,
                    passed ? DiagnosticStepOutcome.Pass : DiagnosticStepOutcome.Fail,
                    "DNSCrypt Relay",
                    latency > 0 ? (double?)latency : null,
                    msg);
            FinishSession(cancelled: false);
        }
        catch (OperationCanceledException)
        {
            FinishSession(cancelled: true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            AddStepLog(DiagnosticTestCategory.DnsCrypt, DiagnosticStepOutcome.Fail, "DNSCrypt", null, ex.Message);
            FinishSession(cancelled: false);
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunLeakTestAsync()
    {
        var token = StartSession(DiagnosticTestCategory.Leak, indeterminate: true,
            initialTarget: AdapterName,
            initialDetail: "Inspecting Windows adapter DNS bindings & upstream encryption...");
        try
        {
            var report = await _diagnostics.RunDnsLeakTestAsync(token);
            ExternalTestResult = report.Summary;

            ScanProgressPercent = 100;
            // An adapter not using the local proxy gives a Warning, which moves neither counter.
            // Only a detected leak on the next row adds to FAIL.
            AddStepLog(DiagnosticTestCategory.Leak,
                report.IsAdapterUsingLocalProxy ? DiagnosticStepOutcome.Pass : DiagnosticStepOutcome.Warning,
                "OS Adapter DNS",
                null,
                report.AdapterDnsServers.Count > 0 ? string.Join(", ", report.AdapterDnsServers) : "None");
            AddStepLog(DiagnosticTestCategory.Leak,
                report.IsLeakDetected ? DiagnosticStepOutcome.Fail : DiagnosticStepOutcome.Pass,
                $"{report.ActiveEncryptedResolver} ({report.ActiveProtocol})",
                null,
                report.Summary);
            FinishSession(cancelled: false);
        }
        catch (OperationCanceledException)
        {
            FinishSession(cancelled: true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            AddStepLog(DiagnosticTestCategory.Leak, DiagnosticStepOutcome.Fail, AdapterName, null, ex.Message);
            FinishSession(cancelled: false);
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunRestrictionScanAsync()
    {
        var token = StartSession(DiagnosticTestCategory.Restrictions, indeterminate: true,
            initialTarget: "UDP/53 · TCP/53 · DoH · DoT · DNSCrypt",
            initialDetail: "Probing ISP / firewall port filtering across DNS protocols...");
        try
        {
            // Runs on the failover service rather than the diagnostics service, and all five
            // probes come back in one report without streaming.
            var report = await _failover.DiagnoseNetworkRestrictionsAsync(token);
            // Each probe flag becomes OK, or else "Blocked" for port 53 and "Failed" for the
            // encrypted protocols. The parts are joined with " · " and followed by the service
            // summary.
            RestrictionSummary = $"UDP/53={(report.Udp53Reachable ? "OK" : "Blocked")} · TCP/53={(report.Tcp53Reachable ? "OK" : "Blocked")} · " +
                                 $"DoH/443={(report.Doh443Reachable ? "OK" : "Failed")} · DoT/853={(report.Dot853Reachable ? "OK" : "Failed")} · DNSCrypt={(report.DnsCryptReachable ? "OK" : "Failed")} — {report.Summary}";

            ScanProgressPercent = 100;
            // There are no streaming snapshots here, so the counter is set straight to the five
            // probes logged below.
            ScanStepCounterText = "5 / 5";

            AddStepLog(DiagnosticTestCategory.Restrictions,
                report.Udp53Reachable ? DiagnosticStepOutcome.Pass : DiagnosticStepOutcome.Warning,
                "UDP / 53 (Plain DNS)",
                null,
                report.Udp53Reachable ? "Reachable" : "Blocked or filtered");
            AddStepLog(DiagnosticTestCategory.Restrictions,
                report.Tcp53Reachable ? DiagnosticStepOutcome.Pass : DiagnosticStepOutcome.Warning,
                "TCP / 53 (Plain DNS)",
                null,
                report.Tcp53Reachable ? "Reachable" : "Blocked or filtered");
            // Only an unreachable DoH/443 logs as Fail. The other unreachable probes log as
            // Warning, so these five rows add at most one to the FAIL counter.
            AddStepLog(DiagnosticTestCategory.Restrictions,
                report.Doh443Reachable ? DiagnosticStepOutcome.Pass : DiagnosticStepOutcome.Fail,
                "DoH / 443 (HTTPS)",
                null,
                report.Doh443Reachable ? "Reachable (Recommended if ISP filters DNS)" : "Unreachable / TLS blocked");
            AddStepLog(DiagnosticTestCategory.Restrictions,
                report.Dot853Reachable ? DiagnosticStepOutcome.Pass : DiagnosticStepOutcome.Warning,
                "DoT / 853 (TLS)",
                null,
                report.Dot853Reachable ? "Reachable" : "Port 853 filtered");
            AddStepLog(DiagnosticTestCategory.Restrictions,
                report.DnsCryptReachable ? DiagnosticStepOutcome.Pass : DiagnosticStepOutcome.Warning,
                "DNSCrypt (443/UDP+TCP)",
                null,
                report.DnsCryptReachable ? "Reachable" : "Unreachable or no DNSCrypt listener");
            // Info row that carries the service's recommendation text and moves neither counter.
            AddStepLog(DiagnosticTestCategory.Restrictions, DiagnosticStepOutcome.Info,
                "Recommendation",
                null,
                report.Summary);
            FinishSession(cancelled: false);
        }
        catch (OperationCanceledException)
        {
            FinishSession(cancelled: true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            AddStepLog(DiagnosticTestCategory.Restrictions, DiagnosticStepOutcome.Fail, "Restrictions Scan", null, ex.Message);
            FinishSession(cancelled: false);
        }
    }

    // ------------------------------------------------------------------
    // Cross-Resolver Matrix & Propagation
    // ------------------------------------------------------------------

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task CompareResolversAsync()
    {
        if (string.IsNullOrWhiteSpace(LookupDomain)) return;

        // Determinate scan: progress starts at 2% and streaming snapshots then drive it.
        var token = StartSession(DiagnosticTestCategory.Compare, indeterminate: false,
            initialTarget: LookupDomain + " (" + SelectedRecordType + ")",
            initialDetail: $"Comparing enabled resolvers for {LookupDomain} ({SelectedRecordType})...");
        try
        {
            // Progress<T> captures the synchronization context current at its creation and calls
            // HandleStreamingStepProgress through it for each report.
            var streaming = new Progress<DiagnosticStepProgress>(HandleStreamingStepProgress);
            var report = await _diagnostics.CompareResolversAsync(
                LookupDomain,
                SelectedRecordType,
                streaming,
                token);

            // The grid is replaced only after the whole call returns. During the run only the log
            // and the progress header move.
            ComparisonResults.Clear();
            foreach (var entry in report)
            {
                ComparisonResults.Add(entry);
            }

            // The first report entry is logged under the fastest-resolver label only when it
            // succeeded. An empty report or a failed first entry adds no row.
            if (report.Count > 0 && report[0].Success)
            {
                AddStepLog(DiagnosticTestCategory.Compare, DiagnosticStepOutcome.Info,
                    "Fastest Resolver",
                    report[0].LatencyMs,
                    $"{report[0].ResolverName} → {report[0].PrimaryAnswerSummary}");
            }
            // Read from the token, so if the service returns normally after cancellation the scan
            // still closes as cancelled.
            FinishSession(cancelled: token.IsCancellationRequested);
        }
        catch (OperationCanceledException)
        {
            FinishSession(cancelled: true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            AddStepLog(DiagnosticTestCategory.Compare, DiagnosticStepOutcome.Fail, LookupDomain, null, ex.Message);
            FinishSession(cancelled: false);
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task CheckPropagationAsync()
    {
        if (string.IsNullOrWhiteSpace(LookupDomain)) return;

        var token = StartSession(DiagnosticTestCategory.Propagation, indeterminate: false,
            initialTarget: LookupDomain + " (" + SelectedRecordType + ")",
            initialDetail: $"Checking global DNS propagation for {LookupDomain} ({SelectedRecordType})...");
        try
        {
            var streaming = new Progress<DiagnosticStepProgress>(HandleStreamingStepProgress);
            var report = await _diagnostics.CheckPropagationAsync(
                LookupDomain,
                SelectedRecordType,
                streaming,
                token);

            ComparisonResults.Clear();
            foreach (var entry in report)
            {
                ComparisonResults.Add(entry);
            }

            // Only successful entries count, and answers that differ only in letter case merge.
            // Example: answers "x", "X" and "y" give two distinct answers and a Warning. When no
            // resolver succeeds the list is empty and no consistency row is written.
            var distinctAnswers = report.Where(r => r.Success).Select(r => r.PrimaryAnswerSummary).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            if (distinctAnswers.Count == 1)
            {
                AddStepLog(DiagnosticTestCategory.Propagation, DiagnosticStepOutcome.Pass,
                    "Global Consistency",
                    null,
                    $"Consistent answer across all responding resolvers: {distinctAnswers[0]}");
            }
            else if (distinctAnswers.Count > 1)
            {
                // Only the first three distinct answers are listed, while the count covers all of
                // them.
                AddStepLog(DiagnosticTestCategory.Propagation, DiagnosticStepOutcome.Warning,
                    "Global Consistency",
                    null,
                    $"Propagating ({distinctAnswers.Count} different answers seen): {string.Join(" | ", distinctAnswers.Take(3))}");
            }
            FinishSession(cancelled: token.IsCancellationRequested);
        }
        catch (OperationCanceledException)
        {
            FinishSession(cancelled: true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            AddStepLog(DiagnosticTestCategory.Propagation, DiagnosticStepOutcome.Fail, LookupDomain, null, ex.Message);
            FinishSession(cancelled: false);
        }
    }

    // ------------------------------------------------------------------
    // Browser DoH Bypass & Canary Check (Chrome / Edge / Firefox friction scenario)
    // ------------------------------------------------------------------
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunBrowserDohCheckAsync()
    {
        // Browser Check is indeterminate — single registry query + one canary probe, matching the other
        // single-shot integrity tests (DNSSEC / DoH / DNSCrypt / Leak).
        var token = StartSession(DiagnosticTestCategory.BrowserDoh, indeterminate: true,
            initialTarget: "Browser DoH Audit",
            initialDetail: "Inspecting Chrome, Edge, and Firefox DoH bypass policies and canary status...");
        try
        {
            var report = await _diagnostics.CheckBrowserDohBypassAsync(token);
            BrowserDohSummary = report.Summary;

            // Warning when any browser policy is found or the Firefox canary is not blocked. Pass
            // only when neither holds.
            var outcome = (report.BrowserPolicyDetected || !report.FirefoxCanaryBlocked)
                ? DiagnosticStepOutcome.Warning
                : DiagnosticStepOutcome.Pass;
            AddStepLog(DiagnosticTestCategory.BrowserDoh, outcome, "Browser DoH Policies", null, report.Summary);
            // Each finding is its own Warning row, whatever the summary outcome.
            foreach (var finding in report.Findings)
            {
                AddStepLog(DiagnosticTestCategory.BrowserDoh, DiagnosticStepOutcome.Warning, "Policy Detail", null, finding);
            }
            FinishSession(cancelled: token.IsCancellationRequested);
        }
        catch (OperationCanceledException)
        {
            FinishSession(cancelled: true);
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
            AddStepLog(DiagnosticTestCategory.BrowserDoh, DiagnosticStepOutcome.Fail, "Browser DoH Policies", null, ex.Message);
            FinishSession(cancelled: false);
        }
    }

    // ------------------------------------------------------------------
    // Local helpers
    // ------------------------------------------------------------------

    /// <summary>
    /// Starts a fresh scan session — cancels any still-in-flight scan first, mints a new
    /// <see cref="CancellationTokenSource"/>, and primes every console binding for a live run.
    /// </summary>
    /// <param name="indeterminate">True for single-probe scans (progress bar loops instead of filling).</param>
    /// <param name="initialTarget">The resolver/port label shown immediately on the Running line.</param>
    /// <param name="initialDetail">The scan header status line shown immediately at launch.</param>
    private CancellationToken StartSession(
        DiagnosticTestCategory category,
        bool indeterminate,
        string initialTarget,
        string initialDetail)
    {
        // Orphan guard: a double-click or racing automation could fire a second command while one is
        // in flight — canceling the previous token first ends its streaming loop cleanly instead of
        // leaving the UI stuck on "Busy" forever when FinishSession is finally called.
        try { _activeTestCts?.Cancel(); } catch { /* Already disposed — ignored deterministically. */ }
        // The old command already holds its token. When it later reaches FinishSession, the
        // ownership check there makes it return without touching the console.
        _activeTestCts?.Dispose();
        _activeTestCts = new CancellationTokenSource();
        // Records in this command's execution context which source it owns, so FinishSession can
        // compare it with _activeTestCts.
        _sessionCts.Value = _activeTestCts;

        IsBusy = true;
        HasScanPanel = true;
        ActiveTestKind = category;
        ScanWasCancelled = false;
        ScanIsIndeterminate = indeterminate;
        // Determinate scans start at 2% rather than empty. Indeterminate ones keep 0 because their
        // bar loops.
        ScanProgressPercent = indeterminate ? 0 : 2;
        ScanHeaderKey = "Diag_Scan_Header_Running";
        ScanCurrentTarget = initialTarget;
        // "..." for single-shot scans, and "0 / 0" until the first streaming snapshot arrives.
        ScanStepCounterText = indeterminate ? "..." : "0 / 0";
        ScanElapsedDisplay = "0.0s";
        // Clears the previous scan's error. The result summaries keep their last values.
        ErrorMessage = null;

        // The time is stamped before the timer starts, so the first tick never measures from an
        // older session.
        _testStartedAt = DateTimeOffset.Now;
        _elapsedTimer?.Start();
        // The opening Running row moves neither counter.
        AddStepLog(category, DiagnosticStepOutcome.Running, initialTarget, null, initialDetail);

        return _activeTestCts.Token;
    }

    /// <summary>Stops the scan lifecycle — freezes the elapsed timer, flips the header, publishes the
    /// final clipboard transcript, and releases the busy gate (runs on the UI thread via await continuation).</summary>
    private void FinishSession(bool cancelled)
    {
        // A scan replaced by a newer one leaves the console to the newer scan.
        if (_sessionCts.Value != _activeTestCts) return;
        // The timer stops first, then the exact final time is written, because the last tick can
        // be up to 200 ms stale.
        _elapsedTimer?.Stop();
        ScanElapsedDisplay = string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"{Math.Max(0, (DateTimeOffset.Now - _testStartedAt).TotalSeconds):0.0}s");
        ScanWasCancelled = cancelled;
        if (cancelled)
        {
            ScanHeaderKey = "Diag_Scan_Header_Cancelled";
            // Uses the current category and target. It is added before the transcript is built, so
            // it appears in the copy.
            AddStepLog(ActiveTestKind, DiagnosticStepOutcome.Warning, ScanCurrentTarget, null, "Cancelled by user.");
        }
        else
        {
            ScanHeaderKey = "Diag_Scan_Header_Done";
            // A completed scan always shows a full bar, while a cancelled one keeps the progress
            // it reached.
            ScanProgressPercent = 100;
        }

        // Built after every row is added. IsBusy is cleared last, so ClearScanLog stays blocked
        // until the transcript is final.
        DiagnosticLogClipboardText = BuildClipboardLog();
        IsBusy = false;
    }

    /// <summary>Maps one streaming snapshot into the live progress header, PASS/FAIL counters, and log.</summary>
    private void HandleStreamingStepProgress(DiagnosticStepProgress p)
    {
        // Example: 3 of 8 completed sets the counter to "3 / 8" and the bar to 37.5%.
        ScanCurrentTarget = p.Target;
        ScanStepCounterText = string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{p.CompletedSteps} / {p.TotalSteps}");
        // A TotalSteps of 0 or less leaves the bar as it is and avoids a division by zero.
        if (p.TotalSteps > 0)
        {
            ScanProgressPercent = Math.Clamp(p.CompletedSteps * 100d / p.TotalSteps, 0, 100);
        }

        // Pending "in-flight" snapshots only move the progress bar — they deliberately do NOT spawn a
        // log line, otherwise a 5-port scan would emit 10+ rows before any real result arrives.
        if (p.Outcome == DiagnosticStepOutcome.Running) return;

        // Finished snapshots are logged with their own category and outcome, so the PASS/FAIL
        // counters follow streamed results.
        AddStepLog(p.Category, p.Outcome, p.Target, p.LatencyMs, p.Detail);
    }

    /// <summary>
    /// Appends one immutable transcript row (newest-first), updates PASS/FAIL counters, and keeps the
    /// deque trimmed to <see cref="MaxScanLogEntries"/> so massive batched runs never freeze the UI.
    /// </summary>
    private void AddStepLog(
        DiagnosticTestCategory category,
        DiagnosticStepOutcome outcome,
        string target,
        double? latencyMs,
        string detail)
    {
        // Only Pass and Fail move counters; Warning, Info and Running rows do not.
        if (outcome == DiagnosticStepOutcome.Pass) ScanPassCount++;
        else if (outcome == DiagnosticStepOutcome.Fail) ScanFailCount++;

        // Keys are built from the enum member name, such as Diag_Cat_Lookup and Diag_Outcome_Pass,
        // so renaming an enum member needs matching localization entries.
        var categoryKey = "Diag_Cat_" + category.ToString();
        var outcomeKey = "Diag_Outcome_" + outcome.ToString();
        // A null, zero or negative latency shows "—". A latency of 5.43 becomes "5.4 ms" in
        // invariant culture.
        var latencyText = latencyMs is > 0 ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{latencyMs.Value:0.0} ms") : "—";

        // Inserting at index 0 keeps the newest row first.
        ScanLogs.Insert(0, new DiagnosticLogEntry(
            DateTimeOffset.Now,
            category,
            categoryKey,
            outcome,
            outcomeKey,
            target,
            latencyText,
            detail));

        // Trims from the end, which holds the oldest rows. With 300 rows present, the next insert
        // drops the oldest one.
        while (ScanLogs.Count > MaxScanLogEntries)
        {
            ScanLogs.RemoveAt(ScanLogs.Count - 1);
        }
    }

    /// <summary>Plain-text, oldest-first transcript ready for Ctrl+C / right-click copy — invariant so it
    /// stays byte-stable across locales (never rendered as "5،4 ms" on an Arabic Windows session).</summary>
    private string BuildClipboardLog()
    {
        // An empty log yields an empty string.
        var builder = new System.Text.StringBuilder();
        // ScanLogs is newest-first; flip to chronological order for a readable .txt export.
        foreach (var entry in ScanLogs.Reverse())
        {
            // Category and outcome are written as enum names, not localized text, and the
            // timestamp uses 24-hour HH:mm:ss.
            builder.AppendLine(FormattableString.Invariant(
                $"[{entry.Timestamp:HH:mm:ss}] [{entry.Category}] [{entry.Outcome}] {entry.Target} ({entry.LatencyText}) — {entry.DetailText}"));
        }
        // TrimEnd drops the trailing line break left by the last AppendLine.
        return builder.ToString().TrimEnd();
    }

    /// <summary>
    /// Shared by the direct refresh and by StateChanged events. OnEngineStateChanged moves
    /// event-driven calls onto the UI dispatcher before they reach here.
    /// </summary>
    private void ApplyEngineStats(DnsEngineRuntimeStats stats)
    {
        EngineState = stats.State;
        ActiveResolverName = stats.ActiveResolverName;
        ActiveProtocol = stats.ActiveProtocol;
        // The 0.# format prints at most one decimal: 12.0 shows "12 ms" and 12.34 shows "12.3 ms".
        // No value shows "—".
        LastLatencyText = stats.LastLatencyMs.HasValue
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{stats.LastLatencyMs.Value:0.#} ms")
            : "—";
    }

    private void OnEngineStateChanged(object? sender, DnsEngineRuntimeStats stats)
    {
        // Events raised off the UI thread are queued with BeginInvoke, which does not wait. On the
        // UI thread, or with no Application, the stats apply directly.
        if (Application.Current?.Dispatcher is { } dispatcher && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ApplyEngineStats(stats));
            return;
        }
        ApplyEngineStats(stats);
    }
}
