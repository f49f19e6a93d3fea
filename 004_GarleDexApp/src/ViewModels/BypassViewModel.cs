/*
 * Backs the bypass page by copying persisted bypass settings into editable properties, writing
 * them back through the settings service, and driving the bypass engine for start and stop,
 * restart, domain tests, rules, exclusions and learned hosts. Engine stats reach the UI through
 * StateChanged, limited to about one update per 250 ms unless the engine state itself changes.
 * ConnectionProcessed events are added to the top of a capped activity list. While a service
 * client is connected and the shell is not suspended, a 2-second dispatcher timer polls for stats,
 * events and learned hosts. Navigation, shell suspend and resume, and Dispose attach or detach
 * handlers, reload snapshots and start or stop polling.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Threading;
using System.Text.Json;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarleDex.App.Localization;
using GarleDex.App.Services;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

public sealed partial class BypassViewModel : PageViewModel
{
    private readonly IBypassEngineService _bypassEngine;
    private readonly IWindowsProxyManager _windowsProxy;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Optional. When it is null, no polling runs, because the null-conditional ConnectionState
    /// read yields null, which never equals Connected.
    /// </summary>
    private readonly IServiceClient? _serviceClient;
    /// <summary>
    /// Created lazily by the first StartServicePolling that finds an application dispatcher.
    /// StopServicePolling discards it, so the next start builds a new one.
    /// </summary>
    private DispatcherTimer? _servicePollTimer;
    /// <summary>
    /// Stays set for the whole poll, so a tick that arrives while an earlier poll is still awaiting
    /// returns early.
    /// </summary>
    private bool _isServicePollInFlight;
    /// <summary>
    /// Set by OnShellSuspended. While it is true, connection events are dropped and polling will
    /// not start.
    /// </summary>
    private bool _isShellSuspended;
    /// <summary>
    /// Upper bound on RecentEvents. Both the full reloads and the live inserts trim to this count.
    /// </summary>
    private const int MaxUiEvents = 120;
    /// <summary>
    /// True while LoadFromSettingsAndEngine copies settings in, so OnSelectedUpstreamKindChanged
    /// does not replace the loaded host and port with per-kind defaults.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Environment.TickCount64 value of the last stats pushed to the UI. It is accessed through
    /// Interlocked because StateChanged can be raised off the UI thread.
    /// </summary>
    private long _lastStatsUiTick;
    /// <summary>
    /// Latest stats that arrived inside the 250 ms window. Each newer arrival overwrites it, so a
    /// flush shows only the most recent one.
    /// </summary>
    private BypassRuntimeStats? _pendingStats;
    /// <summary>
    /// A 0/1 flag claimed with CompareExchange, so at most one delayed flush is pending at a time.
    /// </summary>
    private int _statsFlushScheduled;

    /// <summary>
    /// The attribute also raises PropertyChanged for IsEngineRunning whenever the state changes.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsEngineRunning))]
    private BypassEngineState _engineState;

    /// <summary>
    /// Placeholder shown until ApplyStats copies in the endpoint that the engine reports.
    /// </summary>
    [ObservableProperty]
    private string _proxyEndpoint = "127.0.0.1:10808";

    [ObservableProperty]
    private string _pacUrl = "http://127.0.0.1:10809/proxy.pac";

    [ObservableProperty]
    private bool _windowsProxyApplied;

    [ObservableProperty]
    private bool _hasProxyBackup;

    [ObservableProperty]
    private BypassCoverageMode _activeCoverageMode;

    /// <summary>
    /// The counter strings are rewritten by ApplyStats using N0 formatting in the current culture.
    /// </summary>
    [ObservableProperty]
    private string _dpiBypassedDisplay = "0";

    [ObservableProperty]
    private string _tunneledDisplay = "0";

    [ObservableProperty]
    private string _autoFallbacksDisplay = "0";

    [ObservableProperty]
    private string _selfHealedDisplay = "0";

    [ObservableProperty]
    private string _learnedCountDisplay = "0";

    /// <summary>
    /// Shows active tunnels and direct connections, separated by a slash.
    /// </summary>
    [ObservableProperty]
    private string _activeAndDirectDisplay = "0 / 0";

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private string _testDomainInput = "store.steampowered.com";

    [ObservableProperty]
    private bool _isTesting;

    [ObservableProperty]
    private BypassTestResult? _lastTestResult;

    [ObservableProperty]
    private string? _batchTestSummary;

    [ObservableProperty]
    private BypassCoverageMode _selectedCoverageMode;

    [ObservableProperty]
    private bool _enableSmartSelfHealing = true;

    [ObservableProperty]
    private bool _autoStartWithDnsEngine = true;

    [ObservableProperty]
    private bool _applyWindowsProxyAutomatically = true;

    [ObservableProperty]
    private bool _resolveTargetViaLocalDns = true;

    [ObservableProperty]
    private bool _fragmentHttpHostHeader = true;

    [ObservableProperty]
    private bool _autoFallbackToTunnelOnDpiFailure = true;

    [ObservableProperty]
    private WindowsProxyMode _selectedProxyMode;

    [ObservableProperty]
    private TlsFragmentationStrategy _selectedFragmentationStrategy;

    /// <summary>
    /// The numeric inputs are kept as text so the UI can hold anything typed. PersistSettingsAsync
    /// parses them and substitutes defaults when parsing fails.
    /// </summary>
    [ObservableProperty]
    private string _fragmentSizeText = "40";

    [ObservableProperty]
    private string _fragmentDelayText = "0";

    [ObservableProperty]
    private string _proxyPortText = "10808";

    [ObservableProperty]
    private string _pacPortText = "10809";

    [ObservableProperty]
    private bool _upstreamEnabled;

    /// <summary>
    /// Changing this property outside a load runs OnSelectedUpstreamKindChanged, which adjusts the
    /// host and port defaults.
    /// </summary>
    [ObservableProperty]
    private UpstreamTunnelKind _selectedUpstreamKind = UpstreamTunnelKind.CloudflareWarpLocal;

    [ObservableProperty]
    private string _upstreamHost = "127.0.0.1";

    [ObservableProperty]
    private string _upstreamPortText = "40000";

    [ObservableProperty]
    private string _upstreamUsername = string.Empty;

    [ObservableProperty]
    private string _upstreamPassword = string.Empty;

    [ObservableProperty]
    private string? _upstreamFeedback;

    [ObservableProperty]
    private string _newRuleName = string.Empty;

    [ObservableProperty]
    private string _newRulePattern = string.Empty;

    [ObservableProperty]
    private RoutingMatchKind _newRuleMatchKind = RoutingMatchKind.DomainSuffix;

    [ObservableProperty]
    private BypassMode _newRuleMode = BypassMode.DpiFragment;

    [ObservableProperty]
    private string _newExclusionInput = string.Empty;

    /// <summary>
    /// Enum value lists that bind to the selection controls.
    /// </summary>
    public IReadOnlyList<BypassCoverageMode> CoverageModes { get; } =
        Enum.GetValues<BypassCoverageMode>();

    public IReadOnlyList<WindowsProxyMode> ProxyModes { get; } =
        Enum.GetValues<WindowsProxyMode>();

    public IReadOnlyList<TlsFragmentationStrategy> FragmentationStrategies { get; } =
        Enum.GetValues<TlsFragmentationStrategy>();

    public IReadOnlyList<UpstreamTunnelKind> UpstreamKinds { get; } =
        Enum.GetValues<UpstreamTunnelKind>();

    public IReadOnlyList<BypassMode> BypassModes { get; } =
        Enum.GetValues<BypassMode>();

    public IReadOnlyList<RoutingMatchKind> MatchKinds { get; } =
        Enum.GetValues<RoutingMatchKind>();

    /// <summary>
    /// Cleared and rebuilt in full by RefreshRules after each rule change.
    /// </summary>
    public ObservableCollection<BypassRuleItemViewModel> Rules { get; } = new();

    public ObservableCollection<string> DirectExclusions { get; } = new();

    public ObservableCollection<LearnedHostEntry> LearnedHosts { get; } = new();

    /// <summary>
    /// Ordered newest first and capped at MaxUiEvents entries.
    /// </summary>
    public ObservableCollection<BypassConnectionEvent> RecentEvents { get; } = new();

    /// <summary>
    /// Loads settings and an engine snapshot at once, so the page has values before its first
    /// navigation. Engine events are not subscribed until OnNavigatedTo.
    /// </summary>
    public BypassViewModel(
        IBypassEngineService bypassEngine,
        IWindowsProxyManager windowsProxy,
        ISettingsService settings,
        IServiceClient? serviceClient = null)
        : base("Nav_Bypass", "Page_Bypass_Subtitle")
    {
        _bypassEngine = bypassEngine;
        _windowsProxy = windowsProxy;
        _settings = settings;
        _serviceClient = serviceClient;
        LoadFromSettingsAndEngine();
    }

    /// <summary>
    /// Degraded counts as running, so in that state the toggle command stops the engine rather than
    /// starting it.
    /// </summary>
    public bool IsEngineRunning =>
        EngineState is BypassEngineState.Running or BypassEngineState.Degraded;

    public override void OnNavigatedTo()
    {
        _bypassEngine.StateChanged += OnBypassStateChanged;
        _bypassEngine.ConnectionProcessed += OnConnectionProcessed;
        if (_serviceClient is not null)
        {
            // The handler is removed before it is added, so repeated navigation leaves only one
            // subscription on the service client.
            _serviceClient.StateChanged -= OnServiceClientStateChanged;
            _serviceClient.StateChanged += OnServiceClientStateChanged;
        }

        // Reloads settings, stats, rules and events, so changes made while the page was away
        // become visible.
        LoadFromSettingsAndEngine();
        StartServicePolling();
    }

    public override void OnNavigatedFrom()
    {
        // Polling stops before the handlers are detached, so no tick runs for a page that is
        // leaving.
        StopServicePolling();
        if (_serviceClient is not null)
            _serviceClient.StateChanged -= OnServiceClientStateChanged;

        _bypassEngine.StateChanged -= OnBypassStateChanged;
        _bypassEngine.ConnectionProcessed -= OnConnectionProcessed;
    }

    /// <summary>
    /// Runs the same cleanup as OnNavigatedFrom, so a page disposed without navigating away leaves
    /// no handlers on the engine or the service client.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopServicePolling();
            if (_serviceClient is not null)
                _serviceClient.StateChanged -= OnServiceClientStateChanged;

            _bypassEngine.StateChanged -= OnBypassStateChanged;
            _bypassEngine.ConnectionProcessed -= OnConnectionProcessed;
        }

        base.Dispose(disposing);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ToggleBypassEngineAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;

        // Stopping needs only StopAsync. Starting first saves the form, so the engine starts with
        // the values on screen.
        if (IsEngineRunning)
        {
            await _bypassEngine.StopAsync();
            StatusMessage = LocalizationManager.Instance["Bypass_Msg_Stopped"];
        }
        else
        {
            await PersistSettingsAsync();
            var (started, message) = await _bypassEngine.StartAsync();
            if (!started)
            {
                ErrorMessage = message;
            }
            else if (!string.IsNullOrWhiteSpace(message))
            {
                ErrorMessage = message;
            }
            else
            {
                StatusMessage = LocalizationManager.Instance["Bypass_Msg_Started"];
            }
        }

        // Stats are read right away on both paths, instead of waiting for the next StateChanged.
        ApplyStats(_bypassEngine.GetStats());
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RestoreWindowsProxyAsync()
    {
        ErrorMessage = null;
        var result = await _windowsProxy.RestoreOriginalProxyAsync();
        if (result.Success)
        {
            StatusMessage = LocalizationManager.Instance["Bypass_Msg_ProxyRestored"];
        }
        else
        {
            ErrorMessage = result.ErrorMessage;
        }

        ApplyStats(_bypassEngine.GetStats());
    }

    /// <summary>
    /// The domain comes from the command parameter. A null or blank parameter leaves the input
    /// unchanged.
    /// </summary>
    [RelayCommand]
    private void SelectPresetTestDomain(string? domain)
    {
        if (!string.IsNullOrWhiteSpace(domain))
            TestDomainInput = domain!;
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunDomainTestAsync()
    {
        // A blank domain returns before IsTesting is set, so the UI never enters the testing
        // state.
        if (string.IsNullOrWhiteSpace(TestDomainInput))
            return;

        IsTesting = true;
        ErrorMessage = null;
        try
        {
            var result = await _bypassEngine.TestDomainBypassAsync(TestDomainInput);
            LastTestResult = result;
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            // Reset in finally, so a thrown test does not leave the UI stuck in the testing state.
            IsTesting = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunBatchSiteTestAsync()
    {
        IsTesting = true;
        ErrorMessage = null;
        BatchTestSummary = null;

        try
        {
            // A fixed sample set. The summary reports how many of these passed out of
            // results.Count.
            var samples = new[]
            {
                "store.steampowered.com",
                "steamcommunity.com",
                "discord.com",
                "www.bbc.com",
                "github.com",
                "www.google.com"
            };

            var results = await _bypassEngine.TestMultipleDomainsAsync(samples);
            // A host counts as passed if any one of the direct, DPI or tunnel attempts succeeded.
            var passed = results.Count(r => r.DirectSucceeded || r.DpiBypassSucceeded || r.TunnelSucceeded);
            var lines = results.Select(r =>
            {
                // Takes the first successful path in the order direct, DPI, tunnel. For example, a
                // host whose direct attempt failed and whose DPI attempt took 85.3 ms becomes
                // "github.com (DPI 85.3ms)". The 0.# format drops a zero fraction, so 120.0 shows
                // as "120ms".
                var partLabel = r.DirectSucceeded ? $"Direct {r.DirectLatencyMs:0.#}ms"
                    : r.DpiBypassSucceeded ? $"DPI {r.DpiBypassLatencyMs:0.#}ms"
                    : r.TunnelSucceeded ? $"Tunnel {r.TunnelLatencyMs:0.#}ms"
                    : "ERR";
                return $"{r.Host} ({partLabel})";
            });
            BatchTestSummary = LocalizationManager.Instance.Format(
                "Bypass_Tester_BatchResult",
                passed,
                results.Count,
                string.Join(" · ", lines));
        }
        catch (Exception ex)
        {
            ErrorMessage = ex.Message;
        }
        finally
        {
            IsTesting = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task AddTestedDomainRuleAsync()
    {
        // Needs a previous single-domain test whose result carries a host.
        if (LastTestResult is null || string.IsNullOrWhiteSpace(LastTestResult.Host))
            return;

        // If the test recommended Direct, the rule uses DpiFragment instead; any other
        // recommendation is kept. The Id is left empty for SaveRuleAsync to handle.
        var rule = new BypassRule
        {
            Id = string.Empty,
            Name = LastTestResult.Host,
            Pattern = LastTestResult.Host,
            MatchKind = RoutingMatchKind.DomainSuffix,
            Mode = LastTestResult.RecommendedMode == BypassMode.Direct
                ? BypassMode.DpiFragment
                : LastTestResult.RecommendedMode,
            Category = "Custom",
            Enabled = true,
            IsBuiltIn = false
        };

        // The saved rule returned by the engine is discarded here, so the status message uses the
        // local rule's pattern.
        var (ok, _, message) = await _bypassEngine.SaveRuleAsync(rule);
        if (!ok)
        {
            ErrorMessage = message;
            return;
        }

        StatusMessage = LocalizationManager.Instance.Format("Bypass_Msg_RuleAdded", rule.Pattern);
        RefreshRules();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SaveAndApplySettingsAsync()
    {
        ErrorMessage = null;
        StatusMessage = null;
        // Settings are always written first. A running engine then restarts to apply them, while a
        // stopped engine only refreshes the system PAC.
        await PersistSettingsAsync();

        if (IsEngineRunning)
        {
            var (restarted, message) = await _bypassEngine.RestartAsync();
            if (!restarted)
            {
                ErrorMessage = message;
                // A failed restart returns before the success status and the stats refresh.
                return;
            }
        }
        else
        {
            await _bypassEngine.RefreshSystemPacAsync();
        }

        StatusMessage = LocalizationManager.Instance["Bypass_Msg_SettingsSaved"];
        ApplyStats(_bypassEngine.GetStats());
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task DetectWarpAsync()
    {
        UpstreamFeedback = null;
        // The detection message is shown whether or not WARP was found.
        var (detected, message) = await _bypassEngine.DetectCloudflareWarpAsync();
        UpstreamFeedback = message;
        if (detected)
        {
            // Setting the kind normally runs OnSelectedUpstreamKindChanged. The generated setter
            // skips that callback when the kind is already CloudflareWarpLocal, so the host and
            // port are still assigned explicitly below.
            SelectedUpstreamKind = UpstreamTunnelKind.CloudflareWarpLocal;
            UpstreamHost = "127.0.0.1";
            UpstreamPortText = "40000";
            UpstreamEnabled = true;
            // Detected values are saved at once, without waiting for Save and Apply.
            await PersistSettingsAsync();
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task TestUpstreamAsync()
    {
        UpstreamFeedback = null;
        // Saves first, so the tunnel test uses the host, port and credentials currently in the
        // form.
        await PersistSettingsAsync();
        var (_, _, message) = await _bypassEngine.TestUpstreamTunnelAsync();
        UpstreamFeedback = message;
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task AddCustomRuleAsync()
    {
        ErrorMessage = null;
        var rule = new BypassRule
        {
            Id = string.Empty,
            Name = string.IsNullOrWhiteSpace(NewRuleName) ? NewRulePattern : NewRuleName,
            Pattern = NewRulePattern,
            MatchKind = NewRuleMatchKind,
            Mode = NewRuleMode,
            Category = "Custom",
            Enabled = true,
            IsBuiltIn = false
        };

        var (added, created, message) = await _bypassEngine.SaveRuleAsync(rule);
        // The engine decides whether the rule is acceptable. On failure its message is shown and
        // the inputs stay as typed, so they can be edited and resubmitted.
        if (!added)
        {
            ErrorMessage = message;
            return;
        }

        NewRuleName = string.Empty;
        NewRulePattern = string.Empty;
        // Uses the rule returned by the engine rather than the locally built one.
        StatusMessage = LocalizationManager.Instance.Format("Bypass_Msg_RuleAdded", created.Pattern);
        RefreshRules();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task DeleteRuleAsync(BypassRuleItemViewModel? item)
    {
        // Built-in rules cannot be deleted from this page, and a null item does nothing.
        if (item is null || item.IsBuiltIn) return;

        await _bypassEngine.DeleteRuleAsync(item.Id);
        RefreshRules();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task EnableCategoryAsync(string? category)
    {
        if (string.IsNullOrWhiteSpace(category)) return;
        // Enables each rule whose category matches, ignoring case, with one engine call per rule.
        // The list is rebuilt once at the end.
        foreach (var rule in _bypassEngine.GetRules().Where(r =>
                     string.Equals(r.Category, category, StringComparison.OrdinalIgnoreCase)))
        {
            await _bypassEngine.SetRuleEnabledAsync(rule.Id, true);
        }

        RefreshRules();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ResetBuiltInRulesAsync()
    {
        await _bypassEngine.ResetBuiltInRulesAsync();
        StatusMessage = LocalizationManager.Instance["Bypass_Msg_RulesReset"];
        RefreshRules();
    }

    [RelayCommand]
    private void ClearEvents()
    {
        // Both the engine's buffer and the UI list are cleared, so a later reload from
        // GetRecentEvents does not bring the old events back.
        _bypassEngine.ClearRecentEvents();
        RecentEvents.Clear();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task AddDirectExclusionAsync()
    {
        ErrorMessage = null;
        // The raw input goes to the engine, which returns a message on rejection.
        var (added, message) = await _bypassEngine
            .AddDirectExclusionAsync(NewExclusionInput);
        if (!added)
        {
            ErrorMessage = message;
            return;
        }

        // The trimmed text is captured before the input is cleared, so the status shows what was
        // added.
        var trimmed = NewExclusionInput.Trim();
        NewExclusionInput = string.Empty;
        StatusMessage = LocalizationManager.Instance.Format("Bypass_Msg_ExclusionAdded", trimmed);
        RefreshExclusionsAndLearned();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RemoveDirectExclusionAsync(string? pattern)
    {
        if (string.IsNullOrWhiteSpace(pattern))
            return;

        await _bypassEngine.RemoveDirectExclusionAsync(pattern);
        StatusMessage = LocalizationManager.Instance.Format("Bypass_Msg_ExclusionRemoved", pattern);
        RefreshExclusionsAndLearned();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ExcludeHostFromActivityAsync(BypassConnectionEvent? entry)
    {
        if (entry is null || string.IsNullOrWhiteSpace(entry.Host))
            return;

        // Excludes the host taken from an activity row, reusing the same engine call as the manual
        // exclusion input.
        var (added, message) = await _bypassEngine
            .AddDirectExclusionAsync(entry.Host);
        if (!added)
        {
            ErrorMessage = message;
            return;
        }

        StatusMessage = LocalizationManager.Instance.Format(
            "Bypass_Msg_ExclusionAdded",
            entry.Host);
        RefreshExclusionsAndLearned();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task PinLearnedHostAsync(LearnedHostEntry? entry)
    {
        if (entry is null)
            return;

        // Promotes the learned host with its recorded strategy. Both lists are then rebuilt,
        // because promotion touches rules as well as learned hosts.
        var (promoted, message) = await _bypassEngine
            .PromoteLearnedHostAsync(entry.Host, entry.Strategy);
        if (!promoted)
        {
            ErrorMessage = message;
            return;
        }

        StatusMessage = LocalizationManager.Instance.Format("Bypass_Msg_Promoted", entry.Host);
        RefreshRules();
        RefreshExclusionsAndLearned();
    }

    [RelayCommand]
    private void ClearLearnedHosts()
    {
        // Clears the engine's learned hosts, then reloads the lists so the UI matches the engine.
        _bypassEngine.ClearLearnedHosts();
        StatusMessage = LocalizationManager.Instance["Bypass_Msg_LearnedCleared"];
        RefreshExclusionsAndLearned();
    }

    private async Task PersistSettingsAsync()
    {
        // Each field is parsed with the invariant culture and NumberStyles.Integer, which allows
        // surrounding whitespace and a leading sign, so " 443 " parses as 443. Text that does not
        // parse, such as "abc" for the proxy port, falls back to 10808 and the other defaults
        // shown.
        if (!int.TryParse(FragmentSizeText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fragSize))
            fragSize = 40;

        if (!int.TryParse(FragmentDelayText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var fragDelay))
            fragDelay = 0;

        if (!int.TryParse(ProxyPortText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var proxyPort))
            proxyPort = 10808;

        if (!int.TryParse(PacPortText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var pacPort))
            pacPort = 10809;

        if (!int.TryParse(UpstreamPortText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var upPort))
            upPort = 40000;

        // Parsing happens before UpdateAsync, so the update lambda only assigns values, and all
        // bypass fields are written in one update.
        await _settings.UpdateAsync(settings =>
        {
            settings.Bypass.CoverageMode = SelectedCoverageMode;
            settings.Bypass.EnableSmartSelfHealing = EnableSmartSelfHealing;
            settings.Bypass.AutoStartWithDnsEngine = AutoStartWithDnsEngine;
            settings.Bypass.ApplyWindowsProxyAutomatically = ApplyWindowsProxyAutomatically;
            settings.Bypass.ResolveTargetViaLocalDns = ResolveTargetViaLocalDns;
            settings.Bypass.FragmentHttpHostHeader = FragmentHttpHostHeader;
            settings.Bypass.AutoFallbackToTunnelOnDpiFailure = AutoFallbackToTunnelOnDpiFailure;
            settings.Bypass.WindowsProxyMode = SelectedProxyMode;
            settings.Bypass.FragmentationStrategy = SelectedFragmentationStrategy;
            settings.Bypass.FragmentSizeBytes = fragSize;
            settings.Bypass.FragmentDelayMs = fragDelay;
            settings.Bypass.ProxyPort = proxyPort;
            settings.Bypass.PacPort = pacPort;
            settings.Bypass.Upstream.Enabled = UpstreamEnabled;
            settings.Bypass.Upstream.Kind = SelectedUpstreamKind;
            settings.Bypass.Upstream.Host = UpstreamHost;
            settings.Bypass.Upstream.Port = upPort;
            settings.Bypass.Upstream.Username = UpstreamUsername;
            settings.Bypass.Upstream.Password = UpstreamPassword;
        });
    }

    private void LoadFromSettingsAndEngine()
    {
        // The flag is cleared in finally, so an exception while reading settings cannot leave kind
        // changes suppressed.
        _loading = true;
        try
        {
            var s = _settings.Current.Bypass;
            SelectedCoverageMode = s.CoverageMode;
            EnableSmartSelfHealing = s.EnableSmartSelfHealing;
            AutoStartWithDnsEngine = s.AutoStartWithDnsEngine;
            ApplyWindowsProxyAutomatically = s.ApplyWindowsProxyAutomatically;
            ResolveTargetViaLocalDns = s.ResolveTargetViaLocalDns;
            FragmentHttpHostHeader = s.FragmentHttpHostHeader;
            AutoFallbackToTunnelOnDpiFailure = s.AutoFallbackToTunnelOnDpiFailure;
            SelectedProxyMode = s.WindowsProxyMode;
            SelectedFragmentationStrategy = s.FragmentationStrategy;
            FragmentSizeText = s.FragmentSizeBytes.ToString(CultureInfo.InvariantCulture);
            FragmentDelayText = s.FragmentDelayMs.ToString(CultureInfo.InvariantCulture);
            ProxyPortText = s.ProxyPort.ToString(CultureInfo.InvariantCulture);
            PacPortText = s.PacPort.ToString(CultureInfo.InvariantCulture);
            UpstreamEnabled = s.Upstream.Enabled;
            SelectedUpstreamKind = s.Upstream.Kind;
            UpstreamHost = s.Upstream.Host;
            UpstreamPortText = s.Upstream.Port.ToString(CultureInfo.InvariantCulture);
            // Null credentials in settings are shown as empty text.
            UpstreamUsername = s.Upstream.Username ?? string.Empty;
            UpstreamPassword = s.Upstream.Password ?? string.Empty;
        }
        finally
        {
            _loading = false;
        }

        ApplyStats(_bypassEngine.GetStats());
        RefreshRules();
        RefreshExclusionsAndLearned();
        RecentEvents.Clear();
        // Reversed to newest first, which matches OnConnectionProcessed inserting new events at
        // index 0. Take then keeps the first MaxUiEvents entries of the reversed sequence.
        foreach (var evt in _bypassEngine.GetRecentEvents().Reverse().Take(MaxUiEvents))
        {
            RecentEvents.Add(evt);
        }
    }

    partial void OnSelectedUpstreamKindChanged(UpstreamTunnelKind value)
    {
        if (_loading)
            return;

        if (value == UpstreamTunnelKind.CloudflareWarpLocal)
        {
            UpstreamHost = "127.0.0.1";
            UpstreamPortText = "40000";
            return;
        }

        // Socks5 replaces only the WARP default port, so a user-entered port such as 9050 stays
        // and the host is kept.
        if (value == UpstreamTunnelKind.Socks5 && UpstreamPortText == "40000")
        {
            UpstreamPortText = "1080";
            return;
        }

        // The pattern binds as (UpstreamPortText is "40000" or "1080"), so either earlier default
        // changes to 8080 while a custom port stays.
        if (value == UpstreamTunnelKind.HttpConnect && UpstreamPortText is "40000" or "1080")
            UpstreamPortText = "8080";
    }

    private void RefreshRules()
    {
        Rules.Clear();
        foreach (var rule in _bypassEngine.GetRules())
        {
            // Each item receives callbacks for enabling and changing the mode. A mode change saves
            // a with-copy of the rule carrying the new mode and leaves the item's rule value
            // unchanged.
            Rules.Add(new BypassRuleItemViewModel(
                rule,
                (id, enabled) => _bypassEngine.SetRuleEnabledAsync(id, enabled),
                (r, mode) => _bypassEngine.SaveRuleAsync(r with { Mode = mode })));
        }
    }

    private void RefreshExclusionsAndLearned()
    {
        // Both collections are rebuilt in full from the engine, so removed entries disappear
        // without diffing.
        DirectExclusions.Clear();
        foreach (var pattern in _bypassEngine.GetDirectExclusions())
            DirectExclusions.Add(pattern);

        LearnedHosts.Clear();
        foreach (var learned in _bypassEngine.GetLearnedHosts())
            LearnedHosts.Add(learned);
    }

    private void ApplyStats(BypassRuntimeStats stats)
    {
        // Called directly on the UI thread or marshalled there by DispatchStatsToUi, because it
        // sets bound properties.
        EngineState = stats.State;
        ProxyEndpoint = stats.ProxyEndpoint;
        PacUrl = stats.PacUrl;
        WindowsProxyApplied = stats.WindowsProxyApplied;
        HasProxyBackup = stats.HasProxyBackup;
        ActiveCoverageMode = stats.CoverageMode;
        DpiBypassedDisplay = stats.DpiBypassedConnections.ToString("N0", CultureInfo.CurrentCulture);
        TunneledDisplay = stats.TunneledConnections.ToString("N0", CultureInfo.CurrentCulture);
        AutoFallbacksDisplay = stats.AutoFallbackCount.ToString("N0", CultureInfo.CurrentCulture);
        // Shows self-healed direct connections and escalated DPI connections, separated by a
        // slash.
        SelfHealedDisplay = $"{stats.SelfHealedDirectCount:N0} / {stats.EscalatedDpiCount:N0}";
        LearnedCountDisplay = stats.LearnedHostCount.ToString("N0", CultureInfo.CurrentCulture);
        ActiveAndDirectDisplay = $"{stats.ActiveTunnels} / {stats.DirectConnections:N0}";

        // ??= keeps an existing message, such as a failed start, rather than replacing it with
        // LastError. A running or degraded engine with no LastError clears the message. A stopped
        // engine with no error leaves it as it is.
        if (!string.IsNullOrWhiteSpace(stats.LastError))
            ErrorMessage ??= stats.LastError;
        else if (stats.State is BypassEngineState.Running or BypassEngineState.Degraded)
            ErrorMessage = null;
    }

    private void OnBypassStateChanged(object? sender, BypassRuntimeStats stats)
    {
        var now = Environment.TickCount64;
        // Pushes immediately when the state changes or at least 250 ms have passed; otherwise the
        // stats are held for a flush. For example, with updates at 0, 100 and 180 ms, the first is
        // shown, the second schedules a flush for about 350 ms, and the third overwrites it, so
        // the 180 ms stats appear at about 350 ms.
        if (stats.State != EngineState || now - Interlocked.Read(ref _lastStatsUiTick) >= 250)
        {
            Interlocked.Exchange(ref _lastStatsUiTick, now);
            // Clears any held stats, so an already scheduled flush finds nothing and cannot show
            // older values after these.
            _pendingStats = null;
            DispatchStatsToUi(stats);

            return;
        }

        _pendingStats = stats;
        // Only the caller that changes the flag from 0 to 1 starts a flush. Later arrivals just
        // replace _pendingStats.
        if (Interlocked.CompareExchange(ref _statsFlushScheduled, 1, 0) != 0)
            return;

        _ = FlushPendingStatsAsync();
    }

    private async Task FlushPendingStatsAsync()
    {
        // After ConfigureAwait(false), the code continues on a pool thread, which
        // DispatchStatsToUi handles by marshalling.
        await Task.Delay(250).ConfigureAwait(false);
        // The flag is reset before pending is read, so stats that arrive during this flush can
        // schedule another one.
        Interlocked.Exchange(ref _statsFlushScheduled, 0);
        var pending = _pendingStats;
        if (pending is not null)
        {
            Interlocked.Exchange(ref _lastStatsUiTick, Environment.TickCount64);
            _pendingStats = null;
            DispatchStatsToUi(pending);
        }
    }

    private void DispatchStatsToUi(BypassRuntimeStats stats)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        // When called off the UI thread, ApplyStats is queued without waiting. With no
        // Application, it runs directly on the calling thread.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ApplyStats(stats));
            return;
        }

        ApplyStats(stats);
    }

    public override void OnShellSuspended()
    {
        _isShellSuspended = true;
        StopServicePolling();
    }

    public override void OnShellResumed()
    {
        _isShellSuspended = false;
        // Connection events were dropped while suspended, so a full reload brings the page back up
        // to date before polling restarts.
        LoadFromSettingsAndEngine();
        StartServicePolling();
    }

    private void OnConnectionProcessed(object? sender, BypassConnectionEvent entry)
    {
        // Events received while suspended are not queued. The reload in OnShellResumed replaces
        // them.
        if (_isShellSuspended)
            return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() =>
            {
                // The marshalled path and the direct path below do the same work: insert at the
                // top, trim the oldest from the end, and reload the lists for three specific
                // actions.
                RecentEvents.Insert(0, entry);
                while (RecentEvents.Count > MaxUiEvents)
                    RecentEvents.RemoveAt(RecentEvents.Count - 1);

                // Only these three actions reload exclusions and learned hosts. Every other action
                // just adds a row.
                if (entry.Action is BypassActionKind.AutoFallbackTunnel
                    or BypassActionKind.SelfHealedDirect
                    or BypassActionKind.EscalatedDpi16B)
                {
                    RefreshExclusionsAndLearned();
                }
            });
            return;
        }

        RecentEvents.Insert(0, entry);
        while (RecentEvents.Count > MaxUiEvents)
            RecentEvents.RemoveAt(RecentEvents.Count - 1);

        if (entry.Action is BypassActionKind.AutoFallbackTunnel
            or BypassActionKind.SelfHealedDirect
            or BypassActionKind.EscalatedDpi16B)
        {
            RefreshExclusionsAndLearned();
        }
    }

    private void OnServiceClientStateChanged(object? sender, EventArgs e)
    {
        // Runs on the UI thread. It starts polling only while connected and not suspended, and
        // otherwise stops it.
        void Sync()
        {
            if (!_isShellSuspended && _serviceClient?.ConnectionState == ServiceConnectionState.Connected)
            {
                StartServicePolling();
                return;
            }

            StopServicePolling();
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
            dispatcher.BeginInvoke(Sync);
        else
            Sync();
    }

    private void StartServicePolling()
    {
        // Returns if the shell is suspended, the timer is already running, or the client is
        // missing or not connected.
        if (_isShellSuspended
            || _servicePollTimer?.IsEnabled == true
            || _serviceClient?.ConnectionState != ServiceConnectionState.Connected)
        {
            return;
        }

        // Polls once immediately, so data appears without waiting for the first 2-second tick.
        _ = PollServiceStateAsync();
        if (_servicePollTimer is null)
        {
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                // If there is no application dispatcher, no timer is created, and only the single
                // immediate poll runs.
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
            // The Tick handler is unhooked before the timer reference is dropped, so a stopped
            // timer can no longer call back into this view model.
            _servicePollTimer.Tick -= OnServicePollTick;
            _servicePollTimer = null;
        }
    }

    private void OnServicePollTick(object? sender, EventArgs e)
        => _ = PollServiceStateAsync();

    private async Task PollServiceStateAsync()
    {
        if (_isShellSuspended || _isServicePollInFlight || _serviceClient?.ConnectionState != ServiceConnectionState.Connected)
            return;

        _isServicePollInFlight = true;
        try
        {
            // Only the hybrid engine proxy is refreshed from the service. Any other engine is read
            // as it is.
            if (_bypassEngine is HybridBypassEngineProxy hybrid)
                await hybrid.RefreshFromServiceAsync(true).ConfigureAwait(false);

            List<LearnedHostEntry>? serviceLearned = null;
            var learnedResponse = await _serviceClient.SendAsync(
                new IpcRequest(IpcRequestKind.GetLearnedHosts)).ConfigureAwait(false);
            // Learned hosts arrive as JSON in Message. A failed response or a null message leaves
            // serviceLearned null, so the current list is kept.
            if (learnedResponse is { Success: true, Message: not null })
            {
                try
                {
                    serviceLearned = JsonSerializer.Deserialize<List<LearnedHostEntry>>(
                        learnedResponse.Message, SettingsJson.Options);
                }
                catch
                {
                    // Keep existing learned hosts if payload is malformed.
                }
            }

            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null && !dispatcher.CheckAccess())
            {
                // The snapshot is applied through an awaited InvokeAsync, so
                // _isServicePollInFlight stays set until the UI has been updated.
                await dispatcher.InvokeAsync(() => ApplyServiceSnapshot(serviceLearned));
                return;
            }

            ApplyServiceSnapshot(serviceLearned);
        }
        catch (Exception ex) when (ex is OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            // Service may be stopping; ignore this poll tick.
        }
        finally
        {
            _isServicePollInFlight = false;
        }
    }

    /// <summary>
    /// Replaces RecentEvents with the engine's list on every poll, so rows inserted live between
    /// polls give way to that list. A null learned list leaves LearnedHosts unchanged.
    /// </summary>
    private void ApplyServiceSnapshot(List<LearnedHostEntry>? serviceLearned)
    {
        ApplyStats(_bypassEngine.GetStats());
        RecentEvents.Clear();
        foreach (var evt in _bypassEngine.GetRecentEvents().Reverse().Take(MaxUiEvents))
        {
            RecentEvents.Add(evt);
        }

        if (serviceLearned is not null)
        {
            LearnedHosts.Clear();
            foreach (var learned in serviceLearned)
                LearnedHosts.Add(learned);
        }
    }
}
