/*
 * Holds the state and lifecycle of the connections page: the injected services, the row
 * collections and filtered view, cached rule sets, preference properties tied to settings, and
 * navigation, visibility and disposal handling. Polling runs only while the page is navigated to,
 * the window is visible and the object is not disposed. UpdateTimerAndEnrichmentState starts or
 * stops the timer and enrichment to match. Preference change handlers write back to settings
 * unless _suppressPreferencePersist is set, which LoadPreferencesFromSettings uses while copying
 * settings in.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GarleDex.App.Localization;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.Core.Security;

namespace GarleDex.App.ViewModels;

public sealed partial class ConnectionMonitorViewModel : PageViewModel
{
    /// <summary>
    /// This property is computed, so a change to it is raised through NotifyModalFlagsChanged after
    /// the modal flags are set.
    /// </summary>
    public bool IsAnyModalOpen => IsBlockCidrModalOpen || IsUnblockWebsiteModalOpen || IsBlockedListModalOpen || IsBlockedAppsModalOpen || IsNotesModalOpen;
    /// <summary>
    /// Row cap enforced by PruneHistoryIfNeeded after each applied snapshot.
    /// </summary>
    private const int MaxTrackedRows = 2000;
    /// <summary>
    /// Remote-address text of sockets with no remote endpoint. Rows with it are kept out of
    /// blocking, lookups, alerts and LAN tagging.
    /// </summary>
    private const string WildcardIp = "*";
    private readonly IConnectionMonitorService _monitor;
    private readonly IDnsReverseLookupCache _reverseCache;
    private readonly IIpEnrichmentService _enrichment;
    private readonly IFirewallBlocklistCoordinator _firewall;
    private readonly INetworkInfoService _networkInfo;
    private readonly IResolverLibraryService _resolverLibrary;
    private readonly IDnsEngine _dnsEngine;
    private readonly ISettingsService _settings;
    private readonly IProcessTrustInspector _trustInspector;
    private readonly IThreatIntelligenceService _threatIntel;
    private readonly ILogger<ConnectionMonitorViewModel> _logger;
    private readonly DispatcherTimer _pollTimer;

    /// <summary>
    /// An index of Connections by BuildRowKey. Every add and remove must touch both so they stay in
    /// step.
    /// </summary>
    private readonly Dictionary<string, ConnectionRowViewModel> _rowsByKey = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Process names already seen with an external connection. It forms the new-process baseline
    /// and stops repeat alerts.
    /// </summary>
    private readonly HashSet<string> _knownExternalProcesses = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Addresses that have already raised a threat alert.
    /// </summary>
    private readonly HashSet<string> _alertedThreats = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Enabled, parsable rules paired with their networks. RebuildCompiledRules rebuilds it, and
    /// the status and covering-range lookups read it.
    /// </summary>
    private readonly List<(BlockedIpRule Rule, CidrNetwork Network)> _compiledRules = [];
    /// <summary>
    /// Executable paths of enabled app rules, compared case-insensitively.
    /// </summary>
    private readonly HashSet<string> _blockedAppPaths = new(StringComparer.OrdinalIgnoreCase);

    private ProtectedIpContext? _cachedProtectedContext;
    /// <summary>
    /// Starts at MinValue, so the first call always builds the context.
    /// </summary>
    private DateTimeOffset _protectedContextBuiltAt = DateTimeOffset.MinValue;

    private bool _isNavigatedActive;
    private bool _isWindowVisible = true;
    private bool _pollInFlight;
    private bool _baselineCaptured;
    /// <summary>
    /// Set when a filter refresh had to wait for an edit. NotifyEditingEnded consumes it.
    /// </summary>
    private bool _pendingFilterRefresh;
    /// <summary>
    /// While true, the preference change handlers neither persist nor trigger side effects such as
    /// a firewall sync.
    /// </summary>
    private bool _suppressPreferencePersist;
    /// <summary>
    /// Counts polls so that reverse-DNS pulls run only on odd cycles.
    /// </summary>
    private int _pollCycle;
    private bool _disposed;

    [ObservableProperty]
    private ConnectionRowViewModel? _selectedConnection;

    [ObservableProperty]
    private bool _isInspectorOpen;

    [ObservableProperty]
    private bool _enableOnlineLookup;

    [ObservableProperty]
    private bool _hideLanConnections = true;

    [ObservableProperty]
    private bool _autoScroll = true;

    [ObservableProperty]
    private bool _alertNewUnknownProcess;

    [ObservableProperty]
    private bool _enableDnsLeakGuard;

    [ObservableProperty]
    private bool _enableThreatIntelligence = true;

    [ObservableProperty]
    private bool _autoBlockDetectedThreats;

    [ObservableProperty]
    private bool _verifyProcessSignatures = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(LockdownButtonLabel))]
    private bool _isLockdownActive;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    [ObservableProperty]
    private int _activeCount;

    [ObservableProperty]
    private int _totalCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BlockedListButtonLabel))]
    private int _blockedRuleCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(BlockedAppsButtonLabel))]
    private int _blockedAppCount;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SyncButtonLabel))]
    private int _unsyncedCount;

    [ObservableProperty]
    private bool _isWindowsFirewallEnabled = true;

    [ObservableProperty]
    private bool _requiresElevationHint;

    [ObservableProperty]
    private string? _statusBannerText;

    [ObservableProperty]
    private bool _statusBannerIsError;

    [ObservableProperty]
    private string? _newProcessAlertText;

    [ObservableProperty]
    private string? _threatAlertText;

    [ObservableProperty]
    private int _threatIndicatorCount;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private bool _isBlockCidrModalOpen;

    [ObservableProperty]
    private bool _isUnblockWebsiteModalOpen;

    [ObservableProperty]
    private bool _isBlockedListModalOpen;

    [ObservableProperty]
    private bool _isBlockedAppsModalOpen;

    [ObservableProperty]
    private bool _isNotesModalOpen;

    [ObservableProperty]
    private string _customCidrInput = string.Empty;

    [ObservableProperty]
    private string _customCidrNote = string.Empty;

    [ObservableProperty]
    private string? _cidrValidationError;

    [ObservableProperty]
    private string? _pendingRiskWarning;

    [ObservableProperty]
    private bool _isRiskConfirmed;

    [ObservableProperty]
    private string _unblockDomainInput = string.Empty;

    [ObservableProperty]
    private string? _unblockWebsiteStatus;

    [ObservableProperty]
    private string _noteEditorIp = string.Empty;

    [ObservableProperty]
    private string _noteEditorText = string.Empty;

    partial void OnSelectedConnectionChanged(ConnectionRowViewModel? value)
    {
        IsInspectorOpen = value is not null;
    }

    /// <summary>
    /// Turning the lookup on resumes enrichment, provided the page is active and visible. It then
    /// queues up to 25 uncached, non-LAN addresses from existing rows. In any other case, including
    /// turning it on while hidden, enrichment is paused.
    /// </summary>
    partial void OnEnableOnlineLookupChanged(bool value)
    {
        if (_suppressPreferencePersist)
        {
            return;
        }

        _settings.UpdateDeferred(s => s.Connections.EnableOnlineLookup = value);
        if (value && _isNavigatedActive && _isWindowVisible)
        {
            _enrichment.Resume();
            foreach (var row in Connections
                         .Where(r => !r.IsLan && r.RemoteIp != WildcardIp && !_enrichment.TryGetCached(r.RemoteIp, out _))
                         .Take(25))
            {
                _enrichment.EnqueueLookup(row.RemoteIp);
            }
        }
        else
        {
            _enrichment.Pause();
        }
    }

    partial void OnAlertNewUnknownProcessChanged(bool value)
    {
        if (_suppressPreferencePersist)
        {
            return;
        }

        _settings.UpdateDeferred(s => s.Connections.AlertNewUnknownProcess = value);
        // Turning the alert off also clears any alert text already shown.
        if (!value)
        {
            NewProcessAlertText = null;
        }
    }

    partial void OnHideLanConnectionsChanged(bool value)
    {
        if (_suppressPreferencePersist)
        {
            return;
        }

        _settings.UpdateDeferred(s => s.Connections.HideLanConnections = value);
        RefreshFilterSafe();
    }

    partial void OnAutoScrollChanged(bool value)
    {
        if (_suppressPreferencePersist)
        {
            return;
        }

        _settings.UpdateDeferred(s => s.Connections.AutoScroll = value);
    }

    /// <summary>
    /// The new value is persisted first and then pushed to the firewall. If the push fails,
    /// ApplySecurityShieldToggleAsync reverts both the property and the setting.
    /// </summary>
    partial void OnEnableDnsLeakGuardChanged(bool value)
    {
        if (_suppressPreferencePersist)
        {
            return;
        }

        _settings.UpdateDeferred(s => s.Connections.EnableDnsLeakGuard = value);
        _ = ApplySecurityShieldToggleAsync(isLeakToggle: true, desiredState: value);
    }

    partial void OnEnableThreatIntelligenceChanged(bool value)
    {
        if (_suppressPreferencePersist)
        {
            return;
        }

        _settings.UpdateDeferred(s => s.Connections.EnableThreatIntelligence = value);
        // Disabling clears the threat flags on every row. _alertedThreats is left as is, so an
        // address that has already alerted does not alert again later.
        if (!value)
        {
            ThreatAlertText = null;
            foreach (var row in Connections)
            {
                row.IsThreatMatch = false;
                row.ThreatLabel = null;
            }
        }
    }

    partial void OnAutoBlockDetectedThreatsChanged(bool value)
    {
        if (_suppressPreferencePersist)
        {
            return;
        }

        _settings.UpdateDeferred(s => s.Connections.AutoBlockDetectedThreats = value);
    }

    partial void OnVerifyProcessSignaturesChanged(bool value)
    {
        if (_suppressPreferencePersist)
        {
            return;
        }

        _settings.UpdateDeferred(s => s.Connections.VerifyProcessSignatures = value);
    }

    partial void OnSearchQueryChanged(string value)
    {
        RefreshFilterSafe();
    }

    /// <summary>
    /// Any edit to the CIDR text cancels an earlier risk confirmation, so a confirmed warning
    /// cannot carry over to a different target.
    /// </summary>
    partial void OnCustomCidrInputChanged(string value)
    {
        CidrValidationError = null;
        PendingRiskWarning = null;
        IsRiskConfirmed = false;
    }

    [RelayCommand]
    private void CloseInspector()
    {
        IsInspectorOpen = false;
    }

    public ObservableCollection<ConnectionRowViewModel> Connections { get; } = [];

    public ObservableCollection<BlockedRuleItemViewModel> ManagedBlockedRules { get; } = [];

    public ObservableCollection<BlockedAppItemViewModel> ManagedBlockedApps { get; } = [];

    public ObservableCollection<IpNoteItemViewModel> ManagedNotes { get; } = [];

    public ICollectionView ConnectionsView { get; }

    public ConnectionMonitorViewModel(
        IConnectionMonitorService monitor,
        IDnsReverseLookupCache reverseCache,
        IIpEnrichmentService enrichment,
        IFirewallBlocklistCoordinator firewall,
        INetworkInfoService networkInfo,
        IResolverLibraryService resolverLibrary,
        IDnsEngine dnsEngine,
        ISettingsService settings,
        IProcessTrustInspector trustInspector,
        IThreatIntelligenceService threatIntel,
        ILogger<ConnectionMonitorViewModel> logger)
        : base("Nav_Connections", "Page_Connections_Subtitle")
    {
        _monitor = monitor;
        _reverseCache = reverseCache;
        _enrichment = enrichment;
        _firewall = firewall;
        _networkInfo = networkInfo;
        _resolverLibrary = resolverLibrary;
        _dnsEngine = dnsEngine;
        _settings = settings;
        _trustInspector = trustInspector;
        _threatIntel = threatIntel;
        _logger = logger;

        // GetDefaultView returns the shared default view of Connections, so the filter set here
        // applies to every binding that uses that view.
        ConnectionsView = CollectionViewSource.GetDefaultView(Connections);
        ConnectionsView.Filter = FilterConnection;

        // Preferences are loaded before the rule caches are built, and both happen before the
        // timer exists, so the first poll sees current settings.
        LoadPreferencesFromSettings();
        RebuildCompiledRules();
        UpdateThreatFeedSummary();

        // The interval is read from settings once, here.
        _pollTimer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(_settings.Current.Connections.PollIntervalMs),
        };
        _pollTimer.Tick += OnPollTimerTick;

        // Both subscriptions are removed in Dispose.
        _enrichment.EnrichmentReady += OnEnrichmentReady;
        LocalizationManager.Instance.PropertyChanged += OnLocalizationChanged;
    }

    public event EventHandler<ConnectionRowViewModel>? AutoScrollRequested;
    public event EventHandler<ConnectionRowViewModel>? EditNoteRequested;

    /// <summary>
    /// The view sets this while a cell is in edit. NotifyEditingEnded clears it and replays any
    /// deferred filter refresh.
    /// </summary>
    public bool IsEditingCell { get; set; }

    public string BlockedListButtonLabel =>
        LocalizationManager.Instance.Format("Conn_Btn_BlockedList", BlockedRuleCount);

    public string BlockedAppsButtonLabel =>
        LocalizationManager.Instance.Format("Conn_Btn_BlockedApps", BlockedAppCount);

    /// <summary>
    /// Shows the pending-edit count only when it is above zero.
    /// </summary>
    public string SyncButtonLabel =>
        UnsyncedCount > 0
            ? LocalizationManager.Instance.Format("Conn_Btn_SyncBlocklistCount", UnsyncedCount)
            : LocalizationManager.Instance.Get("Conn_Btn_SyncBlocklist");

    public string LockdownButtonLabel =>
        IsLockdownActive
            ? LocalizationManager.Instance.Get("Conn_Btn_UnlockNetwork")
            : LocalizationManager.Instance.Get("Conn_Btn_Lockdown");

    public string ThreatFeedSummaryText =>
        ThreatIndicatorCount <= 0
            ? LocalizationManager.Instance.Get("Conn_ThreatSummary_None")
            : LocalizationManager.Instance.Format("Conn_ThreatSummary_Count", ThreatIndicatorCount);

    /// <summary>
    /// The settings handler is unsubscribed before subscribing, so repeated navigation does not
    /// attach it twice. Preferences are then reloaded, the timer started, and a firewall status
    /// query and a poll are both started without awaiting.
    /// </summary>
    public override void OnNavigatedTo()
    {
        _isNavigatedActive = true;
        _settings.Changed -= OnSettingsChanged;
        _settings.Changed += OnSettingsChanged;
        LoadPreferencesFromSettings();
        UpdateTimerAndEnrichmentState();
        _ = RefreshFirewallStatusAsync();
        _ = PollOnceAsync();
    }

    /// <summary>
    /// Stops the timer and pauses enrichment through UpdateTimerAndEnrichmentState, and stops
    /// listening to settings changes.
    /// </summary>
    public override void OnNavigatedFrom()
    {
        _isNavigatedActive = false;
        _settings.Changed -= OnSettingsChanged;
        UpdateTimerAndEnrichmentState();
    }

    public override void OnShellSuspended() => SetWindowActive(isActive: false);

    public override void OnShellResumed() => SetWindowActive(isActive: true);

    /// <summary>
    /// Settings changes may be raised off the UI thread, so the reload is queued to it.
    /// LoadPreferencesFromSettings suppresses persistence, so this does not write settings back.
    /// </summary>
    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        _ = RunOnUiAsync(() =>
        {
            if (_disposed)
            {
                return;
            }

            LoadPreferencesFromSettings();
            RebuildCompiledRules();
        });
    }

    /// <summary>
    /// Does nothing when visibility is unchanged. Becoming visible again while navigated to polls
    /// at once instead of waiting for the next tick.
    /// </summary>
    public void SetWindowActive(bool isActive)
    {
        if (_isWindowVisible == isActive)
        {
            return;
        }

        _isWindowVisible = isActive;
        UpdateTimerAndEnrichmentState();
        if (isActive && _isNavigatedActive && !_disposed)
        {
            _ = PollOnceAsync();
        }
    }

    /// <summary>
    /// The timer and enrichment run only while the page is navigated to, the window is visible and
    /// the object is not disposed. Even then, enrichment runs only when EnableOnlineLookup is on.
    /// </summary>
    private void UpdateTimerAndEnrichmentState()
    {
        var shouldPoll = _isNavigatedActive && _isWindowVisible && !_disposed;
        if (shouldPoll)
        {
            if (EnableOnlineLookup)
            {
                _enrichment.Resume();
            }
            else
            {
                _enrichment.Pause();
            }

            if (!_pollTimer.IsEnabled)
            {
                _pollTimer.Start();
            }
        }
        else
        {
            if (_pollTimer.IsEnabled)
            {
                _pollTimer.Stop();
            }

            _enrichment.Pause();
        }
    }

    /// <summary>
    /// Copies stored preferences into the bound properties with persistence suppressed, so the
    /// change handlers do not write settings back or start a firewall sync. It then derives the
    /// counts and refreshes the modal lists.
    /// </summary>
    private void LoadPreferencesFromSettings()
    {
        var connections = _settings.Current.Connections;
        _suppressPreferencePersist = true;
        try
        {
            EnableOnlineLookup = connections.EnableOnlineLookup;
            AlertNewUnknownProcess = connections.AlertNewUnknownProcess;
            HideLanConnections = connections.HideLanConnections;
            AutoScroll = connections.AutoScroll;
            EnableDnsLeakGuard = connections.EnableDnsLeakGuard;
            EnableThreatIntelligence = connections.EnableThreatIntelligence;
            AutoBlockDetectedThreats = connections.AutoBlockDetectedThreats;
            VerifyProcessSignatures = connections.VerifyProcessSignatures;
        }
        finally
        {
            _suppressPreferencePersist = false;
        }

        BlockedRuleCount = connections.BlockedRules.Count(r => r.IsEnabled);
        BlockedAppCount = connections.BlockedApps.Count(a => a.IsEnabled);
        // Only the unsynced flag is stored, not the count. When the flag is set, the count is
        // estimated as enabled rules plus enabled apps, with a minimum of 1. So 3 rules and 0 apps
        // give 3, and none give 1.
        UnsyncedCount = connections.HasUnsyncedFirewallChanges
            ? Math.Max(1, BlockedRuleCount + BlockedAppCount)
            : 0;
        RefreshManagedCollections();
    }

    private void NotifyModalFlagsChanged()
    {
        OnPropertyChanged(nameof(IsAnyModalOpen));
    }

    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        _ = RunOnUiAsync(() =>
        {
            if (_disposed)
            {
                return;
            }

            OnPropertyChanged(nameof(BlockedListButtonLabel));
            OnPropertyChanged(nameof(BlockedAppsButtonLabel));
            OnPropertyChanged(nameof(SyncButtonLabel));
            OnPropertyChanged(nameof(LockdownButtonLabel));
            OnPropertyChanged(nameof(ThreatFeedSummaryText));
            foreach (var row in Connections)
            {
                row.NotifyLocalizationChanged();
            }
        });
    }

    /// <summary>
    /// Only absolute https URIs are launched, through the shell. A launch failure is logged and
    /// otherwise ignored.
    /// </summary>
    private void OpenExternalUrl(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        try
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(uri.AbsoluteUri)
            {
                UseShellExecute = true,
            })?.Dispose();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not launch browser URL {Url}.", url);
        }
    }

    /// <summary>
    /// Saves a note edited inline in the grid under the row's note key.
    /// </summary>
    public void CommitInlineNote(ConnectionRowViewModel row)
    {
        ArgumentNullException.ThrowIfNull(row);
        PersistNoteForKey(GetNoteStorageKey(row), row.Note);
    }

    /// <summary>
    /// Clears the edit flag and runs any filter refresh that was deferred while the edit was open.
    /// </summary>
    public void NotifyEditingEnded()
    {
        IsEditingCell = false;
        if (_pendingFilterRefresh)
        {
            _pendingFilterRefresh = false;
            RefreshFilterSafe();
        }
    }

    private void SetBanner(string message, bool isError)
    {
        StatusBannerIsError = isError;
        StatusBannerText = message;
    }

    /// <summary>
    /// One row per protocol, process id, remote address and port. The local port is not part of the
    /// key, so several local sockets to the same peer share a row.
    /// </summary>
    private static string BuildRowKey(RawSocketConnection raw) =>
        $"{raw.Protocol}|{raw.ProcessId}|{raw.RemoteIp}|{raw.RemotePort}";

    /// <summary>
    /// Notes for '*' rows are keyed by "Process:Port"; notes for all other rows by remote address,
    /// so every row with that address shares the note.
    /// </summary>
    private static string GetNoteStorageKey(ConnectionRowViewModel row) =>
        row.RemoteIp == WildcardIp ? $"{row.ProcessName}:{row.RemotePort}" : row.RemoteIp;

    /// <summary>
    /// Always quotes the value and doubles inner quotes, so a"b becomes "a""b". Null or empty gives
    /// a pair of quotes.
    /// </summary>
    private static string CsvEscape(string value)
    {
        if (string.IsNullOrEmpty(value))
        {
            return "\"\"";
        }

        return $"\"{value.Replace("\"", "\"\"", StringComparison.Ordinal)}\"";
    }

    /// <summary>
    /// Runs the action inline when already on the UI thread, when there is no application
    /// dispatcher, or once dispatcher shutdown has begun. Otherwise it queues the action on the
    /// dispatcher and returns that operation's task.
    /// </summary>
    private static Task RunOnUiAsync(Action action)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is null || dispatcher.HasShutdownStarted || dispatcher.HasShutdownFinished ||
            dispatcher.CheckAccess())
        {
            action();
            return Task.CompletedTask;
        }

        return dispatcher.InvokeAsync(action).Task;
    }

    /// <summary>
    /// Sets _disposed first so in-flight polls and queued UI callbacks stop at their checks. It
    /// then stops the timer and detaches every event handler this class attached, except the
    /// settings one, which OnNavigatedFrom removes.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (_disposed)
        {
            return;
        }

        if (disposing)
        {
            _disposed = true;
            _isNavigatedActive = false;
            _pollTimer.Stop();
            _pollTimer.Tick -= OnPollTimerTick;
            _enrichment.EnrichmentReady -= OnEnrichmentReady;
            _enrichment.Pause();
            LocalizationManager.Instance.PropertyChanged -= OnLocalizationChanged;
        }

        base.Dispose(disposing);
    }
}
