/*
 * Backs the resolver catalog page. It reads resolvers, groups, the primary and secondary choice,
 * and health from the library service, and turns them into filtered row view models. Edits, enable
 * toggles, primary and secondary changes, new groups and profile import or export are written back
 * through that service. After each successful change RefreshCatalog recomputes counts, group lists
 * and rows, and the search, group and protocol filter setters re-run ApplyFilters. Library events
 * are handled only between OnNavigatedTo and OnNavigatedFrom, and are moved onto the UI dispatcher
 * before they touch bound collections. A full health scan streams per-resolver progress into
 * counters and a capped newest-first log, while a dispatcher timer ticks the elapsed display and a
 * shared cancellation source lets CancelScan or leaving the page stop it.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Text.Json;
using GarleDex.App.Localization;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

/// <summary>
/// Resolver catalog with filtering, editing, and health checks for UDP/TCP endpoints,
/// DoH, DoT and DNSCrypt resolvers.
/// </summary>
public sealed partial class ResolverLibraryViewModel : PageViewModel
{
    /// <summary>
    /// Source of resolvers, groups, health and profile JSON; this view model keeps only state
    /// derived from it for display.
    /// </summary>
    private readonly IResolverLibraryService _library;
    /// <summary>
    /// Live DNS engine, called only to switch the active resolver after a primary change or after
    /// an edit of the current primary.
    /// </summary>
    private readonly IDnsEngine _dnsEngine;

    /// <summary>
    /// Rows are rebuilt from scratch by ApplyFilters, so any per-row state such as IsProbing is
    /// lost on every refresh.
    /// </summary>
    public ObservableCollection<ResolverItemViewModel> FilteredResolvers { get; } = new();
    /// <summary>
    /// Group filter choices: AllFilterValue first, then each library group. AvailableGroups holds
    /// the same groups without that entry.
    /// </summary>
    public ObservableCollection<string> GroupFilterOptions { get; } = new();
    public ObservableCollection<string> AvailableGroups { get; } = new();

    /// <summary>Running-check buffer: newest row at index 0.</summary>
    public ObservableCollection<ResolverScanLogEntry> ScanLogs { get; } = new();

    /// <summary>
    /// Lock taken around each progress update while the log, counters and rows are changed
    /// together.
    /// </summary>
    private readonly object _scanLogSync = new();
    /// <summary>
    /// Cancellation source of the running full scan, or null when idle; CancelScanCore cancels
    /// through it.
    /// </summary>
    private CancellationTokenSource? _scanCts;
    /// <summary>
    /// Refreshes ScanElapsedDisplay every 100 ms while a scan runs; null when stopped.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _scanElapsedTimer;
    private Stopwatch? _scanStopwatch;
    /// <summary>
    /// Log rows beyond this count are dropped from the oldest end, so adding a 101st entry removes
    /// the row at index 100.
    /// </summary>
    private const int MaxScanLogEntries = 100;

    /// <summary>
    /// These are stored filter keys, not display text. MatchesProtocolFilter compares against these
    /// exact strings, so a key renamed here must be renamed there as well.
    /// </summary>
    public IReadOnlyList<string> ProtocolFilterOptions { get; } = new[]
    {
        "All",
        "DoH",
        "DoT",
        "DNSCrypt",
        "UDP/TCP",
    };

    /// <summary>
    /// Sentinel meaning no filter, shared by the group and protocol filters and compared
    /// case-insensitively.
    /// </summary>
    public const string AllFilterValue = "All";

    /// <summary>
    /// Editor picker values: every member of each enum.
    /// </summary>
    public IReadOnlyList<DnsProtocol> Protocols { get; } = Enum.GetValues<DnsProtocol>();
    public IReadOnlyList<DnsFilteringCapability> FilteringCapabilities { get; } = Enum.GetValues<DnsFilteringCapability>();

    /// <summary>
    /// Changing any of these three filters re-runs ApplyFilters through the partial change hooks at
    /// the end of the class.
    /// </summary>
    [ObservableProperty] private string _searchQuery = string.Empty;
    [ObservableProperty] private string _selectedGroupFilter = AllFilterValue;
    [ObservableProperty] private string _selectedProtocolFilter = AllFilterValue;

    /// <summary>
    /// Cached from the library by RefreshCatalog. ApplyFilters uses their ids to flag rows, and
    /// SaveEditorAsync compares against the primary id.
    /// </summary>
    [ObservableProperty] private DnsResolverEndpoint _primaryResolver;
    [ObservableProperty] private DnsResolverEndpoint _secondaryResolver;
    /// <summary>
    /// Counts are taken over the whole catalog, not over the filtered rows.
    /// </summary>
    [ObservableProperty] private int _totalCount;
    [ObservableProperty] private int _enabledCount;
    [ObservableProperty] private int _encryptedCount;
    [ObservableProperty] private int _customCount;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string _newGroupName = string.Empty;
    /// <summary>
    /// HasScanPanel and ScanHeaderKey derive from this flag, so the attributes raise their change
    /// notifications. Changes to ScanLogs.Count need manual OnPropertyChanged calls instead.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasScanPanel)), NotifyPropertyChangedFor(nameof(ScanHeaderKey))]
    private bool _isScanning;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScanCounterText))]
    private int _scanCompletedCount;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScanCounterText))]
    private int _scanTotalCount;
    [ObservableProperty] private int _scanOnlineCount;
    [ObservableProperty] private int _scanOfflineCount;
    [ObservableProperty] private double _scanProgressPercent;
    [ObservableProperty] private string _scanCurrentTarget = string.Empty;
    [ObservableProperty] private string _scanElapsedDisplay = "0.0s";
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ScanHeaderKey))]
    private bool _scanWasCancelled;

    /// <summary>
    /// The panel stays visible after a scan while log rows remain; ClearScanLog hides it only when
    /// no scan is running.
    /// </summary>
    public bool HasScanPanel => IsScanning || ScanLogs.Count > 0;

    /// <summary>Localization key for the collapsible scan panel title.</summary>
    public string ScanHeaderKey => IsScanning
        ? "Resolvers_Scan_TitleRunning"
        : ScanWasCancelled
            ? "Resolvers_Scan_TitleCancelled"
            : "Resolvers_Scan_TitleDone";

    /// <summary>
    /// Formatted with the invariant culture, so 3 completed of 8 gives "3 / 8".
    /// </summary>
    public string ScanCounterText =>
        string.Create(CultureInfo.InvariantCulture, $"{ScanCompletedCount} / {ScanTotalCount}");

    /// <summary>
    /// When IsEditingExisting is false a save adds a new resolver; otherwise it updates the
    /// resolver with EditingResolverId.
    /// </summary>
    [ObservableProperty] private bool _isEditorOpen;
    [ObservableProperty] private bool _isEditingExisting;
    [ObservableProperty] private string? _editingResolverId;
    [ObservableProperty] private string _editorName = string.Empty;
    [ObservableProperty] private string _editorProvider = "Custom";
    [ObservableProperty] private DnsProtocol _editorProtocol = DnsProtocol.DnsOverHttps;
    [ObservableProperty] private string _editorEndpoint = "https://";
    [ObservableProperty] private string _editorPrimaryIp = string.Empty;
    [ObservableProperty] private string _editorSecondaryIp = string.Empty;
    [ObservableProperty] private string _editorPrimaryIpv6 = string.Empty;
    [ObservableProperty] private string _editorPortText = "443";
    [ObservableProperty] private string _editorGroupName = "General";
    [ObservableProperty] private DnsFilteringCapability _editorFiltering = DnsFilteringCapability.None;
    [ObservableProperty] private bool _editorSupportsDnssec = true;
    [ObservableProperty] private bool _editorNoLogPolicy = true;
    [ObservableProperty] private string? _editorErrorMessage;

    /// <summary>
    /// The backing fields are set directly because the non-nullable resolver properties need values
    /// before RefreshCatalog runs. RefreshCatalog then reads them again through the properties.
    /// </summary>
    public ResolverLibraryViewModel(IResolverLibraryService library, IDnsEngine dnsEngine)
        : base("Nav_Resolvers", "Page_Resolvers_Subtitle")
    {
        _library = library;
        _dnsEngine = dnsEngine;
        _primaryResolver = _library.GetPrimaryResolver();
        _secondaryResolver = _library.GetSecondaryResolver();
        RefreshCatalog();
    }

    public override void OnNavigatedTo()
    {
        // Handlers are attached here and removed in OnNavigatedFrom and Dispose. The refresh picks
        // up changes made while the page was not shown.
        _library.LibraryChanged += OnLibraryChanged;
        _library.HealthUpdated += OnHealthUpdated;
        RefreshCatalog();
    }

    public override void OnNavigatedFrom()
    {
        // Cancelling lets an in-flight scan run its finally block and reset the scanning state
        // after the page is left.
        CancelScanCore();
        _library.LibraryChanged -= OnLibraryChanged;
        _library.HealthUpdated -= OnHealthUpdated;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Also stops the timer, since disposal may happen without a prior OnNavigatedFrom.
            CancelScanCore();
            StopScanElapsedTimer();
            _library.LibraryChanged -= OnLibraryChanged;
            _library.HealthUpdated -= OnHealthUpdated;
        }

        base.Dispose(disposing);
    }

    // ---------------------------------------------------------------
    // Commands
    // ---------------------------------------------------------------

    [RelayCommand]
    private void OpenAddResolver()
    {
        // The protocol change hook may fire here, but the endpoint and port assignments that
        // follow overwrite whatever it wrote.
        IsEditingExisting = false;
        EditingResolverId = null;
        EditorName = string.Empty;
        EditorProvider = "Custom";
        EditorProtocol = DnsProtocol.DnsOverHttps;
        EditorEndpoint = "https://";
        EditorPrimaryIp = string.Empty;
        EditorSecondaryIp = string.Empty;
        EditorPrimaryIpv6 = string.Empty;
        EditorPortText = "443";
        EditorGroupName = "General";
        EditorFiltering = DnsFilteringCapability.None;
        EditorSupportsDnssec = true;
        EditorNoLogPolicy = true;
        EditorErrorMessage = null;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private void OpenEditResolver(ResolverItemViewModel item)
    {
        if (item == null) return;
        DnsResolverEndpoint resolver = item.Resolver;

        // IsEditingExisting is set before EditorProtocol, so OnEditorProtocolChanged leaves the
        // stored port and endpoint alone.
        IsEditingExisting = true;
        EditingResolverId = resolver.Id;
        EditorName = resolver.Name;
        EditorProvider = resolver.Provider;
        EditorProtocol = resolver.Protocol;
        EditorEndpoint = resolver.Endpoint;
        EditorPrimaryIp = resolver.PrimaryIp;
        // Null optional addresses become empty text for binding; SaveEditorAsync turns blank text
        // back into null.
        EditorSecondaryIp = resolver.SecondaryIp ?? string.Empty;
        EditorPrimaryIpv6 = resolver.PrimaryIpv6 ?? string.Empty;
        EditorPortText = resolver.Port.ToString(CultureInfo.InvariantCulture);
        EditorGroupName = resolver.GroupName;
        EditorFiltering = resolver.Filtering;
        EditorSupportsDnssec = resolver.SupportsDnssec;
        EditorNoLogPolicy = resolver.NoLogPolicy;
        EditorErrorMessage = null;
        IsEditorOpen = true;
    }

    [RelayCommand]
    private void CancelEditor()
    {
        // Editor fields are left as they are; the next Open command resets or overwrites them.
        IsEditorOpen = false;
        EditorErrorMessage = null;
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SaveEditorAsync()
    {
        // The port is the only field parsed here, using the invariant culture. Other problems come
        // back from the library as a ResolverValidationResult.
        if (!int.TryParse(EditorPortText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int port))
        {
            EditorErrorMessage = LocalizationManager.Instance["Resolvers_Err_InvalidPort"];
            return;
        }

        // A new resolver carries an empty Id, and every save marks the draft custom and enabled.
        // Update is used only when editing with a non-blank id; otherwise the draft goes to
        // AddCustomResolverAsync.
        DnsResolverEndpoint draft = new()
        {
            Id = EditingResolverId ?? string.Empty,
            Name = EditorName.Trim(),
            Provider = EditorProvider.Trim(),
            Protocol = EditorProtocol,
            Endpoint = EditorEndpoint.Trim(),
            PrimaryIp = EditorPrimaryIp.Trim(),
            SecondaryIp = string.IsNullOrWhiteSpace(EditorSecondaryIp) ? null : EditorSecondaryIp.Trim(),
            PrimaryIpv6 = string.IsNullOrWhiteSpace(EditorPrimaryIpv6) ? null : EditorPrimaryIpv6.Trim(),
            Port = port,
            GroupName = string.IsNullOrWhiteSpace(EditorGroupName) ? "General" : EditorGroupName.Trim(),
            Filtering = EditorFiltering,
            SupportsDnssec = EditorSupportsDnssec,
            NoLogPolicy = EditorNoLogPolicy,
            IsCustom = true,
            IsEnabled = true,
        };

        (bool ok, DnsResolverEndpoint saved, ResolverValidationResult validation) =
            IsEditingExisting && !string.IsNullOrWhiteSpace(EditingResolverId)
                ? await _library.UpdateResolverAsync(draft).ConfigureAwait(true)
                : await _library.AddCustomResolverAsync(draft).ConfigureAwait(true);

        if (!ok)
        {
            // A localized text is preferred when validation returns a key. The editor stays open
            // so the input can be corrected.
            EditorErrorMessage = validation.ErrorKey != null
                ? LocalizationManager.Instance[validation.ErrorKey]
                : validation.ErrorMessage;
            return;
        }

        IsEditorOpen = false;
        EditorErrorMessage = null;
        ErrorMessage = null;
        // The name comes from the saved result rather than the draft, so the message shows the
        // name as the library returned it.
        StatusMessage = LocalizationManager.Instance.Format("Resolvers_Msg_Saved", saved.Name);

        // If we just edited the primary resolver, push the change to the live DNS engine too.
        if (IsEditingExisting && string.Equals(saved.Id, PrimaryResolver.Id, StringComparison.OrdinalIgnoreCase))
        {
            (bool switched, string? switchError) =
                await _dnsEngine.SwitchResolverAsync(saved.Id).ConfigureAwait(true);
            // The catalog save has already succeeded at this point. An engine failure only sets
            // ErrorMessage, and the refresh below still runs.
            if (!switched)
            {
                ErrorMessage = switchError;
            }
        }

        RefreshCatalog();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RemoveResolverAsync(ResolverItemViewModel item)
    {
        // Only custom resolvers are removed; for any other row the command does nothing.
        if (item == null || !item.IsCustom)
        {
            return;
        }

        bool removed = await _library.RemoveCustomResolverAsync(item.Id).ConfigureAwait(true);
        // When removal returns false nothing changes on screen, and no error message is set.
        if (removed)
        {
            ErrorMessage = null;
            StatusMessage = LocalizationManager.Instance.Format("Resolvers_Msg_Removed", item.Name);
            RefreshCatalog();
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ToggleEnabledAsync(ResolverItemViewModel item)
    {
        if (item == null) return;
        // Inverts the row's cached IsEnabled. The refresh afterwards rebuilds the row with the
        // library's current value.
        await _library.SetResolverEnabledAsync(item.Id, !item.IsEnabled).ConfigureAwait(true);
        RefreshCatalog();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SetPrimaryAsync(ResolverItemViewModel item)
    {
        if (item == null) return;

        (bool ok, string? catalogError) =
            await _library.SetPrimaryResolverAsync(item.Id).ConfigureAwait(true);
        // The catalog is updated first and the engine second. If the catalog rejects the choice,
        // the engine is never called. If the engine switch fails, its error is shown and the
        // refresh is skipped; no catalog revert is attempted here.
        if (!ok)
        {
            ErrorMessage = catalogError;
            return;
        }

        (bool switched, string? switchError) =
            await _dnsEngine.SwitchResolverAsync(item.Id).ConfigureAwait(true);
        if (!switched)
        {
            ErrorMessage = switchError;
            return;
        }

        ErrorMessage = null;
        StatusMessage = LocalizationManager.Instance.Format("Resolvers_Msg_PrimarySet", item.Name);
        RefreshCatalog();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SetSecondaryAsync(ResolverItemViewModel item)
    {
        if (item == null) return;

        (bool ok, string? catalogError) =
            await _library.SetSecondaryResolverAsync(item.Id).ConfigureAwait(true);
        // Only the catalog changes; the live engine is not switched for a secondary.
        if (!ok)
        {
            ErrorMessage = catalogError;
            return;
        }

        ErrorMessage = null;
        StatusMessage = LocalizationManager.Instance.Format("Resolvers_Msg_SecondarySet", item.Name);
        RefreshCatalog();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task CheckSingleHealthAsync(ResolverItemViewModel item)
    {
        if (item == null) return;
        // IsProbing is reset in finally, so the row's probing indicator clears even if the check
        // throws.
        item.IsProbing = true;
        try
        {
            var health = await _library.CheckHealthAsync(item.Id).ConfigureAwait(true);
            item.ApplyHealth(health);
            // Success needs IsAvailable to be true and a latency to be present; availability
            // without a latency takes the error branch. The latency is rounded to one decimal, so
            // 23.456 shows as 23.5.
            if (health.IsAvailable == true && health.LastLatencyMs is double ms)
            {
                ErrorMessage = null;
                StatusMessage = LocalizationManager.Instance.Format("Resolvers_Msg_ProbeOk",
                    item.Name, Math.Round(ms, 1));
            }
            else
            {
                // Falls back to the localized unreachable text when the health result has no
                // error.
                ErrorMessage = item.Name + ": " + (health.LastError ?? LocalizationManager.Instance["Resolvers_Status_Unreachable"]);
            }
        }
        finally
        {
            item.IsProbing = false;
        }
    }

    [RelayCommand]
    private void CancelScan()
    {
        CancelScanCore();
    }

    [RelayCommand]
    private void ClearScanLog()
    {
        // The log is kept while a scan may still write to it.
        if (IsScanning)
        {
            return;
        }

        ScanLogs.Clear();
        OnPropertyChanged(nameof(HasScanPanel));
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task CheckAllHealthAsync()
    {
        // Any scan still referenced by _scanCts is cancelled before this one replaces it.
        CancelScanCore();

        // The source is disposed when the method ends, after finally has cleared _scanCts. Later
        // CancelScanCore calls therefore find null rather than a disposed source.
        using var scanCts = new CancellationTokenSource();

        _scanCts = scanCts;

        // This total is taken before the scan starts. Each Completed progress report then replaces
        // ScanTotalCount with the count it carries.
        int enabledTotal = _library.GetEnabled().Count;

        IsBusy = true;
        IsScanning = true;
        ScanWasCancelled = false;
        ErrorMessage = null;
        StatusMessage = LocalizationManager.Instance["Resolvers_Msg_ProbingAll"];
        ScanCompletedCount = 0;
        ScanTotalCount = enabledTotal;
        ScanOnlineCount = 0;
        ScanOfflineCount = 0;
        // With no enabled resolvers the bar starts full rather than showing an empty 0 of 0.
        ScanProgressPercent = enabledTotal == 0 ? 100 : 0;
        ScanCurrentTarget = string.Empty;
        ScanElapsedDisplay = "0.0s";
        ScanLogs.Clear();
        OnPropertyChanged(nameof(HasScanPanel));

        // The stopwatch outlives the scan so that UpdateScanElapsedDisplay in finally can show the
        // final time.
        _scanStopwatch = Stopwatch.StartNew();
        StartScanElapsedTimer();

        // Reports invoke HandleProbeProgress on the reporting thread, and that method re-posts
        // itself to the dispatcher when needed.
        var progress = new DispatchingProgress<ResolverProbeProgress>(HandleProbeProgress);

        try
        {
            var results = await _library.CheckAllEnabledHealthAsync(progress, scanCts.Token)
                .ConfigureAwait(true);

            int onlineCount = results.Count(r => r.IsAvailable == true);
            // Cancellation is read from the token after the call returns. The cancelled message
            // then pairs the number of results returned with the pre-scan enabled count, for
            // example 5 of 12.
            if (scanCts.IsCancellationRequested)
            {
                ScanWasCancelled = true;
                StatusMessage = LocalizationManager.Instance.Format("Resolvers_Msg_ProbeAllCancelled",
                    results.Count, enabledTotal);
            }
            else
            {
                StatusMessage = LocalizationManager.Instance.Format("Resolvers_Msg_ProbeAllDone",
                    onlineCount, results.Count);
            }

            RefreshCatalog();
        }
        finally
        {
            // Cleared before the using statement disposes the source, so CancelScanCore never
            // reaches a finished scan's source.
            _scanCts = null;
            _scanStopwatch?.Stop();
            UpdateScanElapsedDisplay();
            StopScanElapsedTimer();
            // Without this, rows whose Completed or Cancelled report never arrived would keep
            // their probing indicator.
            foreach (var row in FilteredResolvers)
            {
                row.IsProbing = false;
            }

            IsScanning = false;
            IsBusy = false;
            OnPropertyChanged(nameof(HasScanPanel));
        }
    }

    /// <summary>
    /// Cancelling only requests a stop; the scan's own finally block resets the scanning state. A
    /// source that is already disposed is ignored.
    /// </summary>
    private void CancelScanCore()
    {
        try
        {
            _scanCts?.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Scan token source already disposed.
        }
    }

    /// <summary>
    /// Invokes the handler synchronously on whichever thread reports, unlike Progress&lt;T&gt;,
    /// which posts to a captured synchronization context. Moving the work to the UI thread is left
    /// to HandleProbeProgress.
    /// </summary>
    private sealed class DispatchingProgress<T>(Action<T> handler) : IProgress<T>
    {
        public void Report(T value) => handler(value);
    }

    private void StartScanElapsedTimer()
    {
        // Stopping first keeps at most one timer ticking.
        StopScanElapsedTimer();
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // Without a live dispatcher no timer is created, and the elapsed text only updates when
        // the scan ends.
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished)
        {
            return;
        }

        // Background priority keeps ticks behind input and rendering; each tick reads the shared
        // stopwatch.
        _scanElapsedTimer = new System.Windows.Threading.DispatcherTimer(
            TimeSpan.FromMilliseconds(100),
            System.Windows.Threading.DispatcherPriority.Background,
            (_, _) => UpdateScanElapsedDisplay(),
            dispatcher);
        _scanElapsedTimer.Start();
    }

    private void StopScanElapsedTimer()
    {
        if (_scanElapsedTimer is null)
        {
            return;
        }

        _scanElapsedTimer.Stop();
        // Clearing the reference lets StartScanElapsedTimer create a fresh timer next time.
        _scanElapsedTimer = null;
    }

    private void UpdateScanElapsedDisplay()
    {
        if (_scanStopwatch is not null)
        {
            // Shown with one decimal in the invariant culture, so 2.36 seconds appears as "2.4s".
            ScanElapsedDisplay = string.Create(
                CultureInfo.InvariantCulture,
                $"{_scanStopwatch.Elapsed.TotalSeconds:0.0}s");
        }
    }

    private void HandleProbeProgress(ResolverProbeProgress p)
    {
        // Calls from other threads are re-posted to the dispatcher and then return. On the UI
        // thread, or when no dispatcher is available, the update runs inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null &&
            !dispatcher.HasShutdownStarted &&
            !dispatcher.HasShutdownFinished &&
            !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(() => HandleProbeProgress(p));
            return;
        }

        lock (_scanLogSync)
        {
            // Only visible rows are found. Resolvers hidden by the current filters still count in
            // the totals but get no row indicator.
            ResolverItemViewModel? row = FilteredResolvers.FirstOrDefault(x =>
                string.Equals(x.Id, p.ResolverId, StringComparison.OrdinalIgnoreCase));

            switch (p.Stage)
            {
                case ResolverProbeStage.Started:
                    if (row is not null)
                    {
                        row.IsProbing = true;
                    }

                    ScanCurrentTarget = p.ResolverName + " (" + DnsProtocolNames.ShortName(p.Protocol) + ")";
                    break;

                case ResolverProbeStage.Completed:
                    if (row is not null)
                    {
                        row.IsProbing = false;
                    }

                    // Counters are copied from the report rather than counted here.
                    ScanCompletedCount = p.CompletedCount;
                    ScanTotalCount = p.TotalCount;
                    ScanOnlineCount = p.OnlineCount;
                    ScanOfflineCount = p.OfflineCount;
                    // The percentage is clamped to 0–100, so 3 of 8 gives 37.5; a zero total reads
                    // as complete.
                    ScanProgressPercent = p.TotalCount > 0
                        ? Math.Clamp(p.CompletedCount * 100.0 / p.TotalCount, 0, 100)
                        : 100;

                    // Timeout is decided by the error text, so "Request timed out" becomes Timeout
                    // while "Connection refused" stays Offline.
                    string outcome = p.IsAvailable == true
                        ? "Online"
                        : IsTimeoutError(p.Error)
                            ? "Timeout"
                            : "Offline";
                    // The 0.# format drops a trailing zero, so 12.34 becomes "12.3 ms" and 12.0
                    // becomes "12 ms"; a missing latency shows a dash.
                    string latencyText = p.LatencyMs is double ms
                        ? string.Create(CultureInfo.InvariantCulture, $"{ms:0.#} ms")
                        : "—";
                    // Failures show their error text, falling back to the endpoint when the error
                    // is blank.
                    string detail = p.IsAvailable == true
                        ? p.Endpoint
                        : string.IsNullOrWhiteSpace(p.Error)
                            ? p.Endpoint
                            : p.Error;

                    // Inserted at index 0 so the newest outcome is on top; only Completed reports
                    // add rows.
                    ScanLogs.Insert(0, new ResolverScanLogEntry
                    {
                        Timestamp = p.Timestamp,
                        ResolverId = p.ResolverId,
                        ResolverName = p.ResolverName,
                        Provider = p.Provider,
                        ProtocolBadge = DnsProtocolNames.ShortName(p.Protocol),
                        Endpoint = p.Endpoint,
                        Outcome = outcome,
                        LatencyText = latencyText,
                        DetailText = detail,
                    });
                    // Trims from the end, which holds the oldest rows, until the cap is met.
                    while (ScanLogs.Count > MaxScanLogEntries)
                    {
                        ScanLogs.RemoveAt(ScanLogs.Count - 1);
                    }

                    OnPropertyChanged(nameof(HasScanPanel));
                    break;

                case ResolverProbeStage.Cancelled:
                    if (row is not null)
                    {
                        row.IsProbing = false;
                    }

                    break;
            }
        }
    }

    /// <summary>
    /// Case-insensitive substring test, so "timeout" also matches text such as "TimeoutException".
    /// </summary>
    private static bool IsTimeoutError(string? error) =>
        !string.IsNullOrWhiteSpace(error) &&
        (error.Contains("timed out", StringComparison.OrdinalIgnoreCase) ||
         error.Contains("timeout", StringComparison.OrdinalIgnoreCase));

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task AddGroupAsync()
    {
        // Blank names are ignored. The trimmed name is stored and then selected as the group
        // filter.
        if (string.IsNullOrWhiteSpace(NewGroupName)) return;
        string name = NewGroupName.Trim();
        await _library.AddGroupAsync(name).ConfigureAwait(true);
        NewGroupName = string.Empty;
        RefreshCatalog();
        // Set after RefreshCatalog has added the group to GroupFilterOptions, so the selection
        // names an existing option; a changed value also re-runs ApplyFilters.
        SelectedGroupFilter = name;
    }

    [RelayCommand]
    private void ExportProfile()
    {
        SaveFileDialog dialog = new()
        {
            Filter = "GarleDex Resolver Profile (*.json)|*.json",
            FileName = "garledex-resolvers.json",
            DefaultExt = ".json",
        };
        // ShowDialog returns a nullable bool, and only an explicit true writes the file.
        if (dialog.ShowDialog() == true)
        {
            // The library produces the JSON and it is written unchanged. The status message shows
            // only the file name, not the full path.
            string json = _library.ExportProfileJson();
            File.WriteAllText(dialog.FileName, json);
            ErrorMessage = null;
            StatusMessage = LocalizationManager.Instance.Format("Resolvers_Msg_Exported", Path.GetFileName(dialog.FileName));
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ImportProfileAsync()
    {
        OpenFileDialog dialog = new()
        {
            Filter = "GarleDex Resolver Profile (*.json)|*.json",
            DefaultExt = ".json",
        };
        if (dialog.ShowDialog() == true)
        {
            string json;
            try
            {
                // Only IO and permission failures are caught here and shown as the exception
                // message. Parsing and validation are left to ImportProfileJsonAsync, whose tuple
                // reports success, the imported count and an error.
                json = await File.ReadAllTextAsync(dialog.FileName).ConfigureAwait(true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ErrorMessage = ex.Message;
                return;
            }
            (bool ok, int imported, string? error) =
                await _library.ImportProfileJsonAsync(json).ConfigureAwait(true);
            // The catalog is refreshed only after a successful import.
            if (ok)
            {
                ErrorMessage = null;
                StatusMessage = LocalizationManager.Instance.Format("Resolvers_Msg_Imported", imported);
                RefreshCatalog();
            }
            else
            {
                ErrorMessage = error;
            }
        }
    }

    // ---------------------------------------------------------------
    // Composition
    // ---------------------------------------------------------------

    public void RefreshCatalog()
    {
        // Rebuilds everything derived from the library in this order: primary and secondary,
        // whole-catalog counts, group lists, then filtered rows. The order matters because
        // ApplyFilters reads the fresh primary and secondary ids.
        IReadOnlyList<DnsResolverEndpoint> all = _library.GetAll();
        PrimaryResolver = _library.GetPrimaryResolver();
        SecondaryResolver = _library.GetSecondaryResolver();

        TotalCount = all.Count;
        EnabledCount = all.Count(r => r.IsEnabled);
        EncryptedCount = all.Count(r => r.IsEncrypted);
        CustomCount = all.Count(r => r.IsCustom);

        IReadOnlyList<string> groupNames = _library.GetGroups();
        // The previous selection is kept if the group still exists. Otherwise it falls back to
        // All, which also fires OnSelectedGroupFilterChanged and an extra ApplyFilters before the
        // one below.
        string? selectedGroup = SelectedGroupFilter;
        GroupFilterOptions.Clear();
        GroupFilterOptions.Add(AllFilterValue);
        AvailableGroups.Clear();

        foreach (string group in groupNames)
        {
            GroupFilterOptions.Add(group);
            AvailableGroups.Add(group);
        }

        if (!GroupFilterOptions.Contains(selectedGroup))
        {
            SelectedGroupFilter = AllFilterValue;
        }

        ApplyFilters();
    }

    private void ApplyFilters()
    {
        // Reads the full list each time and keeps rows that pass the group filter, then the
        // protocol filter, then the search text.
        IReadOnlyList<DnsResolverEndpoint> all = _library.GetAll();
        string primaryId = PrimaryResolver.Id;
        string secondaryId = SecondaryResolver.Id;
        string query = SearchQuery?.Trim() ?? string.Empty;

        FilteredResolvers.Clear();
        foreach (DnsResolverEndpoint r in all)
        {
            // With a group selected, only resolvers whose group name matches it case-insensitively
            // pass.
            if (!string.Equals(SelectedGroupFilter, AllFilterValue, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(r.GroupName, SelectedGroupFilter, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!MatchesProtocolFilter(r.Protocol, SelectedProtocolFilter))
            {
                continue;
            }

            // The trimmed search text matches name, provider, endpoint, IPv4 or IPv6 address as a
            // case-insensitive substring; the secondary IP is not searched. For example, "1.1"
            // matches a resolver whose PrimaryIp contains it.
            if (!string.IsNullOrEmpty(query) &&
                !r.Name.Contains(query, StringComparison.OrdinalIgnoreCase) &&
                !r.Provider.Contains(query, StringComparison.OrdinalIgnoreCase) &&
                !r.Endpoint.Contains(query, StringComparison.OrdinalIgnoreCase) &&
                !r.PrimaryIp.Contains(query, StringComparison.OrdinalIgnoreCase) &&
                !(r.PrimaryIpv6?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))
            {
                continue;
            }

            bool isPrimary = string.Equals(r.Id, primaryId, StringComparison.OrdinalIgnoreCase);
            bool isSecondary = string.Equals(r.Id, secondaryId, StringComparison.OrdinalIgnoreCase);
            // Health is the library's last known status for the resolver and may be null.
            ResolverHealthStatus? health = _library.GetHealth(r.Id);
            FilteredResolvers.Add(new ResolverItemViewModel(r, isPrimary, isSecondary, health));
        }
    }

    /// <summary>Matches stored filter keys (All / DoH / DoT / …), not UI text.</summary>
    private static bool MatchesProtocolFilter(DnsProtocol protocol, string filter)
    {
        // A blank filter counts as All, and an unknown key matches everything through the default
        // arm, so a bad key never empties the list.
        if (string.IsNullOrWhiteSpace(filter) ||
            string.Equals(filter, AllFilterValue, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return filter switch
        {
            "DoH" => protocol == DnsProtocol.DnsOverHttps,
            "DoT" => protocol == DnsProtocol.DnsOverTls,
            "DNSCrypt" => protocol == DnsProtocol.DnsCrypt,
            "UDP/TCP" => protocol == DnsProtocol.UdpTcp,
            _ => true,
        };
    }

    private void OnLibraryChanged(object? sender, EventArgs e)
    {
        // Library events may be raised off the UI thread, so the refresh is re-posted to the
        // dispatcher. During shutdown, or on the UI thread, it runs inline.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null &&
            !dispatcher.HasShutdownStarted &&
            !dispatcher.HasShutdownFinished &&
            !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(RefreshCatalog);
            return;
        }

        RefreshCatalog();
    }

    private void OnHealthUpdated(object? sender, ResolverHealthStatus health)
    {
        // Same marshalling as OnLibraryChanged, but only the matching row is updated instead of
        // rebuilding the list.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null &&
            !dispatcher.HasShutdownStarted &&
            !dispatcher.HasShutdownFinished &&
            !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(() => OnHealthUpdated(sender, health));
            return;
        }

        ResolverItemViewModel? item = FilteredResolvers.FirstOrDefault(x =>
            string.Equals(x.Id, health.ResolverId, StringComparison.OrdinalIgnoreCase));
        // Resolvers not shown under the current filters are skipped; their health appears on the
        // next rebuild through GetHealth.
        item?.ApplyHealth(health);
    }

    partial void OnSearchQueryChanged(string value) => ApplyFilters();
    partial void OnSelectedGroupFilterChanged(string value) => ApplyFilters();
    partial void OnSelectedProtocolFilterChanged(string value) => ApplyFilters();

    /// <summary>
    /// Defaults are applied only while adding a new resolver, so an edited resolver keeps its
    /// stored port and endpoint.
    /// </summary>
    partial void OnEditorProtocolChanged(DnsProtocol value)
    {
        if (!IsEditingExisting)
        {
            // DoT uses port 853, UDP/TCP uses 53, and DoH and DNSCrypt both use 443.
            EditorPortText = value switch
            {
                DnsProtocol.DnsOverTls => "853",
                DnsProtocol.UdpTcp => "53",
                _ => "443",
            };

            if (value == DnsProtocol.DnsOverHttps && string.IsNullOrWhiteSpace(EditorEndpoint))
            {
                EditorEndpoint = "https://";
            }
            else if (value == DnsProtocol.DnsCrypt && (string.IsNullOrWhiteSpace(EditorEndpoint) || EditorEndpoint == "https://"))
            {
                EditorEndpoint = "sdns://";
            }
            else if ((value == DnsProtocol.DnsOverTls || value == DnsProtocol.UdpTcp) &&
                     (EditorEndpoint == "https://" || EditorEndpoint == "sdns://"))
            {
                // DoT and UDP/TCP take no URL scheme, so a leftover bare prefix is cleared.
                EditorEndpoint = string.Empty;
            }
        }
    }
}
