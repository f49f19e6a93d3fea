/*
 * Backs the DNS manager page. It loads the DNS and resilience settings into bindable properties,
 * mirrors the DNS engine's runtime stats into display properties, and exposes commands that start,
 * stop, restart, probe or reconfigure the engine, restore the original adapter DNS, and install or
 * update DnsCrypt. Most commands share one shape: set IsBusy, clear the info message, await an
 * engine, settings or service call, then call ApplyStatsAfterCommand so the view shows fresh stats
 * with the command's own error on top. Stats also arrive through the engine's StateChanged event,
 * which is subscribed only while the page is shown and is marshalled to the UI dispatcher. Edits
 * to toggles and pickers are saved through change hooks, which the _loading flag silences while
 * the code itself assigns those properties.
 */
using System.Threading;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarleDex.App.Localization;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;
using GarleDex.DNS.DnsCrypt;
using GarleDex.DNS.Proxy;

namespace GarleDex.App.ViewModels;

public sealed partial class DnsManagerViewModel : PageViewModel
{
    private readonly IDnsEngine _dnsEngine;
    private readonly IDnsCryptProxyManager _dnsCrypt;
    private readonly IWindowsDnsManager _windowsDns;
    private readonly ISettingsService _settings;
    /// <summary>
    /// Optional. When this is null, resolver lookups and the Resolvers list fall back to the static
    /// BuiltInResolvers set.
    /// </summary>
    private readonly IResolverLibraryService? _resolverLibrary;
    /// <summary>
    /// Optional. When this is absent or not connected, the restore and DnsCrypt install commands
    /// run their local fallbacks instead of sending an IPC request.
    /// </summary>
    private readonly IServiceClient? _serviceClient;
    private readonly SynchronizationContext? _ui;
    /// <summary>
    /// While true, the On*Changed hooks at the end of the class do nothing. This lets the code set
    /// bound properties to mirror saved settings or a completed switch without writing settings
    /// again or starting a second resolver switch.
    /// </summary>
    private bool _loading;

