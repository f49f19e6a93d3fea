/*
 * Drives the dashboard page by turning runtime stats from the DNS engine and the bypass engine,
 * network snapshots, telemetry samples, live query entries and operation-mode state into
 * observable display properties and gauge values. OnNavigatedTo subscribes to the services' events
 * and starts refreshes. OnNavigatedFrom and Dispose detach those handlers and cancel the shared
 * CancellationTokenSource, and OnShellSuspended/OnShellResumed stop and restart polling and
 * telemetry around tray minimisation. Service events can arrive on other threads, so each handler
 * re-dispatches to the WPF dispatcher before touching observable state. While a service client is
 * connected, a two-second DispatcherTimer pulls fresh state through the hybrid proxies and fetches
 * a live-query snapshot over IPC. The relay commands start and stop the engines, apply port-53 and
 * adapter fixes, and edit operation-mode profiles, and most of them finish by re-reading engine
 * stats.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarleDex.App.Controls;
using GarleDex.App.Localization;
using GarleDex.App.Services;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;
using GarleDex.Core.Services;
using GarleDex.DNS.Proxy;

namespace GarleDex.App.ViewModels;

/// <summary>
/// Dashboard — live network status and DNS engine status.
/// </summary>
public sealed partial class DashboardViewModel : PageViewModel
{
    /// <summary>
    /// Caps RecentQueries in three places: the Take in a full reload, the tail trim after each live
    /// insert, and the limit sent in the IPC snapshot request.
    /// </summary>
    private const int MaxDashboardQueries = 60;

    private readonly INetworkInfoService _network;
    private readonly IDnsEngine _dnsEngine;
    private readonly INavigationService _navigation;
    private readonly ILogger<DashboardViewModel> _logger;
    private readonly IDnsFilteringService? _filtering;
    private readonly ISettingsService? _settings;
    private readonly IBypassEngineService? _bypassEngine;
    private readonly INetworkTelemetryService? _telemetry;
    private readonly IResolverLibraryService? _resolverLibrary;
    private readonly INetworkDiagnosticsService? _diagnostics;
    private readonly IServiceClient? _serviceClient;
    private readonly IOperationModeService? _operationMode;
    /// <summary>
    /// Holds the context of the constructing thread. OnNetworkChanged posts refreshes through it
    /// and does nothing if it is null.
    /// </summary>
    private readonly SynchronizationContext _ui;
    /// <summary>
    /// Replaced on every OnNavigatedTo and cancelled on OnNavigatedFrom. Refreshes, reconnects and
    /// polls take their token from it, falling back to CancellationToken.None when it is null. Only
    /// Dispose disposes it.
    /// </summary>
    private CancellationTokenSource? _cts;

    // Realtime engine UI polling — catches async proxy/traffic status after Start.
    private DispatcherTimer? _servicePollTimer;
    /// <summary>
    /// Stops timer ticks from starting a second PollServiceStateAsync while one is still awaiting
    /// the service. It is cleared in that method's finally block.
    /// </summary>
    private bool _isServicePollInFlight;
    /// <summary>
    /// Set by OnShellSuspended and cleared by OnShellResumed. StartServicePolling,
    /// TryReconnectServiceAsync and OnNavigatedTo check it so no polling starts while the window
    /// sits in the tray.
    /// </summary>
    private bool _isShellSuspended;
    /// <summary>
    /// Holds the Environment.TickCount64 value of the last bypass dispatch to the UI. It is read
    /// and written through Interlocked because bypass events can arrive off the UI thread.
    /// </summary>
    private long _lastBypassUiTick;
    /// <summary>
    /// Holds the newest bypass stats held back by the throttle. Each throttled event overwrites it,
    /// so only the latest value is flushed.
    /// </summary>
    private BypassRuntimeStats? _pendingBypassStats;
    /// <summary>
    /// A 0/1 flag switched with CompareExchange so that at most one delayed flush task is pending
    /// at a time.
    /// </summary>
    private int _bypassFlushScheduled;

    [ObservableProperty]
    private NetworkAdapterInfo? _primaryAdapter;

    [ObservableProperty]
    private LocalConnectivity _connectivity;

    [ObservableProperty]
    private IpFamilyStatus _ipv4Status;

    [ObservableProperty]
    private IpFamilyStatus _ipv6Status;

    [ObservableProperty]
    private DateTimeOffset? _lastUpdated;

    [ObservableProperty]
    private bool _hasSnapshot;

    /// <summary>
    /// A change also raises IsEngineRunning and ProtectionStatusLocKey through the generated
    /// partial OnEngineStateChanged hook further down.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUnencryptedDnsActive))]
    private DnsEngineState _engineState = DnsEngineState.Stopped;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ProtocolName), nameof(IsUnencryptedDnsActive))]
    private DnsProtocol _activeProtocol;

    /// <summary>
    /// Depends on ActiveProtocol, which raises a change for this property through
    /// NotifyPropertyChangedFor.
    /// </summary>
    public string ProtocolName => ActiveProtocol.ShortName();

    [ObservableProperty]
    private string _activeResolverName = string.Empty;
    /// <summary>
    /// Not observable. UpdateTelemetryTargets uses it to look up the primary IP of the active
    /// resolver as the ping target.
    /// </summary>
    private string _activeResolverId = string.Empty;

    [ObservableProperty]
    private string _listenEndpoint = "127.0.0.1:53";

    [ObservableProperty]
    private bool _hasSessionMetrics;

    [ObservableProperty]
    private string _latencyDisplay = "—";

    [ObservableProperty]
    private string _totalQueriesDisplay = "—";

    [ObservableProperty]
    private string _blockedQueriesDisplay = "—";

    [ObservableProperty]
    private string _cacheHitDisplay = "—";

    /// <summary>
    /// Stays at 200 until a measured latency goes above 200. ApplyEngineStats then asks GaugeMath
    /// for a larger scale.
    /// </summary>
    [ObservableProperty]
    private double _latencyMaxScale = 200;

    [ObservableProperty]
    private string _latencyScaleLabel = "200ms";

    [ObservableProperty]
    private double _totalQueriesMaxScale = 100;

    [ObservableProperty]
    private string _totalQueriesScaleLabel = "100";

    [ObservableProperty]
    private double _blockedQueriesMaxScale = 50;

    [ObservableProperty]
    private string _blockedQueriesScaleLabel = "50";

    [ObservableProperty]
    private string _pingDisplay = "—";

    [ObservableProperty]
    private string _downloadSpeedDisplay = "0 Kbps";

    [ObservableProperty]
    private string _uploadSpeedDisplay = "0 Kbps";

    [ObservableProperty]
    private string _networkStabilityDisplay = "—";

    [ObservableProperty]
    private string _packetLossSummaryDisplay = "—";

    [ObservableProperty]
    private double _latencyMsValue;

    [ObservableProperty]
    private GaugeSeverity _latencySeverity;

    [ObservableProperty]
    private double _totalQueriesValue;

    [ObservableProperty]
    private double _blockedQueriesValue;

    [ObservableProperty]
    private double _cacheHitPercentValue;

    [ObservableProperty]
    private GaugeSeverity _cacheHitSeverity;

    [ObservableProperty]
    private double _networkStabilityPercentValue;

    [ObservableProperty]
    private GaugeSeverity _stabilitySeverity;

    /// <summary>
    /// Starts true, so telemetry and live query appends stay off until SetLiveTelemetryActive(true)
    /// is called. While true, it also suppresses the IPC query fetch in PollServiceStateAsync.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsTelemetryActive))]
    private bool _isTelemetryPaused = true;

    /// <summary>
    /// A user-controlled pause of the query list only. OnQueryObserved drops entries while it is
    /// set, and polling skips the IPC snapshot.
    /// </summary>
    [ObservableProperty]
    private bool _isQueryLogPaused;

    [ObservableProperty]
    private StatusPulseStyle _statusPulseStyle = StatusPulseStyle.NeonRings;

    [ObservableProperty]
    private bool _isFilteringActive;

    [ObservableProperty]
    private SystemTrafficStatus _trafficStatus;

    [ObservableProperty]
    private string? _trafficWarningBanner;

    [ObservableProperty]
    private string? _suggestedLoopbackIp;

    [ObservableProperty]
    private string? _conflictingServiceName;

    [ObservableProperty]
    private string? _testProxyFeedback;

    [ObservableProperty]
    private string? _engineError;

    [ObservableProperty]
    private bool _canFixAdapterDns;

    [ObservableProperty]
    private bool _canPauseCaptivePortal;

    [ObservableProperty]
    private bool _isCaptivePortalPaused;

    /// <summary>
    /// A change also raises IsBypassRunning and ProtectionStatusLocKey, because the status key
    /// combines engine state with bypass state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsBypassRunning))]
    [NotifyPropertyChangedFor(nameof(ProtectionStatusLocKey))]
    private BypassEngineState _bypassState;

    [ObservableProperty]
    private string _bypassEndpoint = "127.0.0.1:10808";

    [ObservableProperty]
    private WindowsProxyMode _bypassWindowsProxyMode;

    [ObservableProperty]
    private BypassCoverageMode _bypassCoverageMode;

    [ObservableProperty]
    private bool _bypassWindowsApplied;

    [ObservableProperty]
    private string _bypassDpiCountDisplay = "—";

    [ObservableProperty]
    private string _bypassTunnelCountDisplay = "—";

    [ObservableProperty]
    private string _bypassLearnedCountDisplay = "0";

    /// <summary>
    /// The mode the user picked, which may be Auto. EffectiveOperationMode holds the concrete mode
    /// actually in force, which is Balanced whenever Auto is picked and no service state says
    /// otherwise.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEditingAutoMode))]
    [NotifyPropertyChangedFor(nameof(IsEditingConcreteMode))]
    private AppOperationMode _selectedOperationMode = AppOperationMode.Balanced;

    [ObservableProperty]
    private AppOperationMode _effectiveOperationMode = AppOperationMode.Balanced;

    [ObservableProperty]
    private bool _minimizeVisualEffects;

    [ObservableProperty]
    private bool _isApplyingOperationMode;

    [ObservableProperty]
    private string _operationModeSummaryText = string.Empty;

    [ObservableProperty]
    private bool _isModeCustomizerOpen;

    [ObservableProperty]
    private string? _modeCustomizerFeedback;

    /// <summary>
    /// The EditMode* and EditAuto* fields are an editing buffer for the mode customizer. Their
    /// initializers are overwritten by LoadModeEditorFields, which SyncOperationModeState calls in
    /// the constructor, and SaveModeCustomizationAsync reads them back into a profile or a set of
    /// auto rules.
    /// </summary>
    [ObservableProperty]
    private string _editModeResolverId = "cloudflare-doh";

    [ObservableProperty]
    private string _editModeSecondaryResolverId = "quad9-doh";

    [ObservableProperty]
    private bool _editModeEnableFiltering = true;

    [ObservableProperty]
    private bool _editModeEnableAllBuiltInBlocklists;

    [ObservableProperty]
    private bool _editModeEnableGamingEngine;

    [ObservableProperty]
    private bool _editModeForceEncryptedOnly;

    [ObservableProperty]
    private int _editModeQueryTimeoutMs = 2500;

    [ObservableProperty]
    private int _editModeCacheMaxEntries = 6144;

    [ObservableProperty]
    private bool _editModeEnableCachePrefetch = true;

    [ObservableProperty]
    private bool _editModeEnableServeStale = true;

    [ObservableProperty]
    private bool _editModeEnableDnsLeakGuard;

    [ObservableProperty]
    private bool _editModeEnableThreatIntelligence = true;

    [ObservableProperty]
    private bool _editModeAutoBlockDetectedThreats;

    [ObservableProperty]
    private bool _editModeVerifyProcessSignatures = true;

    [ObservableProperty]
    private bool _editModeBlockFirefoxDohCanary = true;

    [ObservableProperty]
    private MonitoringMode _editModeMonitoringMode = MonitoringMode.Balanced;

    [ObservableProperty]
    private bool _editModeMinimizeVisualEffects;

    [ObservableProperty]
    private bool _editAutoSwitchGaming = true;

    [ObservableProperty]
    private bool _editAutoSwitchSecurity = true;

    [ObservableProperty]
    private int _editAutoHighBlockThreshold = 40;

    [ObservableProperty]
    private int _editAutoCooldownSeconds = 20;

    [ObservableProperty]
    private string _editAutoCustomGamesCsv = string.Empty;

    public bool IsEditingAutoMode => SelectedOperationMode == AppOperationMode.Auto;

    public bool IsEditingConcreteMode => SelectedOperationMode != AppOperationMode.Auto;

    /// <summary>
    /// Ordered newest first, because live entries are inserted at index 0. It never holds more than
    /// MaxDashboardQueries items.
    /// </summary>
    public ObservableCollection<LiveQueryMonitorEntry> RecentQueries { get; } = [];

    /// <summary>
    /// Filled from the resolver library by RefreshModeResolvers, and left empty when no library is
    /// injected.
    /// </summary>
    public ObservableCollection<DnsResolverEndpoint> AvailableModeResolvers { get; } = [];

    public IReadOnlyList<MonitoringMode> AvailableMonitoringModes { get; } =
        [MonitoringMode.Silent, MonitoringMode.Balanced, MonitoringMode.Debug];

    /// <summary>
    /// Computed from the collection, so every method that changes RecentQueries raises this
    /// property by hand.
    /// </summary>
    public bool HasRecentQueries => RecentQueries.Count > 0;

    public bool IsTelemetryActive => !IsTelemetryPaused;

    public bool IsEngineAvailable => true;

    /// <summary>
    /// Degraded counts as running, so stop commands, counters and the unencrypted warning treat a
    /// degraded engine as active.
    /// </summary>
    public bool IsEngineRunning =>
        EngineState is DnsEngineState.Running or DnsEngineState.Degraded;

    /// <summary>
    /// True only when the engine is running or degraded and using plain UDP/TCP. EngineState and
    /// ActiveProtocol both raise this property.
    /// </summary>
    public bool IsUnencryptedDnsActive =>
        IsEngineRunning && ActiveProtocol == DnsProtocol.UdpTcp;

    public bool IsBypassRunning =>
        BypassState is BypassEngineState.Running or BypassEngineState.Degraded;

    /// <summary>
    /// Returns a localization key, not display text. For Running and Degraded it branches on bypass
    /// state, so Degraded with bypass Running gives "Dash_Status_DegradedBypassOn". Any state not
    /// listed falls back to "EngineState_NotImplemented".
    /// </summary>
    public string ProtectionStatusLocKey => EngineState switch
    {
        DnsEngineState.Stopped => "Dash_Status_Stopped",
        DnsEngineState.Running => IsBypassRunning ? "Dash_Status_RunningBypassOn" : "Dash_Status_RunningBypassOff",
        DnsEngineState.Degraded => IsBypassRunning ? "Dash_Status_DegradedBypassOn" : "Dash_Status_DegradedBypassOff",
        DnsEngineState.Starting => "EngineState_Starting",
        DnsEngineState.Stopping => "EngineState_Stopping",
        _ => "EngineState_NotImplemented",
    };

    /// <summary>
    /// Raised at the end of ApplyTelemetrySample, after every display property has been updated.
    /// When a dispatcher exists, that is on the UI thread.
    /// </summary>
    public event EventHandler<NetworkTelemetrySample>? TelemetrySampleArrived;

    /// <summary>
    /// Only the first four services are required. Each optional service left null turns off its
    /// feature: filtering, settings, bypass, telemetry, resolver lookup, query diagnostics, service
    /// polling or operation modes.
    /// </summary>
    public DashboardViewModel(
        INetworkInfoService network,
        IDnsEngine dnsEngine,
        INavigationService navigation,
        ILogger<DashboardViewModel> logger,
        IDnsFilteringService? filtering = null,
        ISettingsService? settings = null,
        IBypassEngineService? bypassEngine = null,
        INetworkTelemetryService? telemetry = null,
        IResolverLibraryService? resolverLibrary = null,
        INetworkDiagnosticsService? diagnostics = null,
        IServiceClient? serviceClient = null,
        IOperationModeService? operationMode = null)
        : base("Nav_Dashboard", "Page_Dashboard_Subtitle")
    {
        _network = network;
        _dnsEngine = dnsEngine;
        _navigation = navigation;
        _logger = logger;
        _filtering = filtering;
        _settings = settings;
        _bypassEngine = bypassEngine;
        _telemetry = telemetry;
        _resolverLibrary = resolverLibrary;
        _diagnostics = diagnostics;
        _serviceClient = serviceClient;
        _operationMode = operationMode;
        // Must run on the UI thread for the posts in OnNetworkChanged to reach the dispatcher.
        _ui = SynchronizationContext.Current!;

        // Without settings, the pulse style falls back to NeonRings.
        StatusPulseStyle = _settings?.Current.Appearance.StatusPulseStyle
            ?? StatusPulseStyle.NeonRings;
        IsFilteringActive = _filtering?.IsFilteringEnabled ?? false;
        // Shows the "measuring" text until a sample with at least one ping probe arrives.
        PacketLossSummaryDisplay = LocalizationManager.Instance["Dash_Stability_Measuring"];
        // Fills the resolver list, mode state, engine counters, bypass counters and query list
        // here, so the page has values before the first navigation subscribes to any events.
        RefreshModeResolvers();
        // Passing a null state makes SyncOperationModeState fall back to the stored settings, or
        // to Balanced if there are none.
        SyncOperationModeState(_operationMode?.CurrentState);
        ApplyEngineStats(dnsEngine.GetStats());
        if (_bypassEngine is not null)
        {
            ApplyBypassStats(_bypassEngine.GetStats());
        }
        RefreshRecentQueries();
    }

    /// <summary>
    /// Returns an empty array when telemetry is not injected, so callers can seed a chart without a
    /// null check.
    /// </summary>
    public IReadOnlyList<NetworkTelemetrySample> GetInitialTelemetrySamples() =>
        _telemetry?.GetRecentSamples() ?? Array.Empty<NetworkTelemetrySample>();

    /// <summary>
    /// Switches the live telemetry collector and query appends on or off. The collector gets fresh
    /// targets before it resumes, so it probes the current adapter and resolver.
    /// </summary>
    public void SetLiveTelemetryActive(bool active)
    {
        IsTelemetryPaused = !active;
        if (_telemetry is not null)
        {
            if (active)
            {
                UpdateTelemetryTargets();
                _telemetry.Resume();
            }
            else
            {
                _telemetry.Pause();
            }
        }

        // Reactivating reloads the query list in full, because OnQueryObserved discarded entries
        // while telemetry was paused.
        if (active && !IsQueryLogPaused && _diagnostics is not null)
        {
            var dispatcher = Application.Current?.Dispatcher;
            // The reload touches an ObservableCollection, so a call from another thread is queued
            // to the dispatcher and this method returns at once.
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                dispatcher.BeginInvoke(RefreshRecentQueries);
                return;
            }

            RefreshRecentQueries();
        }
    }

    public override void OnNavigatedTo()
    {
        // A fresh source is needed because RefreshAsync returns early when the current token has
        // been cancelled, which OnNavigatedFrom does on every exit.
        _cts = new CancellationTokenSource();
        _network.NetworkChanged += OnNetworkChanged;
        _dnsEngine.StateChanged += OnEngineStateChanged;
        if (_bypassEngine is not null)
        {
            _bypassEngine.StateChanged += OnBypassStateChanged;
            // Pulls bypass counters at once, because events fired while the page was hidden were
            // not received.
            ApplyBypassStats(_bypassEngine.GetStats());
        }

        if (_settings is not null)
        {
            // Removing the handler before adding it keeps repeated navigations from attaching it
            // twice.
            _settings.Changed -= OnSettingsChanged;
            _settings.Changed += OnSettingsChanged;
            StatusPulseStyle = _settings.Current.Appearance.StatusPulseStyle;
        }

        if (_telemetry is not null)
        {
            _telemetry.SampleReceived -= OnTelemetrySampleReceived;
            _telemetry.SampleReceived += OnTelemetrySampleReceived;
            var recent = _telemetry.GetRecentSamples();
            if (recent.Count > 0)
            {
                // Applies the last entry of the recent-sample list so the gauges are filled before
                // the next live sample arrives.
                ApplyTelemetrySample(recent[^1]);
            }
        }

        if (_diagnostics is not null)
        {
            _diagnostics.QueryObserved -= OnQueryObserved;
            _diagnostics.QueryObserved += OnQueryObserved;
            // Reloads because queries observed while the page was hidden were never appended.
            RefreshRecentQueries();
        }

        if (_serviceClient is not null)
        {
            _serviceClient.StateChanged -= OnServiceClientStateChanged;
            _serviceClient.StateChanged += OnServiceClientStateChanged;
        }

        if (_operationMode is not null)
        {
            _operationMode.StateChanged -= OnOperationModeStateChanged;
            _operationMode.StateChanged += OnOperationModeStateChanged;
            // Resyncs because mode changes made elsewhere while the page was hidden raised no
            // handler here.
            SyncOperationModeState(_operationMode.CurrentState);
        }

        RefreshModeResolvers();
        ApplyEngineStats(_dnsEngine.GetStats());

        // While suspended, the first refresh and polling wait for OnShellResumed, which performs
        // them.
        if (!_isShellSuspended)
        {
            // Does nothing unless the service client is connected. A successful
            // TryReconnectServiceAsync calls it again.
            StartServicePolling();
            if (_serviceClient is not null
                && _serviceClient.ConnectionState != ServiceConnectionState.Connected)
            {
                // Started without awaiting. Its failures are swallowed inside the method.
                _ = TryReconnectServiceAsync();
            }

            // Loads a network snapshot through the command, so it honours
            // AllowConcurrentExecutions = false like a user-triggered refresh.
            _ = RefreshCommand.ExecuteAsync(null);
        }
    }

    /// <summary>
    /// Stops polling and network collector while the app is minimized to tray.
    /// </summary>
    public override void OnShellSuspended()
    {
        // Setting the flag first makes any reconnect or start request that lands later return
        // without restarting the timer.
        _isShellSuspended = true;
        StopServicePolling();
        _telemetry?.Pause();
    }

    /// <summary>
    /// Resumes polling and telemetry when the window is restored.
    /// </summary>
    public override void OnShellResumed()
    {
        _isShellSuspended = false;
        // Resumes telemetry only if the page had it active before suspension. A paused gauge stays
        // paused.
        if (IsTelemetryActive && _telemetry is not null)
        {
            UpdateTelemetryTargets();
            _telemetry.Resume();
        }

        // Re-reads engine stats, because engine events that arrived while suspended still went
        // through ApplyEngineStats, but the service-side state may have moved on.
        ApplyEngineStats(_dnsEngine.GetStats());
        StartServicePolling();
        if (_serviceClient is not null
            && _serviceClient.ConnectionState != ServiceConnectionState.Connected)
        {
            _ = TryReconnectServiceAsync();
        }

        _ = RefreshCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// Asks the service client to refresh its connection status. On success, it re-pulls state
    /// through the hybrid proxies, updates the counters and starts polling. Cancellation, disposal
    /// and invalid-operation errors are swallowed, and a later event or navigation retries the
    /// reconnect.
    /// </summary>
    private async Task TryReconnectServiceAsync()
    {
        if (_serviceClient is null || _isShellSuspended)
        {
            return;
        }

        try
        {
            var token = _cts?.Token ?? CancellationToken.None;
            // ConfigureAwait(false) means the code after this await may run on a pool thread,
            // which is why the dispatcher check further down exists.
            await _serviceClient.RefreshStatusAsync(token).ConfigureAwait(false);

            if (_serviceClient.ConnectionState == ServiceConnectionState.Connected)
            {
                // Only the hybrid proxy types pull state from the service. Other engine
                // implementations skip this step.
                if (_dnsEngine is HybridDnsEngineProxy dnsProxy)
                {
                    await dnsProxy.RefreshFromServiceAsync(token).ConfigureAwait(false);
                }

                if (_bypassEngine is HybridBypassEngineProxy bypassProxy)
                {
                    await bypassProxy.RefreshFromServiceAsync(token).ConfigureAwait(false);
                }

                // The proxies were awaited with ConfigureAwait(false), so the stats and timer work
                // is queued back to the dispatcher when this is not the UI thread.
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is not null && !dispatcher.CheckAccess())
                {
                    dispatcher.BeginInvoke(() =>
                    {
                        ApplyEngineStats(_dnsEngine.GetStats());
                        if (_bypassEngine is not null)
                        {
                            ApplyBypassStats(_bypassEngine.GetStats());
                        }

                        // Now succeeds, because the connection state checked inside
                        // StartServicePolling is Connected.
                        StartServicePolling();
                    });
                }
                else
                {
                    ApplyEngineStats(_dnsEngine.GetStats());
                    if (_bypassEngine is not null)
                    {
                        ApplyBypassStats(_bypassEngine.GetStats());
                    }

                    StartServicePolling();
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            // Will retry on next poll tick.
        }
    }

    /// <summary>
    /// Undoes OnNavigatedTo. It stops the timer, detaches every handler, pauses telemetry and
    /// cancels the token so in-flight refreshes and polls end. The token source is not disposed
    /// here, because OnNavigatedTo replaces it.
    /// </summary>
    public override void OnNavigatedFrom()
    {
        StopServicePolling();
        if (_serviceClient is not null)
        {
            _serviceClient.StateChanged -= OnServiceClientStateChanged;
        }

        if (_operationMode is not null)
        {
            _operationMode.StateChanged -= OnOperationModeStateChanged;
        }

        _network.NetworkChanged -= OnNetworkChanged;
        _dnsEngine.StateChanged -= OnEngineStateChanged;
        if (_bypassEngine is not null)
        {
            _bypassEngine.StateChanged -= OnBypassStateChanged;
        }
        if (_settings is not null)
        {
            _settings.Changed -= OnSettingsChanged;
        }
        if (_telemetry is not null)
        {
            _telemetry.SampleReceived -= OnTelemetrySampleReceived;
            _telemetry.Pause();
        }

        if (_diagnostics is not null)
        {
            _diagnostics.QueryObserved -= OnQueryObserved;
        }

        // Cancellation makes any later RefreshAsync on this source return without fetching.
        _cts?.Cancel();
    }

    /// <summary>
    /// Repeats the OnNavigatedFrom teardown, because the page can be disposed without being
    /// navigated away from. It also disposes and clears the token source.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopServicePolling();
            if (_serviceClient is not null)
            {
                _serviceClient.StateChanged -= OnServiceClientStateChanged;
            }

            if (_operationMode is not null)
            {
                _operationMode.StateChanged -= OnOperationModeStateChanged;
            }

            _network.NetworkChanged -= OnNetworkChanged;
            _dnsEngine.StateChanged -= OnEngineStateChanged;
            if (_bypassEngine is not null)
            {
                _bypassEngine.StateChanged -= OnBypassStateChanged;
            }
            if (_settings is not null)
            {
                _settings.Changed -= OnSettingsChanged;
            }
            if (_telemetry is not null)
            {
                _telemetry.SampleReceived -= OnTelemetrySampleReceived;
                _telemetry.Pause();
            }

            if (_diagnostics is not null)
            {
                _diagnostics.QueryObserved -= OnQueryObserved;
            }

            _cts?.Cancel();
            _cts?.Dispose();
            // Later callers that use _cts?.Token fall back to CancellationToken.None instead of
            // touching a disposed source.
            _cts = null;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// With AllowConcurrentExecutions set to false, the command cannot run again while a start or
    /// stop is still awaiting. Afterwards it always re-reads the DNS and bypass stats, including
    /// after a caught exception.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ToggleEngineAsync()
    {
        string? commandError = null;
        try
        {
            // The stop path stops DNS first, then stops bypass only if it is running.
            if (IsEngineRunning)
            {
                await _dnsEngine.StopAsync();
                if (_bypassEngine is not null && IsBypassRunning)
                {
                    await _bypassEngine.StopAsync();
                }
            }
            else
            {
                // Real engine: bind listener, test upstreams, set Windows DNS.
                var (ok, error) = await _dnsEngine.StartAsync();
                // A failed start sends the user to the DNS manager page and keeps the error so it
                // can be shown after the stats refresh.
                if (!ok)
                {
                    commandError = error;
                    _navigation.Navigate("DnsManager");
                }
                else
                {
                    // Not awaited, so the command finishes without waiting for the probe result.
                    _dnsEngine.ProbeActiveResolverAsync();

                    // Bypass auto-starts only after a successful DNS start. Missing settings count
                    // as enabled and as auto-start, through the ?? true fallbacks.
                    if (_bypassEngine is not null
                        && (_settings?.Current.Bypass.IsBypassEnabled ?? true)
                        && (_settings?.Current.Bypass.AutoStartWithDnsEngine ?? true)
                        && !IsBypassRunning)
                    {
                        var (_, bypassError) = await _bypassEngine.StartAsync();
                        // A bypass start failure is shown only when no engine error is already on
                        // screen.
                        if (!string.IsNullOrWhiteSpace(bypassError) && EngineError is null)
                        {
                            EngineError = bypassError;
                        }
                    }
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException or OperationCanceledException)
        {
            _logger.LogWarning(ex, "ToggleEngineAsync encountered an error.");
            commandError = ex.Message;
        }

        // Stats are applied before the command error, because ApplyEngineStats overwrites
        // EngineError with the engine's own LastError. Setting commandError afterwards keeps it
        // visible.
        ApplyEngineStats(_dnsEngine.GetStats());
        if (!string.IsNullOrWhiteSpace(commandError))
        {
            EngineError = commandError;
        }

        if (_bypassEngine is not null)
        {
            ApplyBypassStats(_bypassEngine.GetStats());
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ToggleBypassAsync()
    {
        // Without a bypass engine, the command does nothing.
        if (_bypassEngine is null)
        {
            return;
        }

        if (IsBypassRunning)
        {
            await _bypassEngine.StopAsync();
        }
        else
        {
            var (ok, error) = await _bypassEngine.StartAsync();
            // A failed start with a blank message leaves EngineError unchanged.
            if (!ok && !string.IsNullOrWhiteSpace(error))
            {
                EngineError = error;
            }
        }

        ApplyBypassStats(_bypassEngine.GetStats());
    }

    [RelayCommand]
    private void OpenBypass()
    {
        _navigation.Navigate("Bypass");
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task TestLocalProxyAsync()
    {
        // Cleared first, so a stale result does not stay on screen while the test runs.
        TestProxyFeedback = null;
        // Only the message part of the result is used; the first two tuple values are discarded.
        var (_, _, message) = await _dnsEngine.TestLocalProxyAsync();
        TestProxyFeedback = message;

        ApplyEngineStats(_dnsEngine.GetStats());
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task UseAlternateLoopbackPort53Async()
    {
        // Needs settings and a suggested loopback IP from the last engine stats. Otherwise it does
        // nothing.
        if (_settings is null || string.IsNullOrWhiteSpace(SuggestedLoopbackIp))
        {
            return;
        }

        // The suggestion is copied because the awaits below can refresh stats and change
        // SuggestedLoopbackIp before the settings lambda runs.
        var targetIp = SuggestedLoopbackIp;
        EngineError = null;
        TestProxyFeedback = null;
        string? commandError = null;

        try
        {
            // The new listen address is saved before RestartAsync is requested, so the restart
            // runs after the stored listen settings have changed.
            await _settings.UpdateAsync(s =>
            {
                s.Dns.ListenAddress = targetIp;
                s.Dns.ListenPort = 53;
                // Explicit alternate loopback is an intentional local setting;
                // keep IPv6 off unless the user edits it.
                s.Dns.EnableIpv6 = false;
                s.Dns.ConfigureWindowsAdapter = true;
            });

            // A failed restart's message becomes the error shown after the stats refresh.
            var (ok, message) = await _dnsEngine.RestartAsync();
            if (ok)
            {
                // Re-probe the active resolver on the new configuration.
                _dnsEngine.ProbeActiveResolverAsync();
                // Builds the success feedback from the localized
                // "TrafficFix_AlternateLoopbackSuccess" format with the chosen IP.
                TestProxyFeedback = LocalizationManager.Instance.Format("TrafficFix_AlternateLoopbackSuccess", targetIp);
            }
            else
            {
                commandError = message;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            _logger.LogError(ex, "Failed to save alternate loopback DNS configuration.");
            commandError = ex.Message;
        }

        // Same order as in ToggleEngineAsync: stats first, then the command error, so the error is
        // not overwritten.
        ApplyEngineStats(_dnsEngine.GetStats());
        if (!string.IsNullOrWhiteSpace(commandError))
        {
            EngineError = commandError;
        }

        // Awaited directly rather than through RefreshCommand, so the snapshot is applied before
        // the command completes.
        await RefreshAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task StopConflictingServiceAndUsePort53Async()
    {
        // Needs settings and a conflicting service name taken from the engine's port-53
        // diagnostics.
        if (_settings is null || string.IsNullOrWhiteSpace(ConflictingServiceName))
        {
            return;
        }

        EngineError = null;
        TestProxyFeedback = null;
        string? commandError = null;

        try
        {
            var svcName = ConflictingServiceName;
            // If the service cannot be stopped, the message is shown and the method returns early,
            // so no settings change, stats refresh or snapshot refresh happens.
            var (stopOk, stopMessage) = await PortConflictDetector.StopConflictingServiceAsync(svcName);
            if (!stopOk)
            {
                EngineError = stopMessage;
                return;
            }

            await _settings.UpdateAsync(s =>
            {
                s.Dns.ListenAddress = "127.0.0.1";
                s.Dns.ListenPort = 53;
                s.Dns.ConfigureWindowsAdapter = true;
            });

            var (ok, message) = await _dnsEngine.RestartAsync();
            if (ok)
            {
                // Re-probe resolver latency on the reassigned NIC state.
                _dnsEngine.ProbeActiveResolverAsync();
                // Builds the success feedback from the localized
                // "TrafficFix_ServiceStoppedSuccess" format with the stopped service's name.
                TestProxyFeedback = LocalizationManager.Instance.Format("TrafficFix_ServiceStoppedSuccess", svcName);
            }
            else
            {
                commandError = message;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            _logger.LogError(ex, "Failed to update settings after stopping conflicting DNS service.");
            commandError = ex.Message;
        }

        ApplyEngineStats(_dnsEngine.GetStats());
        if (!string.IsNullOrWhiteSpace(commandError))
        {
            EngineError = commandError;
        }

        await RefreshAsync();
    }

    [RelayCommand]
    private void OpenDnsManager()
    {
        _navigation.Navigate("DnsManager");
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SwitchToEncryptedDnsAsync()
    {
        EngineError = null;
        TestProxyFeedback = null;

        // Always switches to the resolver with id "cloudflare-doh", whatever resolver is active
        // now.
        var (ok, error) = await _dnsEngine.SwitchResolverAsync("cloudflare-doh");
        // Applied before the result so the switch's own error is not overwritten by the LastError
        // copy in ApplyEngineStats.
        ApplyEngineStats(_dnsEngine.GetStats());
        if (ok)
        {
            TestProxyFeedback = LocalizationManager.Instance["DnsWarn_SwitchedToEncrypted"];
            _dnsEngine.ProbeActiveResolverAsync();
        }
        else
        {
            EngineError = error;
        }
    }

    [RelayCommand]
    private void ToggleQueryLogPause()
    {
        IsQueryLogPaused = !IsQueryLogPaused;
    }

    /// <summary>
    /// Clears the diagnostics service's entries as well as the local list, so a later full reload
    /// does not bring the cleared entries back.
    /// </summary>
    [RelayCommand]
    private void ClearRecentQueries()
    {
        _diagnostics?.ClearMonitorEntries();
        RecentQueries.Clear();
        // Raised by hand, because HasRecentQueries is computed from the collection.
        OnPropertyChanged(nameof(HasRecentQueries));
    }

    [RelayCommand]
    private void OpenMonitor()
    {
        _navigation.Navigate("Monitor");
    }

    /// <summary>
    /// Captures a network snapshot off the UI thread and applies it. Cancellation and disposal
    /// races are ignored, and any other exception is logged instead of being thrown.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RefreshAsync()
    {
        // Skips the work after the page was left, because OnNavigatedFrom cancels the source.
        if (_cts?.IsCancellationRequested == true)
        {
            return;
        }

        try
        {
            var token = _cts?.Token ?? CancellationToken.None;
            // GetSnapshot runs on the thread pool. The token only stops the task from starting; it
            // does not interrupt a snapshot already running.
            var snapshot = await Task.Run(_network.GetSnapshot, token);
            // Without ConfigureAwait(false), the continuation resumes on the captured context, so
            // Apply runs on the UI thread when the refresh started there.
            Apply(snapshot);
        }
        catch (OperationCanceledException)
        {
            // Dashboard was left while refresh was in flight — expected.
        }
        catch (ObjectDisposedException)
        {
            // CancellationTokenSource already disposed during shutdown races.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Dashboard refresh failed.");
        }
    }

    /// <summary>
    /// Applies a fresh snapshot to observable state.
    /// </summary>
    internal void Apply(NetworkSnapshot snapshot)
    {
        // Writes the snapshot's adapter, connectivity, IP family status and capture time to the
        // bindable properties.
        PrimaryAdapter = snapshot.PrimaryAdapter;
        Connectivity = snapshot.Connectivity;
        Ipv4Status = EvaluateIPv4(snapshot.PrimaryAdapter);
        Ipv6Status = EvaluateIPv6(snapshot.PrimaryAdapter);
        LastUpdated = snapshot.CapturedAt;
        HasSnapshot = true;
        // The primary adapter may have changed, so the telemetry collector is given the new
        // adapter id.
        UpdateTelemetryTargets();
    }

    /// <summary>
    /// Maps one stats record onto every DNS display string, gauge value, scale and warning.
    /// Counters show "—" only when the engine is stopped and the count is zero, so a running engine
    /// shows "0" instead of a dash.
    /// </summary>
    internal void ApplyEngineStats(DnsEngineRuntimeStats stats)
    {
        // Set first, because the IsEngineRunning checks in the lines below read this property.
        EngineState = stats.State;
        ActiveProtocol = stats.ActiveProtocol;
        ActiveResolverName = stats.ActiveResolverName;
        _activeResolverId = stats.ActiveResolverId;
        ListenEndpoint = stats.ListenEndpoint;
        // Session metrics stay visible after a stop as long as queries were counted or a latency
        // was recorded.
        HasSessionMetrics = IsEngineRunning || stats.TotalQueries > 0 || stats.LastLatencyMs is not null;

        // Uses invariant culture with one optional decimal, so 12.34 becomes "12.3 ms" and 40.0
        // becomes "40 ms".
        LatencyDisplay = stats.LastLatencyMs is double ms
            ? $"{ms.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} ms"
            : "—";
        // Uses the current culture's N0 format, so 12345 shows as "12,345" under en-US.
        TotalQueriesDisplay = stats.TotalQueries > 0 || IsEngineRunning
            ? stats.TotalQueries.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
            : "—";
        BlockedQueriesDisplay = stats.BlockedQueries > 0 || IsEngineRunning
            ? stats.BlockedQueries.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
            : "—";
        CacheHitDisplay = stats.TotalQueries > 0 || IsEngineRunning
            ? $"{stats.CacheHitRatioPercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%"
            : "—";

        LatencyMsValue = stats.LastLatencyMs ?? 0d;
        // A null latency or one up to 200 ms keeps the 200 ms scale. Only larger values go to
        // GaugeMath.ComputeAutoScaleMax with 200 as the base.
        LatencyMaxScale = stats.LastLatencyMs is null or <= 200
            ? 200
            : GaugeMath.ComputeAutoScaleMax(stats.LastLatencyMs.Value, 200);
        // Formats the scale with no decimals, so a 200 scale is labelled "200ms".
        LatencyScaleLabel = $"{LatencyMaxScale.ToString("0", System.Globalization.CultureInfo.InvariantCulture)}ms";
        LatencySeverity = GaugeMath.EvaluateLatencySeverity(stats.LastLatencyMs);

        TotalQueriesValue = stats.TotalQueries;
        TotalQueriesMaxScale = GaugeMath.ComputeAutoScaleMax(stats.TotalQueries, 100);
        TotalQueriesScaleLabel = GaugeMath.FormatCompactScaleLabel(TotalQueriesMaxScale);

        BlockedQueriesValue = stats.BlockedQueries;
        BlockedQueriesMaxScale = GaugeMath.ComputeAutoScaleMax(stats.BlockedQueries, 50);
        BlockedQueriesScaleLabel = GaugeMath.FormatCompactScaleLabel(BlockedQueriesMaxScale);

        // Clamps the gauge value to 0–100, so an out-of-range ratio cannot overdraw the gauge. It
        // is 0 when the engine is stopped and no queries were counted.
        CacheHitPercentValue = stats.TotalQueries > 0 || IsEngineRunning
            ? Math.Clamp(stats.CacheHitRatioPercent, 0, 100)
            : 0;
        CacheHitSeverity = GaugeMath.EvaluateCacheHitSeverity(stats.CacheHitRatioPercent, stats.TotalQueries);

        TrafficStatus = stats.TrafficStatus;
        SuggestedLoopbackIp = stats.SuggestedLoopbackIp;
        ConflictingServiceName = stats.Port53ServiceName;
        IsCaptivePortalPaused = stats.IsCaptivePortalPaused;

        // The adapter-fix action is offered only when the engine reports that the adapter is not
        // pointed at the local listener.
        CanFixAdapterDns = stats.TrafficStatus == SystemTrafficStatus.AdapterNotConfigured;
        // Pausing for a captive portal is offered only when a portal is detected and no pause is
        // already active.
        CanPauseCaptivePortal = stats.TrafficStatus == SystemTrafficStatus.CaptivePortalDetected && !stats.IsCaptivePortalPaused;

        TrafficWarningBanner = FormatTrafficWarning(stats);
        // Every call replaces EngineError with the engine's LastError, which may be null. Commands
        // that have their own error set it after calling this method.
        EngineError = stats.LastError;
        // The active resolver id may have changed, so the ping target is updated.
        UpdateTelemetryTargets();
    }

    /// <summary>
    /// Turns on Windows adapter configuration if it is off, then restarts the engine. The finally
    /// block always refreshes stats, shows any error and starts a snapshot refresh.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ApplyWindowsAdapterDnsNowAsync()
    {
        EngineError = null;
        TestProxyFeedback = null;
        string? commandError = null;

        try
        {
            // Settings are written only when the flag is actually off, which avoids a needless
            // save and change event.
            if (_settings is not null && !_settings.Current.Dns.ConfigureWindowsAdapter)
            {
                await _settings.UpdateAsync(s => s.Dns.ConfigureWindowsAdapter = true);
            }

            var (ok, message) = await _dnsEngine.RestartAsync();
            if (ok)
            {
                // Re-probe the active resolver on the new network.
                _dnsEngine.ProbeActiveResolverAsync();
                // Reads the endpoint from fresh stats after the restart, because the listen
                // address may differ from the one shown before.
                var listenIp = ExtractListenIp(_dnsEngine.GetStats().ListenEndpoint);
                TestProxyFeedback = LocalizationManager.Instance.Format("TrafficFix_ApplyAdapterDnsSuccess", listenIp);
            }
            else if (!string.IsNullOrWhiteSpace(message))
            {
                // A failed restart with a blank message sets no error, so the engine's own
                // LastError stays on screen.
                commandError = message;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException or OperationCanceledException)
        {
            commandError = ex.Message;
        }
        finally
        {
            ApplyEngineStats(_dnsEngine.GetStats());
            if (!string.IsNullOrWhiteSpace(commandError))
            {
                EngineError = commandError;
            }

            // Not awaited, so the command finishes while the snapshot refresh is still running.
            _ = RefreshCommand.ExecuteAsync(null);
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task PauseForCaptivePortalAsync()
    {
        // The pause lasts five minutes. Whether it ends sooner is up to the engine.
        var (ok, message) = await _dnsEngine.PauseForCaptivePortalAsync(TimeSpan.FromMinutes(5));
        ApplyEngineStats(_dnsEngine.GetStats());
        if (!ok)
        {
            EngineError = message;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ResumeFromCaptivePortalAsync()
    {
        var (ok, message) = await _dnsEngine.ResumeFromCaptivePortalAsync();
        ApplyEngineStats(_dnsEngine.GetStats());
        if (!ok)
        {
            EngineError = message;
        }
    }

    internal static string ExtractListenIp(string listenEndpoint)
    {
        if (string.IsNullOrWhiteSpace(listenEndpoint))
        {
            return "127.0.0.1";
        }

        var trimmed = listenEndpoint.Trim();
        var colonIndex = trimmed.LastIndexOf(':');
        if (colonIndex <= 0)
        {
            return trimmed;
        }

        return trimmed[..colonIndex].Trim('[', ']');
    }

    /// <summary>
    /// Builds the banner text for the traffic statuses that need one and returns null for every
    /// other status, which hides the banner.
    /// </summary>
    internal static string? FormatTrafficWarning(DnsEngineRuntimeStats stats)
    {
        var loc = LocalizationManager.Instance;

        return stats.TrafficStatus switch
        {
            SystemTrafficStatus.NonStandardPort =>
                loc.Format("TrafficWarn_NonStandardPort", stats.BoundPort, stats.Port53OwnerDescription ?? loc["Common_Unknown"]),

            SystemTrafficStatus.AdapterNotConfigured =>
                loc.Format("TrafficWarn_AdapterNotConfigured", ExtractListenIp(stats.ListenEndpoint)),

            SystemTrafficStatus.Ipv6DnsLeakDetected =>
                loc.Format(
                    "TrafficWarn_Ipv6DnsLeak",
                    stats.LeakingIpv6DnsServers is { Count: > 0 } servers ? string.Join(", ", servers) : loc["Common_Unknown"],
                    !string.IsNullOrWhiteSpace(stats.Port53OwnerDescription) || !string.IsNullOrWhiteSpace(stats.Port53ServiceName)
                        ? loc.Format("TrafficWarn_Ipv6DnsLeak_HintConflict", stats.Port53OwnerDescription ?? stats.Port53ServiceName!)
                        : loc["TrafficWarn_Ipv6DnsLeak_HintGeneral"]),

            SystemTrafficStatus.DeferredToVpn =>
                loc.Format("TrafficWarn_DeferredToVpn", stats.ActiveVpnAdapterName ?? "VPN"),

            SystemTrafficStatus.CaptivePortalDetected =>
                loc["TrafficWarn_CaptivePortal"],

            _ => null,
        };
    }

    internal static IpFamilyStatus EvaluateIPv4(NetworkAdapterInfo? adapter)
    {
        if (adapter is null || adapter.IPv4Addresses.Count == 0)
        {
            return IpFamilyStatus.None;
        }

        if (adapter.IPv4Addresses.All(IsLinkLocalIPv4))
        {
            return IpFamilyStatus.LinkLocal;
        }

        return IpFamilyStatus.Configured;
    }

    /// <summary>
    /// Relies on the adapter's own HasGlobalIPv6 flag: any IPv6 address without a global one counts
    /// as LinkLocal.
    /// </summary>
    internal static IpFamilyStatus EvaluateIPv6(NetworkAdapterInfo? adapter)
    {
        if (adapter is null || adapter.IPv6Addresses.Count == 0)
        {
            return IpFamilyStatus.None;
        }

        if (!adapter.HasGlobalIPv6)
        {
            return IpFamilyStatus.LinkLocal;
        }

        return IpFamilyStatus.Global;
    }

    private void OnNetworkChanged(object? sender, EventArgs e)
    {
        if (_ui is null) return;
        // NetworkChanged may fire on a system thread, so the refresh is posted to the UI context
        // instead of being run inline.
        _ui.Post(state => _ = RefreshCommand.ExecuteAsync(null), null);
    }

    /// <summary>
    /// Engine state events may come from a worker thread, so they are re-dispatched before
    /// ApplyEngineStats changes observable properties.
    /// </summary>
    private void OnEngineStateChanged(object? sender, DnsEngineRuntimeStats stats)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ApplyEngineStats(stats));
            return;
        }

        ApplyEngineStats(stats);
    }

    /// <summary>
    /// Generated-property hook. IsEngineRunning and ProtectionStatusLocKey are computed from
    /// EngineState, so they need an explicit notification.
    /// </summary>
    partial void OnEngineStateChanged(DnsEngineState value)
    {
        OnPropertyChanged(nameof(IsEngineRunning));
        OnPropertyChanged(nameof(ProtectionStatusLocKey));
    }

    internal void ApplyBypassStats(BypassRuntimeStats stats)
    {
        // Set first, because the IsBypassRunning checks below depend on it.
        BypassState = stats.State;
        BypassEndpoint = stats.ProxyEndpoint;
        BypassWindowsProxyMode = stats.ActiveWindowsProxyMode;
        BypassCoverageMode = stats.CoverageMode;
        BypassWindowsApplied = stats.WindowsProxyApplied;
        BypassDpiCountDisplay = stats.DpiBypassedConnections > 0 || IsBypassRunning
            ? stats.DpiBypassedConnections.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
            : "—";
        BypassTunnelCountDisplay = stats.TunneledConnections > 0 || IsBypassRunning
            ? stats.TunneledConnections.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)
            : "—";
        // The learned-host count is always shown as a number, even when bypass is stopped.
        BypassLearnedCountDisplay = stats.LearnedHostCount.ToString("N0", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// For example, counters dispatched at t=1000 let a t=1100 event become pending and schedule a
    /// flush. A t=1200 event replaces the pending stats, and the flush about 250 ms after the
    /// t=1100 event dispatches the t=1200 stats. An event whose state differs from the displayed
    /// BypassState is dispatched at once, whatever the time.
    /// </summary>
    private void OnBypassStateChanged(object? sender, BypassRuntimeStats stats)
    {
        // Throttle bypass counter updates to one UI dispatch per 250 ms; state changes go through at once.
        var now = Environment.TickCount64;
        if (stats.State != BypassState
            || now - Interlocked.Read(ref _lastBypassUiTick) >= 250)
        {
            Interlocked.Exchange(ref _lastBypassUiTick, now);
            // Clearing the pending stats keeps an already scheduled flush from later applying
            // stats older than these.
            _pendingBypassStats = null;
            DispatchBypassStats(stats);
            return;
        }

        _pendingBypassStats = stats;
        // Only the caller that flips the flag from 0 to 1 starts a flush task. Later throttled
        // events just replace the pending stats.
        if (Interlocked.CompareExchange(ref _bypassFlushScheduled, 1, 0) == 0)
        {
            _ = FlushPendingBypassStatsAsync();
        }
    }

    /// <summary>
    /// Waits one throttle window, then dispatches whatever stats are pending at that moment, if
    /// any.
    /// </summary>
    private async Task FlushPendingBypassStatsAsync()
    {
        await Task.Delay(250).ConfigureAwait(false);
        // The flag is reset before pending is read, so an event arriving after this point can
        // schedule a new flush instead of being lost.
        Interlocked.Exchange(ref _bypassFlushScheduled, 0);

        var pending = _pendingBypassStats;
        if (pending is null)
        {
            return;
        }

        // Records the flush time so the next event within 250 ms is throttled again.
        Interlocked.Exchange(ref _lastBypassUiTick, Environment.TickCount64);
        _pendingBypassStats = null;
        DispatchBypassStats(pending);
    }

    private void DispatchBypassStats(BypassRuntimeStats stats)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ApplyBypassStats(stats));
            return;
        }

        ApplyBypassStats(stats);
    }

    internal void ApplyTelemetrySample(NetworkTelemetrySample sample)
    {
        // Formats ping in invariant culture with one optional decimal, for example "23.5 ms", or
        // "—" when no ping was measured.
        PingDisplay = sample.PingMs is double ping
            ? $"{ping.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)} ms"
            : "—";

        // Uses the static formatter of the network telemetry service class for both throughput
        // directions.
        DownloadSpeedDisplay = GarleDex.Network.Monitoring.NetworkTelemetryService.FormatThroughput(sample.DownloadBytesPerSecond);
        UploadSpeedDisplay = GarleDex.Network.Monitoring.NetworkTelemetryService.FormatThroughput(sample.UploadBytesPerSecond);

        // The gauge takes the raw stability value even before any probe has run, but the text
        // shows "—" until TotalPingProbes is positive.
        NetworkStabilityPercentValue = sample.StabilityPercent ?? 0;
        NetworkStabilityDisplay = sample.StabilityPercent is double stability && sample.TotalPingProbes > 0
            ? $"{stability.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%"
            : "—";

        // Loss is rounded to one decimal before formatting, so 2.46 is shown as 2.5. Without
        // probes, the "measuring" text stays.
        PacketLossSummaryDisplay = sample.PacketLossPercent is double loss && sample.TotalPingProbes > 0
            ? LocalizationManager.Instance.Format("Dash_Stability_LossFormat", Math.Round(loss, 1))
            : LocalizationManager.Instance["Dash_Stability_Measuring"];

        StabilitySeverity = GaugeMath.EvaluateStabilitySeverity(
            sample.StabilityPercent,
            sample.PacketLossPercent,
            sample.TotalPingProbes);

        TelemetrySampleArrived?.Invoke(this, sample);
    }

    /// <summary>
    /// Replaces the list with the diagnostics service's entries, keeping the first
    /// MaxDashboardQueries in the order the service returns them. It does nothing without
    /// diagnostics.
    /// </summary>
    internal void RefreshRecentQueries()
    {
        if (_diagnostics is null)
        {
            return;
        }

        RecentQueries.Clear();
        foreach (var entry in _diagnostics.GetMonitorEntries().Take(MaxDashboardQueries))
        {
            RecentQueries.Add(entry);
        }

        OnPropertyChanged(nameof(HasRecentQueries));
    }

    /// <summary>
    /// Pushes one live query to the top of the list. While telemetry or the query log is paused,
    /// entries are dropped rather than buffered, which is why resuming reloads the full list.
    /// </summary>
    private void OnQueryObserved(object? sender, LiveQueryMonitorEntry entry)
    {
        void Append()
        {
            RecentQueries.Insert(0, entry);
            // Trims from the tail, so with 60 entries an insert makes 61 and the oldest one is
            // removed.
            while (RecentQueries.Count > MaxDashboardQueries)
            {
                RecentQueries.RemoveAt(RecentQueries.Count - 1);
            }

            OnPropertyChanged(nameof(HasRecentQueries));
        }

        if (IsTelemetryPaused || IsQueryLogPaused)
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        // The diagnostics event can fire off the UI thread, so the append is queued to the
        // dispatcher.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(Append);
            return;
        }

        Append();
    }

    private void OnTelemetrySampleReceived(object? sender, NetworkTelemetrySample sample)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ApplyTelemetrySample(sample));
            return;
        }

        ApplyTelemetrySample(sample);
    }

    /// <summary>
    /// Points the telemetry collector at the primary adapter id and the active resolver's primary
    /// IP. The IP is null when no resolver id is known, no library is injected or the id is
    /// unknown.
    /// </summary>
    private void UpdateTelemetryTargets()
    {
        if (_telemetry is null)
        {
            return;
        }

        string? targetIp = null;
        if (!string.IsNullOrWhiteSpace(_activeResolverId) && _resolverLibrary is not null)
        {
            targetIp = _resolverLibrary.GetByIdOrDefault(_activeResolverId)?.PrimaryIp;
        }

        _telemetry.ConfigureTargets(PrimaryAdapter?.Id, targetIp);
    }

    /// <summary>
    /// Only the status pulse style is taken from changed settings. Other settings reach the page
    /// through mode-state events.
    /// </summary>
    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => StatusPulseStyle = settings.Appearance.StatusPulseStyle);
            return;
        }

        StatusPulseStyle = settings.Appearance.StatusPulseStyle;
    }

    /// <summary>
    /// Starts polling when the service client reports Connected and stops it otherwise, on the
    /// dispatcher thread, because the timer is a DispatcherTimer.
    /// </summary>
    private void OnServiceClientStateChanged(object? sender, EventArgs e)
    {
        void Sync()
        {
            if (_serviceClient?.ConnectionState == ServiceConnectionState.Connected)
            {
                StartServicePolling();
            }
            else
            {
                StopServicePolling();
            }
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(Sync);
            return;
        }

        Sync();
    }

    /// <summary>
    /// Polls once at once, then every two seconds at Background dispatcher priority. It does
    /// nothing while suspended, when the timer is already running or when the service is not
    /// connected. Without an application dispatcher, only the single immediate poll happens.
    /// </summary>
    private void StartServicePolling()
    {
        if (_isShellSuspended
            || _servicePollTimer is { IsEnabled: true }
            || _serviceClient?.ConnectionState != ServiceConnectionState.Connected)
        {
            return;
        }

        _ = PollServiceStateAsync();

        // A timer is created only when none exists, and StopServicePolling discards the old one,
        // so each start after a stop builds a new timer.
        if (_servicePollTimer is null)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                _servicePollTimer = new DispatcherTimer(
                    TimeSpan.FromSeconds(2),
                    DispatcherPriority.Background,
                    OnServicePollTick,
                    dispatcher);
            }
        }

        _servicePollTimer?.Start();
    }

    private void StopServicePolling()
    {
        if (_servicePollTimer is not null)
        {
            _servicePollTimer.Stop();
            // Detaching the handler and dropping the reference keep a stopped timer from calling
            // back into this page.
            _servicePollTimer.Tick -= OnServicePollTick;
            _servicePollTimer = null;
        }
    }

    private void OnServicePollTick(object? sender, EventArgs e)
    {
        _ = PollServiceStateAsync();
    }

    /// <summary>
    /// One poll: refresh the hybrid proxies from the service, fetch a live-query snapshot over IPC
    /// unless a pause is active, then apply everything on the dispatcher. The listed exception
    /// types are logged at debug level; any other exception ends up in the discarded task.
    /// </summary>
    private async Task PollServiceStateAsync()
    {
        if (_isServicePollInFlight || _serviceClient?.ConnectionState != ServiceConnectionState.Connected)
        {
            return;
        }

        _isServicePollInFlight = true;
        try
        {
            var token = _cts?.Token ?? CancellationToken.None;

            if (_dnsEngine is HybridDnsEngineProxy dnsProxy)
            {
                await dnsProxy.RefreshFromServiceAsync(token).ConfigureAwait(false);
            }

            if (_bypassEngine is HybridBypassEngineProxy bypassProxy)
            {
                await bypassProxy.RefreshFromServiceAsync(token).ConfigureAwait(false);
            }

            List<LiveQueryMonitorEntry>? entries = null;
            if (!IsQueryLogPaused && !IsTelemetryPaused)
            {
                // Asks for up to MaxDashboardQueries entries from the start of the log, as
                // "after=0&limit=60" with protocol version 1.
                var response = await _serviceClient.SendAsync(
                    new IpcRequest(
                        IpcRequestKind.GetLiveQueriesSnapshot,
                        StringValue: $"after=0&limit={MaxDashboardQueries}",
                        ProtocolVersion: 1),
                    token).ConfigureAwait(false);

                // A failed response or a null message leaves entries null, so the current query
                // list is kept instead of being cleared.
                if (response is { Success: true, Message: not null })
                {
                    // Deserialises with the shared settings JSON options. Malformed JSON throws a
                    // JsonException, which the catch below logs.
                    entries = JsonSerializer.Deserialize<List<LiveQueryMonitorEntry>>(
                        response.Message,
                        SettingsJson.Options);
                }
            }

            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                // Awaiting InvokeAsync keeps _isServicePollInFlight set until the UI has applied
                // the results, so the next tick cannot overlap.
                await dispatcher.InvokeAsync(() => ApplyPolledServiceState(entries));
                return;
            }

            ApplyPolledServiceState(entries);
        }
        catch (Exception ex) when (ex is OperationCanceledException or JsonException or ObjectDisposedException or InvalidOperationException)
        {
            _logger.LogDebug(ex, "Dashboard service polling skipped.");
        }
        finally
        {
            _isServicePollInFlight = false;
        }
    }

    /// <summary>
    /// Re-reads DNS and bypass stats from the proxies that were just refreshed. It replaces the
    /// query list only when a snapshot was fetched.
    /// </summary>
    private void ApplyPolledServiceState(List<LiveQueryMonitorEntry>? entries)
    {
        ApplyEngineStats(_dnsEngine.GetStats());
        if (_bypassEngine is not null)
        {
            ApplyBypassStats(_bypassEngine.GetStats());
        }

        if (entries is not null)
        {
            RecentQueries.Clear();
            foreach (var entry in entries.Take(MaxDashboardQueries))
            {
                RecentQueries.Add(entry);
            }

            OnPropertyChanged(nameof(HasRecentQueries));
        }
    }

    [RelayCommand]
    private async Task SelectOperationModeAsync(AppOperationMode mode)
    {
        // Without an operation-mode service, the choice is kept locally only: Auto shows Balanced
        // as the effective mode and the editor loads that mode's stored or default values.
        if (_operationMode is null)
        {
            SelectedOperationMode = mode;
            EffectiveOperationMode = mode == AppOperationMode.Auto ? AppOperationMode.Balanced : mode;
            LoadModeEditorFields(mode);
            return;
        }

        ModeCustomizerFeedback = null;
        // ConfigureAwait(true) resumes on the UI context, so the property updates below run on the
        // dispatcher thread.
        await _operationMode.SetModeAsync(mode).ConfigureAwait(true);
        SyncOperationModeState(_operationMode.CurrentState);
        if (IsModeCustomizerOpen)
        {
            // With the customizer open, the editor is reloaded for the mode just requested.
            LoadModeEditorFields(mode);
        }
    }

    [RelayCommand]
    private void ToggleModeCustomizer()
    {
        IsModeCustomizerOpen = !IsModeCustomizerOpen;
        ModeCustomizerFeedback = null;
        if (IsModeCustomizerOpen)
        {
            // Resolvers are reloaded on open so the pickers list resolvers added since
            // construction.
            RefreshModeResolvers();
            LoadModeEditorFields(SelectedOperationMode);
        }
    }

    [RelayCommand]
    private async Task SaveModeCustomizationAsync()
    {
        // Without an operation-mode service, there is nowhere to save, and the edits stay in the
        // buffer fields.
        if (_operationMode is null)
        {
            return;
        }

        if (SelectedOperationMode == AppOperationMode.Auto)
        {
            // Builds Auto rules with clamped ranges: a threshold of 5 becomes 10 and a cooldown of
            // 300 becomes 120. The games text is split on commas, semicolons and line breaks, with
            // entries trimmed and empty ones dropped, so "a.exe; b.exe,\n" gives ["a.exe",
            // "b.exe"].
            var rules = new AutoModeRulesSettings
            {
                SwitchToGamingOnFullscreenGame = EditAutoSwitchGaming,
                SwitchToSecurityOnThreatOrSpike = EditAutoSwitchSecurity,
                HighBlockRateThresholdPerMinute = Math.Clamp(EditAutoHighBlockThreshold, 10, 500),
                CooldownSeconds = Math.Clamp(EditAutoCooldownSeconds, 5, 120),
                CustomGameProcessNames = (EditAutoCustomGamesCsv ?? string.Empty)
                    .Split([',', ';', '\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .ToList(),
            };
            await _operationMode.UpdateAutoRulesAsync(rules).ConfigureAwait(true);
        }
        else
        {
            // Builds a concrete-mode profile with the query timeout clamped to 500–15000 ms and
            // the cache size to 256–65536 entries. Every other field is copied as entered.
            var profile = new OperationModeProfile
            {
                ResolverId = EditModeResolverId,
                SecondaryResolverId = EditModeSecondaryResolverId,
                EnableFiltering = EditModeEnableFiltering,
                EnableAllBuiltInBlocklists = EditModeEnableAllBuiltInBlocklists,
                EnableGamingEngine = EditModeEnableGamingEngine,
                ForceEncryptedOnly = EditModeForceEncryptedOnly,
                QueryTimeoutMs = Math.Clamp(EditModeQueryTimeoutMs, 500, 15000),
                CacheMaxEntries = Math.Clamp(EditModeCacheMaxEntries, 256, 65536),
                EnableCachePrefetch = EditModeEnableCachePrefetch,
                EnableServeStale = EditModeEnableServeStale,
                EnableDnsLeakGuard = EditModeEnableDnsLeakGuard,
                EnableThreatIntelligence = EditModeEnableThreatIntelligence,
                AutoBlockDetectedThreats = EditModeAutoBlockDetectedThreats,
                VerifyProcessSignatures = EditModeVerifyProcessSignatures,
                BlockFirefoxDohCanary = EditModeBlockFirefoxDohCanary,
                MonitoringMode = EditModeMonitoringMode,
                MinimizeVisualEffects = EditModeMinimizeVisualEffects,
            };
            await _operationMode.UpdateModeProfileAsync(SelectedOperationMode, profile).ConfigureAwait(true);
        }

        // SyncOperationModeState reloads the editor fields from the stored state, so clamped
        // values replace what the user typed.
        SyncOperationModeState(_operationMode.CurrentState);
        ModeCustomizerFeedback = LocalizationManager.Instance["Mode_Custom_Saved"];
    }

    [RelayCommand]
    private async Task ResetCurrentModeToDefaultAsync()
    {
        if (_operationMode is null)
        {
            return;
        }

        // Resets the selected mode, which may be Auto, and then reloads the editor from the
        // service's copy.
        await _operationMode.ResetModeToDefaultAsync(SelectedOperationMode).ConfigureAwait(true);
        LoadModeEditorFields(SelectedOperationMode);
        SyncOperationModeState(_operationMode.CurrentState);
        ModeCustomizerFeedback = LocalizationManager.Instance["Mode_Custom_ResetDone"];
    }

    /// <summary>
    /// Mirrors the resolver library into AvailableModeResolvers. Without a library, it leaves the
    /// collection unchanged.
    /// </summary>
    private void RefreshModeResolvers()
    {
        if (_resolverLibrary is null)
        {
            return;
        }

        var resolvers = _resolverLibrary.GetAll();
        AvailableModeResolvers.Clear();
        foreach (var resolver in resolvers)
        {
            AvailableModeResolvers.Add(resolver);
        }
    }

    /// <summary>
    /// Fills the editor for one mode from the first source available: the operation-mode service's
    /// copy, then a clone from stored settings, then built-in defaults. Auto loads the switching
    /// rules; every other mode loads a profile.
    /// </summary>
    private void LoadModeEditorFields(AppOperationMode mode)
    {
        if (mode == AppOperationMode.Auto)
        {
            var rules = _operationMode?.GetAutoRulesCopy()
                ?? _settings?.Current.OperationMode.AutoRules.Clone()
                ?? new AutoModeRulesSettings();
            EditAutoSwitchGaming = rules.SwitchToGamingOnFullscreenGame;
            EditAutoSwitchSecurity = rules.SwitchToSecurityOnThreatOrSpike;
            EditAutoHighBlockThreshold = rules.HighBlockRateThresholdPerMinute;
            EditAutoCooldownSeconds = rules.CooldownSeconds;
            // Joined with ", ", so the text splits back into the same names when saved.
            EditAutoCustomGamesCsv = string.Join(", ", rules.CustomGameProcessNames);
            return;
        }

        var profile = _operationMode?.GetProfileCopy(mode)
            ?? _settings?.Current.OperationMode.GetProfile(mode).Clone()
            ?? OperationModeSettings.CreateDefaultProfile(mode);

        EditModeResolverId = profile.ResolverId;
        EditModeSecondaryResolverId = profile.SecondaryResolverId;
        EditModeEnableFiltering = profile.EnableFiltering;
        EditModeEnableAllBuiltInBlocklists = profile.EnableAllBuiltInBlocklists;
        EditModeEnableGamingEngine = profile.EnableGamingEngine;
        EditModeForceEncryptedOnly = profile.ForceEncryptedOnly;
        EditModeQueryTimeoutMs = profile.QueryTimeoutMs;
        EditModeCacheMaxEntries = profile.CacheMaxEntries;
        EditModeEnableCachePrefetch = profile.EnableCachePrefetch;
        EditModeEnableServeStale = profile.EnableServeStale;
        EditModeEnableDnsLeakGuard = profile.EnableDnsLeakGuard;
        EditModeEnableThreatIntelligence = profile.EnableThreatIntelligence;
        EditModeAutoBlockDetectedThreats = profile.AutoBlockDetectedThreats;
        EditModeVerifyProcessSignatures = profile.VerifyProcessSignatures;
        EditModeBlockFirefoxDohCanary = profile.BlockFirefoxDohCanary;
        EditModeMonitoringMode = profile.MonitoringMode;
        EditModeMinimizeVisualEffects = profile.MinimizeVisualEffects;
    }

    /// <summary>
    /// Besides syncing the mode, this re-reads the pulse style and the filtering flag from current
    /// settings, on the dispatcher thread.
    /// </summary>
    private void OnOperationModeStateChanged(object? sender, OperationModeState state)
    {
        void Apply()
        {
            SyncOperationModeState(state);
            if (_settings is not null)
            {
                StatusPulseStyle = _settings.Current.Appearance.StatusPulseStyle;
                IsFilteringActive = _settings.Current.Filtering.IsFilteringEnabled;
            }
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(Apply);
            return;
        }

        Apply();
    }

    /// <summary>
    /// Each value falls back from the service state to stored settings to a default. With no state
    /// and Auto selected, the effective mode becomes Balanced, IsApplying is false and the auto
    /// reason is Normal. It also reloads the editor for the selected mode.
    /// </summary>
    private void SyncOperationModeState(OperationModeState? state)
    {
        var selected = state?.SelectedMode ?? _settings?.Current.OperationMode.ActiveMode ?? AppOperationMode.Balanced;
        var effective = state?.EffectiveMode ?? (selected == AppOperationMode.Auto ? AppOperationMode.Balanced : selected);
        var minimize = state?.MinimizeVisualEffects
            ?? _settings?.Current.OperationMode.GetProfile(effective).MinimizeVisualEffects
            ?? false;
        SelectedOperationMode = selected;
        EffectiveOperationMode = effective;
        MinimizeVisualEffects = minimize;
        IsApplyingOperationMode = state?.IsApplying ?? false;
        OperationModeSummaryText = BuildModeSummaryText(selected, effective, state?.AutoReason ?? AutoModeReason.Normal, state?.AutoDetail);
        LoadModeEditorFields(selected);
    }

    /// <summary>
    /// A concrete selection gets its mode description. Auto gets "Auto → &lt;effective&gt;
    /// (&lt;reason&gt;)", for example "Auto → Gaming (game-process text: game.exe)" when a known
    /// game process is reported with that detail. A block spike puts its detail in parentheses
    /// instead.
    /// </summary>
    private static string BuildModeSummaryText(
        AppOperationMode selected,
        AppOperationMode effective,
        AutoModeReason reason,
        string? detail)
    {
        var loc = LocalizationManager.Instance;
        if (selected != AppOperationMode.Auto)
        {
            return selected switch
            {
                AppOperationMode.HighSpeed => loc["Mode_HighSpeed_Desc"],
                AppOperationMode.Gaming => loc["Mode_Gaming_Desc"],
                AppOperationMode.Security => loc["Mode_Security_Desc"],
                _ => loc["Mode_Balanced_Desc"],
            };
        }

        var activeMode = effective switch
        {
            AppOperationMode.Gaming => loc["Mode_Gaming"],
            AppOperationMode.Security => loc["Mode_Security"],
            AppOperationMode.HighSpeed => loc["Mode_HighSpeed"],
            _ => loc["Mode_Balanced"],
        };

        var reasonText = reason switch
        {
            AutoModeReason.FullscreenGameDetected => loc["Mode_Auto_Reason_Fullscreen"],
            AutoModeReason.KnownGameProcessDetected =>
                string.IsNullOrWhiteSpace(detail)
                    ? loc["Mode_Auto_Reason_GameProcess"]
                    : $"{loc["Mode_Auto_Reason_GameProcess"]}: {detail}",
            AutoModeReason.ActiveThreatDetected => loc["Mode_Auto_Reason_Threat"],
            AutoModeReason.HighBlockedQuerySpike =>
                string.IsNullOrWhiteSpace(detail)
                    ? loc["Mode_Auto_Reason_BlockSpike"]
                    : $"{loc["Mode_Auto_Reason_BlockSpike"]} ({detail})",
            AutoModeReason.UntrustedNetworkDetected => loc["Mode_Auto_Reason_UntrustedNet"],
            _ => loc["Mode_Auto_Reason_Normal"],
        };

        return $"{loc["Mode_Auto"]} → {activeMode} ({reasonText})";
    }

    /// <summary>
    /// Matches 169.254.x.x by its first two bytes; any address with fewer than two bytes returns
    /// false.
    /// </summary>
    private static bool IsLinkLocalIPv4(System.Net.IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        return bytes.Length >= 2 && bytes[0] == 169 && bytes[1] == 254;
    }
}