    /// <summary>
    /// Changing the state also raises change notifications for IsUnencryptedDnsActive, and through
    /// the OnEngineStateChanged hook for IsEngineRunning, because both are computed from this
    /// field.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUnencryptedDnsActive))]
    private DnsEngineState _engineState = DnsEngineState.Stopped;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsUnencryptedDnsActive))]
    private DnsProtocol _activeProtocol;

    [ObservableProperty]
    private DnsResolverEndpoint _selectedResolver = null!;

    /// <summary>
    /// Lists every FailoverPolicy enum value so a picker can offer all of them.
    /// </summary>
    public IReadOnlyList<FailoverPolicy> FailoverPolicies { get; } =
        Enum.GetValues<FailoverPolicy>();

    [ObservableProperty] private string _listenAddress = "127.0.0.1";
    [ObservableProperty] private string _listenPortText = "53";
    [ObservableProperty] private bool _enableIpv6;
    [ObservableProperty] private bool _configureWindowsAdapter;
    [ObservableProperty] private bool _autoAdaptNetworkChanges = true;
    [ObservableProperty] private bool _autoDeferToVpn = true;
    [ObservableProperty] private bool _blockFirefoxDohCanary = true;
    [ObservableProperty] private bool _canFixAdapterDns;
    [ObservableProperty] private bool _canPauseCaptivePortal;
    [ObservableProperty] private bool _isCaptivePortalPaused;
    [ObservableProperty] private bool _enableAutoFailover = true;
    [ObservableProperty] private FailoverPolicy _selectedFailoverPolicy;

    [ObservableProperty] private long _totalQueries;
    [ObservableProperty] private long _successfulQueries;
    [ObservableProperty] private long _failedQueries;
    /// <summary>
    /// Display copies of the engine stats. They are overwritten as a group by ApplyStats, so values
    /// set elsewhere last only until the next stats update.
    /// </summary>
    [ObservableProperty] private string _listenEndpoint = "127.0.0.1:53";
    [ObservableProperty] private string? _lastLatencyText = "—";
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _infoMessage;
    [ObservableProperty] private string? _trafficWarningBanner;
    [ObservableProperty] private bool _isNonStandardPort;
    [ObservableProperty] private string? _suggestedLoopbackIp;
    [ObservableProperty] private string? _conflictingServiceName;
    [ObservableProperty] private PortConflictInfo? _portConflict;
    [ObservableProperty] private bool _hasAdapterBackup;
    [ObservableProperty] private bool _isDnsCryptInstalled;
    [ObservableProperty] private string _dnsCryptVersion = "—";
    [ObservableProperty] private bool _isBusy;

    public DnsManagerViewModel(
        IDnsEngine dnsEngine,
        IDnsCryptProxyManager dnsCrypt,
        IWindowsDnsManager windowsDns,
        ISettingsService settings,
        IResolverLibraryService? resolverLibrary = null,
        IServiceClient? serviceClient = null)
        : base("Nav_DnsManager", "Page_DnsManager_Subtitle")
    {
        _dnsEngine = dnsEngine;
        _dnsCrypt = dnsCrypt;
        _windowsDns = windowsDns;
        _settings = settings;
        _resolverLibrary = resolverLibrary;
        _serviceClient = serviceClient;
        _ui = SynchronizationContext.Current;

        // The constructor assigns backing fields directly. The generated setters and change hooks
        // do not run here, so loading the saved values neither writes settings nor triggers a
        // resolver switch.
        var dns = settings.Current.Dns;
        _loading = true;
        _selectedResolver = _resolverLibrary is not null
            ? _resolverLibrary.GetByIdOrDefault(dns.ActiveResolverId)
            : BuiltInResolvers.GetByIdOrDefault(dns.ActiveResolverId);
        _listenAddress = dns.ListenAddress;
        _listenPortText = dns.ListenPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        _enableIpv6 = dns.EnableIpv6;
        _configureWindowsAdapter = dns.ConfigureWindowsAdapter;
        _autoAdaptNetworkChanges = dns.AutoAdaptNetworkChanges;
        _autoDeferToVpn = dns.AutoDeferToVpn;
        _blockFirefoxDohCanary = dns.BlockFirefoxDohCanary;
        _enableAutoFailover = settings.Current.Resilience.EnableAutoFailover;
        _selectedFailoverPolicy = settings.Current.Resilience.Policy;
        _loading = false;

        DnsCryptPath = dnsCrypt.ExecutablePath;
        // Seeds the display properties from the engine's current stats so the page has values
        // before the first StateChanged event arrives.
        ApplyStats(dnsEngine.GetStats());
    }

    public IReadOnlyList<DnsResolverEndpoint> Resolvers =>
        _resolverLibrary is not null ? _resolverLibrary.GetEnabled() : BuiltInResolvers.All;

    public string DnsCryptPath { get; }

    /// <summary>
    /// Degraded counts as running. Toggle therefore stops a degraded engine rather than starting
    /// it, and ApplyProxySettingsAsync restarts it.
    /// </summary>
    public bool IsEngineRunning => EngineState is DnsEngineState.Running or DnsEngineState.Degraded;
    /// <summary>
    /// True only when the engine is running or degraded and serving plain UDP/TCP DNS. For example,
    /// Running with UdpTcp gives true, and Stopped with UdpTcp gives false.
    /// </summary>
    public bool IsUnencryptedDnsActive => IsEngineRunning && ActiveProtocol == DnsProtocol.UdpTcp;

    public override void OnNavigatedTo()
    {
        // Subscribes only while the page is shown; OnNavigatedFrom and Dispose remove the handler.
        // Removing a handler that is not attached is a no-op for C# events, so calling both is
        // harmless.
        _dnsEngine.StateChanged += OnEngineStateChanged;
        ApplyStats(_dnsEngine.GetStats());
        // Started without awaiting, so navigation is not held up while the installed DnsCrypt
        // version is detected.
        _ = RefreshDnsCryptVersionAsync();
    }

    public override void OnNavigatedFrom()
    {
        _dnsEngine.StateChanged -= OnEngineStateChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _dnsEngine.StateChanged -= OnEngineStateChanged;
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// With AllowConcurrentExecutions set to false, the toolkit command cannot run again while a
    /// previous run is still in progress.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ToggleEngineAsync()
    {
        IsBusy = true;
        InfoMessage = null;
        // Holds this command's own failure text. ApplyStatsAfterCommand shows it after the engine
        // stats are reapplied, so it is not overwritten by the engine's last error.
        string? commandError = null;
        try
        {
            if (IsEngineRunning)
            {
                await _dnsEngine.StopAsync();
            }
            else
            {
                // On a successful start, a resolver probe is launched without awaiting. Its result
                // reaches the view later through the engine's stats.
                var (ok, error) = await _dnsEngine.StartAsync();
                if (!ok)
                {
                    commandError = error;
                }
                else
                {
                    _ = _dnsEngine.ProbeActiveResolverAsync();
                }
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException or OperationCanceledException)
        {
            commandError = ex.Message;
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RestartEngineAsync()
    {
        IsBusy = true;
        InfoMessage = null;
        string? commandError = null;
        try
        {
            var (ok, error) = await _dnsEngine.RestartAsync();
            if (!ok)
            {
                commandError = error;
            }
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task TestLocalProxyAsync()
    {
        IsBusy = true;
        InfoMessage = null;
        string? commandError = null;
        try
        {
            // The middle tuple element is discarded. On success the engine's message is shown as
            // info; on failure it becomes the command error.
            var (success, _, message) = await _dnsEngine.TestLocalProxyAsync();
            if (success)
            {
                ErrorMessage = null;
                InfoMessage = message;
            }
            else
            {
                commandError = message;
            }
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SwitchToPort53Async()
    {
        // Sets the port text and reuses the apply command's method directly. The validation,
        // settings write and conditional restart all happen there.
        ListenPortText = "53";
        await ApplyProxySettingsAsync();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SwitchToEncryptedDnsAsync()
    {
        IsBusy = true;
        InfoMessage = null;
        ErrorMessage = null;
        string? commandError = null;
        try
        {
            var (success, message) = await _dnsEngine.SwitchResolverAsync("cloudflare-doh");
            if (success)
            {
                // Sets the selection with _loading on, so OnSelectedResolverChanged does not call
                // SwitchResolverAsync a second time for the switch that just succeeded.
                _loading = true;
                SelectedResolver = _resolverLibrary is not null
                    ? _resolverLibrary.GetByIdOrDefault("cloudflare-doh")
                    : BuiltInResolvers.GetByIdOrDefault("cloudflare-doh");
                _loading = false;
                InfoMessage = LocalizationManager.Instance["DnsWarn_SwitchedToEncrypted"];
                _ = _dnsEngine.ProbeActiveResolverAsync();
            }
            else
            {
                commandError = message;
            }
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task UseAlternateLoopbackPort53Async()
    {
        // Prefers the property filled from the stats' own suggestion, and falls back to the one
        // inside the port conflict. If neither is present, the command returns before touching
        // IsBusy.
        var targetIp = SuggestedLoopbackIp ?? PortConflict?.SuggestedLoopbackIp;
        if (string.IsNullOrWhiteSpace(targetIp))
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        InfoMessage = null;
        string? commandError = null;

        try
        {
            // Saves the new listen settings first, then mirrors them into the bound properties
            // with _loading set. This way OnConfigureWindowsAdapterChanged does not issue a second
            // settings write for the same value.
            await _settings.UpdateAsync(s =>
            {
                s.Dns.ListenAddress = targetIp;
                s.Dns.ListenPort = 53;
                s.Dns.EnableIpv6 = false;
                s.Dns.ConfigureWindowsAdapter = true;
            });

            _loading = true;
            ListenAddress = targetIp;
            ListenPortText = "53";
            EnableIpv6 = false;
            ConfigureWindowsAdapter = true;
            _loading = false;

            // The engine is restarted whether or not it was running, so the new loopback address
            // takes effect immediately.
            var (ok, error) = await _dnsEngine.RestartAsync();
            if (ok)
            {
                _ = _dnsEngine.ProbeActiveResolverAsync();
                InfoMessage = LocalizationManager.Instance.Format("TrafficFix_AlternateLoopbackSuccess", targetIp);
            }
            else
            {
                commandError = error;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            // Resets the flag in case the throw happened while it was set, so the change hooks are
            // not left disabled.
            _loading = false;
            commandError = ex.Message;
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task StopConflictingServiceAndUsePort53Async()
    {
        // Uses the same lookup order as the alternate-loopback command: the stats-level service
        // name first, then the one carried by the port conflict.
        var svcName = ConflictingServiceName ?? PortConflict?.ConflictingServiceName;
        if (string.IsNullOrWhiteSpace(svcName))
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = null;
        InfoMessage = null;
        string? commandError = null;

        try
        {
            var (stopped, stopError) = await PortConflictDetector.StopConflictingServiceAsync(svcName);
            if (!stopped)
            {
                commandError = stopError;
                // Returning inside try still runs finally, so the stop error is shown through
                // ApplyStatsAfterCommand and IsBusy is cleared.
                return;
            }

            await _settings.UpdateAsync(s =>
            {
                s.Dns.ListenAddress = "127.0.0.1";
                s.Dns.ListenPort = 53;
                s.Dns.ConfigureWindowsAdapter = true;
            });

            _loading = true;
            ListenAddress = "127.0.0.1";
            ListenPortText = "53";
            _loading = false;

            var (ok, error) = await _dnsEngine.RestartAsync();
            if (ok)
            {
                _ = _dnsEngine.ProbeActiveResolverAsync();
                InfoMessage = LocalizationManager.Instance.Format("TrafficFix_ServiceStoppedSuccess", svcName);
            }
            else
            {
                commandError = error;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            _loading = false;
            commandError = ex.Message;
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ProbeResolverAsync()
    {
        IsBusy = true;
        InfoMessage = null;
        string? commandError = null;
        try
        {
            var result = await _dnsEngine.ProbeActiveResolverAsync();
            if (result.Success)
            {
                ErrorMessage = null;
                // Rounds the latency to one decimal place for the message; for example, 23.46 ms
                // is shown as 23.5.
                InfoMessage = LocalizationManager.Instance.Format("DnsMgr_ProbeSuccess", SelectedResolver.Name, Math.Round(result.LatencyMs, 1));
            }
            else
            {
                commandError = result.Error;
            }
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ApplyProxySettingsAsync()
    {
        // An invalid port text sets only a validation error and returns. IsBusy is never set and
        // nothing is saved.
        if (!PortValues.TryParsePort(ListenPortText, out var port))
        {
            ErrorMessage = LocalizationManager.Instance["Validation_Port"];
            return;
        }

        IsBusy = true;
        InfoMessage = null;
        string? commandError = null;
        try
        {
            // The lambda reads ListenAddress and EnableIpv6 when the settings service runs it. The
            // address is trimmed, so stray spaces from the text box are not saved.
            await _settings.UpdateAsync(s =>
            {
                s.Dns.ListenAddress = ListenAddress.Trim();
                s.Dns.ListenPort = port;
                s.Dns.EnableIpv6 = EnableIpv6;
            });

            // A stopped engine is not started here. The saved values take effect on its next
            // start.
            if (IsEngineRunning)
            {
                var (ok, error) = await _dnsEngine.RestartAsync();
                if (!ok)
                {
                    commandError = error;
                }
            }
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task UseSuggestedPortAsync()
    {
        var conflict = PortConflict;
        // A suggested port of zero or less is treated as no suggestion, and the command does
        // nothing.
        if (conflict is null || conflict.SuggestedPort <= 0)
        {
            return;
        }

        ListenPortText = conflict.SuggestedPort.ToString(System.Globalization.CultureInfo.InvariantCulture);
        await ApplyProxySettingsAsync();

        // Starts the engine when it is still stopped after applying the port. If the apply step
        // restarted an engine that was already running, this is skipped.
        if (!IsEngineRunning)
        {
            await ToggleEngineAsync();
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task EmergencyRestoreDnsAsync()
    {
        IsBusy = true;
        string? commandError = null;
        try
        {
            // The IPC path is tried only when the service client exists and reports Connected.
            // Since the null-forgiving call below runs only in that case, it is never reached with
            // a null client.
            var serviceAvailable = _serviceClient?.ConnectionState == ServiceConnectionState.Connected;
            if (serviceAvailable)
            {
                var ipcResponse = await _serviceClient!.SendAsync(new IpcRequest(IpcRequestKind.RestoreOriginalDns));
                // A null response or an unsuccessful one falls through to the local restore below.
                // Only a confirmed success returns early, and finally still refreshes the stats.
                if (ipcResponse?.Success == true)
                {
                    ErrorMessage = null;
                    InfoMessage = LocalizationManager.Instance["DnsMgr_RestoreSuccess"];
                    return;
                }
            }

            // Restores locally for the adapter saved as the DNS target in settings.
            var adapterId = _settings.Current.Dns.TargetAdapterId;
            var restoreResult = await _windowsDns.RestoreOriginalDnsAsync(adapterId);
            if (restoreResult.Success)
            {
                ErrorMessage = null;
                InfoMessage = LocalizationManager.Instance["DnsMgr_RestoreSuccess"];
            }
            else
            {
                commandError = restoreResult.ErrorMessage;
            }
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task PauseForCaptivePortalAsync()
    {
        IsBusy = true;
        InfoMessage = null;
        string? commandError = null;
        try
        {
            // Asks the engine to pause for a fixed five minutes. The resulting paused state comes
            // back through IsCaptivePortalPaused in the stats.
            var (ok, message) = await _dnsEngine.PauseForCaptivePortalAsync(TimeSpan.FromMinutes(5));
            if (ok)
            {
                ErrorMessage = null;
                InfoMessage = LocalizationManager.Instance["TrafficWarn_CaptivePortal"];
            }
            else
            {
                commandError = message;
            }
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ResumeFromCaptivePortalAsync()
    {
        IsBusy = true;
        InfoMessage = null;
        string? commandError = null;
        try
        {
            var (ok, message) = await _dnsEngine.ResumeFromCaptivePortalAsync();
            if (ok)
            {
                ErrorMessage = null;
                InfoMessage = LocalizationManager.Instance["Dns_ResumeCaptivePortal"];
            }
            else
            {
                commandError = message;
            }
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task InstallOrUpdateDnsCryptAsync()
    {
        IsBusy = true;
        InfoMessage = null;
        // This command writes ErrorMessage directly and does not call ApplyStatsAfterCommand, so
        // the engine stats are not reapplied here.
        try
        {
            var serviceAvailable = _serviceClient?.ConnectionState == ServiceConnectionState.Connected;
            if (serviceAvailable)
            {
                var ipcResponse = await _serviceClient!.SendAsync(new IpcRequest(IpcRequestKind.InstallOrUpdateDnsCrypt));
                // A null IPC response falls through to the local installer. Any non-null response,
                // success or failure, ends the command after the version is refreshed.
                if (ipcResponse is not null)
                {
                    if (ipcResponse.Success)
                    {
                        ErrorMessage = null;
                        // Shows the service's message as the version, or "latest" when the service
                        // returned no message.
                        InfoMessage = LocalizationManager.Instance.Format("DnsMgr_DnsCryptInstalled", ipcResponse.Message ?? "latest");
                    }
                    else
                    {
                        ErrorMessage = ipcResponse.Message;
                    }
                    await RefreshDnsCryptVersionAsync();
                    return;
                }
            }

            var (ok, version, error) = await _dnsCrypt.InstallOrUpdateAsync();
            if (ok)
            {
                ErrorMessage = null;
                InfoMessage = LocalizationManager.Instance.Format("DnsMgr_DnsCryptInstalled", version ?? "latest");
            }
            else
            {
                ErrorMessage = error;
            }

            await RefreshDnsCryptVersionAsync();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ApplyWindowsAdapterDnsNowAsync()
    {
        IsBusy = true;
        InfoMessage = null;
        ErrorMessage = null;
        string? commandError = null;
        try
        {
            // Turns on adapter configuration first if it is off, saving the setting and mirroring
            // it under _loading to avoid a duplicate write from the change hook.
            if (!_settings.Current.Dns.ConfigureWindowsAdapter)
            {
                await _settings.UpdateAsync(s => s.Dns.ConfigureWindowsAdapter = true);
                _loading = true;
                ConfigureWindowsAdapter = true;
                _loading = false;
            }

            var (ok, error) = await _dnsEngine.RestartAsync();
            if (ok)
            {
                _ = _dnsEngine.ProbeActiveResolverAsync();
                // Reads the listen endpoint from fresh stats after the restart, so the message
                // names the address the engine is actually using.
                var listenIp = DashboardViewModel.ExtractListenIp(_dnsEngine.GetStats().ListenEndpoint);
                InfoMessage = LocalizationManager.Instance.Format("TrafficFix_ApplyAdapterDnsSuccess", listenIp);
            }
            else
            {
                commandError = error;
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException or OperationCanceledException)
        {
            _loading = false;
            commandError = ex.Message;
        }
        finally
        {
            ApplyStatsAfterCommand(commandError);
            IsBusy = false;
        }
    }

    /// <summary>
    /// Generated hook for the EngineState property, separate from the event handler of the same
    /// name below. It keeps IsEngineRunning in step with EngineState.
    /// </summary>
    partial void OnEngineStateChanged(DnsEngineState value) =>
        OnPropertyChanged(nameof(IsEngineRunning));

    /// <summary>
    /// Reapplies the engine's stats, then shows the command's own failure, if any, over the
    /// engine's last error that ApplyStats wrote.
    /// </summary>
    private void ApplyStatsAfterCommand(string? commandError)
    {
        ApplyStats(_dnsEngine.GetStats());
        if (!string.IsNullOrWhiteSpace(commandError))
        {
            ErrorMessage = commandError;
        }
    }

    /// <summary>
    /// Copies one stats snapshot into every display property. It can be called from the
    /// constructor, navigation, the command paths, or the engine's StateChanged event after it is
    /// moved onto the UI thread.
    /// </summary>
    internal void ApplyStats(DnsEngineRuntimeStats stats)
    {
        EngineState = stats.State;
        ActiveProtocol = stats.ActiveProtocol;
        ListenEndpoint = stats.ListenEndpoint;
        TotalQueries = stats.TotalQueries;
        SuccessfulQueries = stats.SuccessfulQueries;
        FailedQueries = stats.FailedQueries;
        // Formats the latency with the invariant culture and at most one decimal; for example,
        // 12.34 gives "12.3 ms", 12 gives "12 ms", and a missing value gives a dash.
        LastLatencyText = stats.LastLatencyMs is { } ms
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{ms:0.#} ms")
            : "—";
        IsNonStandardPort = stats.TrafficStatus == SystemTrafficStatus.NonStandardPort;
        SuggestedLoopbackIp = stats.SuggestedLoopbackIp ?? stats.PortConflict?.SuggestedLoopbackIp;
        ConflictingServiceName = stats.Port53ServiceName ?? stats.PortConflict?.ConflictingServiceName;
        IsCaptivePortalPaused = stats.IsCaptivePortalPaused;
        CanFixAdapterDns = stats.TrafficStatus == SystemTrafficStatus.AdapterNotConfigured;
        // Offered only while a captive portal is detected and not already paused, so the pause and
        // resume actions are never both enabled from this flag.
        CanPauseCaptivePortal = stats.TrafficStatus == SystemTrafficStatus.CaptivePortalDetected && !stats.IsCaptivePortalPaused;
        TrafficWarningBanner = DashboardViewModel.FormatTrafficWarning(stats);
        PortConflict = stats.PortConflict;
        // While a port conflict exists, the engine's last error is hidden and the conflict
        // properties take its place. ApplyStatsAfterCommand can still set a command error on top
        // afterwards.
        ErrorMessage = stats.PortConflict is null ? stats.LastError : null;
        HasAdapterBackup = stats.HasAdapterBackup;
        IsDnsCryptInstalled = _dnsCrypt.IsInstalled;
        // Overwrites the version only when the stats carry one. Otherwise, the value from
        // RefreshDnsCryptVersionAsync stays in place.
        if (stats.DnsCryptVersion is not null)
        {
            DnsCryptVersion = stats.DnsCryptVersion;
        }
    }

    /// <summary>
    /// Called from the resolver selection hook. After the switch, it refreshes stats and then shows
    /// the switch error, if any, over the stats' error.
    /// </summary>
    private async Task SwitchResolverInternalAsync(string resolverId)
    {
        var (ok, message) = await _dnsEngine.SwitchResolverAsync(resolverId);
        ApplyStats(_dnsEngine.GetStats());
        if (!ok)
        {
            ErrorMessage = message;
        }
    }

    private async Task RefreshDnsCryptVersionAsync()
    {
        var version = await _dnsCrypt.DetectInstalledVersionAsync();
        IsDnsCryptInstalled = _dnsCrypt.IsInstalled;
        // Shows the localized not-available text when no installed version is detected.
        DnsCryptVersion = version ?? LocalizationManager.Instance["Common_NotAvailable"];
    }

    private void OnEngineStateChanged(object? sender, DnsEngineRuntimeStats stats)
    {
        // The engine may raise the event off the UI thread. In that case the snapshot is queued to
        // the dispatcher. With no application dispatcher, or when already on the UI thread, it is
        // applied directly.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ApplyStats(stats));
            return;
        }

        ApplyStats(stats);
    }

    partial void OnSelectedResolverChanged(DnsResolverEndpoint value)
    {
        // Skips selections made by the code under _loading, and null values, so only a real user
        // choice starts a switch.
        if (_loading || value is null)
        {
            return;
        }

        // Fire-and-forget. The command lock and IsBusy are not used here, so a switch can overlap
        // a running command.
        _ = SwitchResolverInternalAsync(value.Id);
    }

    partial void OnConfigureWindowsAdapterChanged(bool value)
    {
        if (!_loading)
        {
            // Saves the new value without awaiting it; the toggle does not reconfigure the adapter
            // until the engine restarts.
            _ = _settings.UpdateAsync(s => s.Dns.ConfigureWindowsAdapter = value);
        }
    }

    partial void OnAutoAdaptNetworkChangesChanged(bool value)
    {
        if (!_loading)
        {
            // Saves only when the user changed the value, not while _loading is set.
            _ = _settings.UpdateAsync(s => s.Dns.AutoAdaptNetworkChanges = value);
        }
    }

    partial void OnAutoDeferToVpnChanged(bool value)
    {
        if (!_loading)
        {
            // Same fire-and-forget save into the DNS settings section as the other toggles.
            _ = _settings.UpdateAsync(s => s.Dns.AutoDeferToVpn = value);
        }
    }

    partial void OnBlockFirefoxDohCanaryChanged(bool value)
    {
        if (!_loading)
        {
            // Saves the user's choice without awaiting; failures from the settings service are not
            // observed here.
            _ = _settings.UpdateAsync(s => s.Dns.BlockFirefoxDohCanary = value);
        }
    }

    partial void OnEnableAutoFailoverChanged(bool value)
    {
        if (!_loading)
        {
            // Writes to the resilience section of the settings, not to the DNS section.
            _ = _settings.UpdateAsync(s => s.Resilience.EnableAutoFailover = value);
        }
    }

    partial void OnSelectedFailoverPolicyChanged(FailoverPolicy value)
    {
        if (!_loading)
        {
            // Saves the chosen failover policy only when the user picks it, not while the
            // constructor loads it.
            _ = _settings.UpdateAsync(s => s.Resilience.Policy = value);
        }
    }
}
