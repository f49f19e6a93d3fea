/*
 * Drives the main window shell. It holds the sidebar and footer navigation items, swaps the
 * current page view model as selections change, and mirrors DNS, bypass, firewall and threat state
 * into a status strip. Navigation from the sidebar, footer, strip, command palette and navigation
 * service all ends in Navigate, which keeps one CurrentPage alive and disposes the one it
 * replaces. Engine events and a three-second timer refresh the strip, and events raised off the UI
 * thread are moved onto the WPF dispatcher. SetInteractive pauses polling and page work while the
 * window is hidden, and StopTimers detaches handlers and retires the last page at shutdown.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarleDex.App.Localization;
using GarleDex.App.Services;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// The first three services and the logger are required. Every use of the nullable services
    /// below is guarded, so a missing service only turns its feature off.
    /// </summary>
    private readonly IPageFactory _pageFactory;
    private readonly ISettingsService _settings;
    private readonly INavigationService _navigation;
    private readonly IUpdateService? _updateService;
    private readonly IAboutWindowService? _aboutWindow;
    private readonly IDnsEngine? _dnsEngine;
    private readonly IBypassEngineService? _bypassEngine;
    private readonly IGamingEngineService? _gamingEngine;
    private readonly IFirewallBlocklistCoordinator? _firewall;
    private readonly IDnsCacheService? _cache;
    private readonly IConnectionMonitorService? _connectionMonitor;
    private readonly IThreatIntelligenceService? _threatIntel;
    private readonly ILogger<ShellViewModel> _logger;
    /// <summary>
    /// Polls firewall status and threat matches every three seconds. It stays null when there is no
    /// running WPF application or no firewall coordinator, so every use goes through a
    /// null-conditional call.
    /// </summary>
    private readonly DispatcherTimer? _stripTimer;
    /// <summary>
    /// The full palette list, built once in the constructor. FilteredPaletteCommands is rebuilt
    /// from it on each query or language change.
    /// </summary>
    private readonly List<CommandPaletteItem> _allPaletteCommands;
    /// <summary>
    /// Starts true and is flipped by SetInteractive. While false, engine event handlers skip strip
    /// refreshes and newly created pages are told at once that the shell is suspended.
    /// </summary>
    private bool _isInteractive = true;

    /// <summary>
    /// SelectedNavItem and SelectedFooterItem are mutually exclusive, because each change hook
    /// below clears the other before navigating.
    /// </summary>
    [ObservableProperty]
    private NavItem? _selectedNavItem;

    [ObservableProperty]
    private NavItem? _selectedFooterItem;

    /// <summary>
    /// Replaced only in Navigate, which disposes the previous instance after the new one is in
    /// place.
    /// </summary>
    [ObservableProperty]
    private PageViewModel? _currentPage;

    [ObservableProperty]
    private bool _isSidebarCollapsed;

    [ObservableProperty]
    private bool _isClosePromptOpen;

    [ObservableProperty]
    private bool _rememberCloseChoice;

    [ObservableProperty]
    private bool _hasAvailableUpdate;

    /// <summary>
    /// The DNS flags and DnsStripValue are derived in RefreshSecurityStripState, and each refresh
    /// overwrites them.
    /// </summary>
    [ObservableProperty]
    private bool _isDnsProtected;

    [ObservableProperty]
    private bool _isDnsVpnDeferred;

    [ObservableProperty]
    private bool _isDnsCaptivePaused;

    [ObservableProperty]
    private string _dnsStripValue = string.Empty;

    [ObservableProperty]
    private bool _isDpiActive;

    [ObservableProperty]
    private string _dpiStripValue = string.Empty;

    /// <summary>
    /// With a firewall coordinator, both values come from polled firewall status. Without one, leak
    /// guard mirrors the setting and lockdown keeps its default false, because it is set only on
    /// paths that need the coordinator.
    /// </summary>
    [ObservableProperty]
    private bool _isLeakGuardActive;

    [ObservableProperty]
    private bool _isLockdownActive;

    /// <summary>
    /// Set when at least one connection matches threat intelligence or when lockdown is on.
    /// </summary>
    [ObservableProperty]
    private bool _hasConnectionSecurityAlert;

    [ObservableProperty]
    private int _connectionAlertCount;

    [ObservableProperty]
    private bool _isCommandPaletteOpen;

    [ObservableProperty]
    private string _commandPaletteQuery = string.Empty;

    [ObservableProperty]
    private CommandPaletteItem? _selectedPaletteCommand;

    [ObservableProperty]
    private bool _hasPaletteMatches;

    /// <summary>
    /// Reentrancy guard. A timer tick that arrives while a firewall query is still awaiting returns
    /// without starting a second one.
    /// </summary>
    private bool _isRefreshingFirewall;

    public ShellViewModel(
        IPageFactory pageFactory,
        ISettingsService settings,
        INavigationService navigation,
        ILogger<ShellViewModel> logger,
        IUpdateService? updateService = null,
        IAboutWindowService? aboutWindow = null,
        IDnsEngine? dnsEngine = null,
        IBypassEngineService? bypassEngine = null,
        IGamingEngineService? gamingEngine = null,
        IFirewallBlocklistCoordinator? firewall = null,
        IDnsCacheService? cache = null,
        IConnectionMonitorService? connectionMonitor = null,
        IThreatIntelligenceService? threatIntel = null,
        IServiceClient? serviceClient = null)
    {
        _navigation = navigation;
        _pageFactory = pageFactory;
        _settings = settings;
        _updateService = updateService;
        _aboutWindow = aboutWindow;
        _dnsEngine = dnsEngine;
        _bypassEngine = bypassEngine;
        _gamingEngine = gamingEngine;
        _firewall = firewall;
        _cache = cache;
        _connectionMonitor = connectionMonitor;
        _threatIntel = threatIntel;
        _serviceClient = serviceClient;
        _logger = logger;

        // Index 0 (Dashboard) is the fallback start page used below. The sidebar view groups these
        // items by their GroupKey property.
        NavItems = new ObservableCollection<NavItem>
        {
            new("Dashboard", "\uE80F", "Nav_Dashboard", "NavGroup_Overview"),
            new("DnsManager", "\uE774", "Nav_DnsManager", "NavGroup_Protection"),
            new("Resolvers", "\uE8F1", "Nav_Resolvers", "NavGroup_Protection"),
            new("Routing", "\uE8AB", "Nav_Routing", "NavGroup_Protection"),
            new("Gaming", "\uE7FC", "Nav_Gaming", "NavGroup_Protection"),
            new("Bypass", "\uE705", "Nav_Bypass", "NavGroup_Protection"),
            new("Filtering", "\uE71C", "Nav_Filtering", "NavGroup_Protection"),
            new("Diagnostics", "\uE9D9", "Nav_Diagnostics", "NavGroup_Tools"),
            new("Monitor", "\uE9D2", "Nav_Monitor", "NavGroup_Tools"),
            new("Connections", "\uE839", "Nav_Connections", "NavGroup_Tools")
        };

        // Kept in a separate collection outside NavItemsView, so Settings is not grouped with the
        // sidebar items.
        FooterItems = new ObservableCollection<NavItem>
        {
            new("Settings", "\uE713", "Nav_Settings", string.Empty)
        };

        // Adding the group description to the default view groups what bindings to NavItems
        // display, without changing the collection itself.
        NavItemsView = CollectionViewSource.GetDefaultView(NavItems);
        NavItemsView.GroupDescriptions.Add(new PropertyGroupDescription("GroupKey"));

        // Built and filtered before any navigation, so the palette already has entries the first
        // time it opens.
        _allPaletteCommands = BuildPaletteCommands();
        RefreshFilteredPaletteCommands();

        // Seeding from settings triggers OnIsSidebarCollapsedChanged. That hook writes back only
        // when the value differs from settings, so this line causes no save.
        IsSidebarCollapsed = settings.Current.Appearance.SidebarCollapsed;
        settings.Changed += OnSettingsChanged;
        if (_updateService is not null)
        {
            // Picks up an update result produced before the shell existed. Later results arrive
            // through UpdateCheckCompleted.
            HasAvailableUpdate = _updateService.LatestResult?.Status == UpdateCheckStatus.UpdateAvailable;
            _updateService.UpdateCheckCompleted += OnUpdateCheckCompleted;
        }

        if (_dnsEngine is not null)
        {
            _dnsEngine.StateChanged += OnDnsStateChanged;
        }

        if (_bypassEngine is not null)
        {
            _bypassEngine.StateChanged += OnBypassStateChanged;
        }

        if (_gamingEngine is not null)
        {
            // Gaming state changes carry no stats payload to adapt, so they use the shared handler
            // directly.
            _gamingEngine.GamingStateChanged += OnEngineOrSecurityChanged;
        }

        LocalizationManager.Instance.PropertyChanged += OnLocalizationChanged;
        _navigation.NavigationRequested += OnNavigationRequested;

        // A page key queued on the navigation service before the shell existed wins over the
        // default start page. If the key matches no item, NavigateTo does nothing, CurrentPage
        // stays null, and Dashboard is selected instead.
        var pending = _navigation.ConsumePendingPageKey();
        if (pending is { Length: > 0 })
        {
            NavigateTo(pending);
            if (CurrentPage is null)
            {
                SelectedNavItem = NavItems[0];
            }
        }
        else
        {
            SelectedNavItem = NavItems[0];
        }

        // Fills the strip at once from engine stats. Firewall and alert values follow
        // asynchronously below.
        RefreshSecurityStripState();
        // Application.Current is null outside a running WPF application, and then no polling timer
        // is created at all.
        if (Application.Current is not null && _firewall is not null)
        {
            _stripTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            // Each tick starts a refresh without awaiting it. Overlapping ticks are dropped by the
            // _isRefreshingFirewall guard inside the refresh.
            _stripTimer.Tick += (_, _) => _ = RefreshFirewallAndAlertsAsync();
            if (_isInteractive)
            {
                _ = RefreshFirewallAndAlertsAsync();
                _stripTimer.Start();
            }
        }
    }

    /// <summary>
    /// Raised after the user picks the tray in the close prompt. The subscriber does the actual
    /// hiding.
    /// </summary>
    public event EventHandler? HideToTrayRequested;

    /// <summary>
    /// Raised only after IsExplicitExit is set, so the close that follows returns ExitApplication
    /// instead of prompting again.
    /// </summary>
    public event EventHandler? ExitRequested;

    public ObservableCollection<NavItem> NavItems { get; }

    public ICollectionView NavItemsView { get; }

    public ObservableCollection<NavItem> FooterItems { get; }

    public ObservableCollection<CommandPaletteItem> FilteredPaletteCommands { get; } = [];

    /// <summary>
    /// Compared ordinally in Navigate, so asking for the page already shown does not create a new
    /// instance.
    /// </summary>
    public string? CurrentPageKey { get; private set; }

    /// <summary>
    /// Public so other exit paths can also skip the configured close behavior.
    /// </summary>
    public bool IsExplicitExit { get; set; }

    /// <summary>
    /// Going interactive refreshes the strip immediately, restarts polling and resumes the page.
    /// Going inactive stops the timer and suspends the page. Repeating the current value returns
    /// early, so pages never get a duplicate resume or suspend call.
    /// </summary>
    public void SetInteractive(bool interactive)
    {
        if (_isInteractive == interactive)
        {
            return;
        }

        _isInteractive = interactive;
        if (interactive)
        {
            RefreshSecurityStripState();
            _ = RefreshFirewallAndAlertsAsync();
            _stripTimer?.Start();
            CurrentPage?.OnShellResumed();
        }
        else
        {
            _stripTimer?.Stop();
            CurrentPage?.OnShellSuspended();
        }
    }

    /// <summary>
    /// Service-driven navigation takes the same path as user navigation, which keeps the selection
    /// and the page in step.
    /// </summary>
    private void OnNavigationRequested(object? sender, string key) => NavigateTo(key);

    /// <summary>
    /// Detaches the navigation, engine and localization handlers the constructor attached. It then
    /// retires the current page in the same order Navigate uses for a replaced page: navigated-from
    /// first, then disposal.
    /// </summary>
    public void StopTimers()
    {
        _stripTimer?.Stop();
        _navigation.NavigationRequested -= OnNavigationRequested;
        if (_dnsEngine is not null)
        {
            _dnsEngine.StateChanged -= OnDnsStateChanged;
        }

        if (_bypassEngine is not null)
        {
            _bypassEngine.StateChanged -= OnBypassStateChanged;
        }

        if (_gamingEngine is not null)
        {
            _gamingEngine.GamingStateChanged -= OnEngineOrSecurityChanged;
        }

        LocalizationManager.Instance.PropertyChanged -= OnLocalizationChanged;
        CurrentPage?.OnNavigatedFrom();
        CurrentPage?.Dispose();
    }

    /// <summary>
    /// Returns the configured close behavior; callers may Cancel close and show a prompt instead.
    /// </summary>
    public WindowCloseAction HandleWindowClosing()
    {
        // Once an exit has been confirmed, closing goes through whatever the configured behavior
        // is.
        if (IsExplicitExit)
        {
            return WindowCloseAction.ExitApplication;
        }

        // AlwaysAsk clears the remember checkbox on each prompt, so an earlier tick does not carry
        // over. Any other value, including MinimizeToTray, falls to the default branch and hides
        // to the tray.
        var behavior = _settings.Current.General.CloseBehavior;
        switch (behavior)
        {
            case CloseBehavior.ExitApplication:
                return WindowCloseAction.ExitApplication;
            case CloseBehavior.AlwaysAsk:
                RememberCloseChoice = false;
                IsClosePromptOpen = true;
                return WindowCloseAction.PromptUser;
            default:
                return WindowCloseAction.HideToTray;
        }
    }

    /// <summary>
    /// If remember is ticked, MinimizeToTray is saved, and later closes then take the default
    /// branch of HandleWindowClosing without a prompt.
    /// </summary>
    [RelayCommand]
    private void ConfirmMinimizeToTray()
    {
        IsClosePromptOpen = false;
        if (RememberCloseChoice)
        {
            _settings.UpdateDeferred(s => s.General.CloseBehavior = CloseBehavior.MinimizeToTray);
        }

        HideToTrayRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// If remember is ticked, ExitApplication is saved. IsExplicitExit is set before ExitRequested
    /// so the resulting window close is not intercepted again.
    /// </summary>
    [RelayCommand]
    private void ConfirmExitApplication()
    {
        IsClosePromptOpen = false;
        if (RememberCloseChoice)
        {
            _settings.UpdateDeferred(s => s.General.CloseBehavior = CloseBehavior.ExitApplication);
        }

        IsExplicitExit = true;
        ExitRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void CancelClosePrompt() => IsClosePromptOpen = false;

    // Sub-pages reached through Settings — navigating to one selects its
    // parent in the sidebar first.
    private static readonly Dictionary<string, string> SubPageParents = new()
    {
        ["Appearance"] = "Settings"
    };

    /// <summary>
    /// Navigates to a top-level page (sidebar or footer) or to a sub-page, resolving the
    /// sidebar selection to the right parent item.
    /// </summary>
    public void NavigateTo(string pageKey)
    {
        // For a sub-page, the parent is selected first, which navigates to the parent page.
        // Navigate then replaces it with the sub-page. Example: "Appearance" selects the Settings
        // footer item, builds the Settings page, then swaps in and disposes it for the Appearance
        // page.
        if (SubPageParents.TryGetValue(pageKey, out var parentKey))
        {
            NavigateTo(parentKey);
            Navigate(pageKey);
            return;
        }

        // Setting SelectedNavItem already navigates through its change hook. The explicit Navigate
        // call then returns early because the key matches CurrentPageKey.
        var navItem = NavItems.FirstOrDefault(i => i.Key == pageKey);
        if (navItem is not null)
        {
            SelectedNavItem = navItem;
            Navigate(navItem.Key);
            return;
        }

        // The explicit Navigate matters here. Going from Appearance back to Settings leaves
        // SelectedFooterItem unchanged, so no hook fires and only this call changes the page. Keys
        // matching no item are ignored.
        var footerItem = FooterItems.FirstOrDefault(i => i.Key == pageKey);
        if (footerItem is not null)
        {
            SelectedFooterItem = footerItem;
            Navigate(footerItem.Key);
        }
    }

    [RelayCommand]
    private void NavigateFromStrip(string? pageKey)
    {
        // Strip buttons may pass a null or blank parameter, and such calls do nothing.
        if (!string.IsNullOrWhiteSpace(pageKey))
        {
            NavigateTo(pageKey);
        }
    }

    [RelayCommand]
    private void OpenCommandPalette()
    {
        // Resets the query on every open. If the query was already empty, no property change
        // fires, so the list is refreshed explicitly.
        CommandPaletteQuery = string.Empty;
        RefreshFilteredPaletteCommands();
        IsCommandPaletteOpen = true;
    }

    [RelayCommand]
    private void CloseCommandPalette() => IsCommandPaletteOpen = false;

    [RelayCommand]
    private void ToggleCommandPalette()
    {
        if (IsCommandPaletteOpen)
        {
            CloseCommandPalette();
        }
        else
        {
            OpenCommandPalette();
        }
    }

    /// <summary>
    /// No selection, or a selection no longer in the list, moves to the first item. Otherwise the
    /// index is clamped rather than wrapped. With 5 items, index 4 and delta +1 gives Clamp(5, 0,
    /// 4) = 4, so the selection stays on the last item.
    /// </summary>
    public void MovePaletteSelection(int delta)
    {
        if (FilteredPaletteCommands.Count == 0)
        {
            SelectedPaletteCommand = null;
            return;
        }

        var index = SelectedPaletteCommand is null
            ? -1
            : FilteredPaletteCommands.IndexOf(SelectedPaletteCommand);
        var next = index < 0 ? 0 : Math.Clamp(index + delta, 0, FilteredPaletteCommands.Count - 1);
        SelectedPaletteCommand = FilteredPaletteCommands[next];
    }

    [RelayCommand]
    private async Task ExecuteSelectedPaletteCommandAsync()
    {
        // With nothing selected, the top match runs. When the list is empty this passes null, and
        // nothing happens.
        await ExecutePaletteCommandAsync(SelectedPaletteCommand ?? FilteredPaletteCommands.FirstOrDefault())
            .ConfigureAwait(true);
    }

    [RelayCommand]
    private async Task ExecutePaletteCommandAsync(CommandPaletteItem? item)
    {
        if (item is null)
        {
            return;
        }

        // The palette closes before any awaited engine call, so it does not stay open while that
        // call runs.
        IsCommandPaletteOpen = false;
        // Items with a PageKey only navigate. ActionKey is consulted only when PageKey is blank.
        if (!string.IsNullOrWhiteSpace(item.PageKey))
        {
            NavigateTo(item.PageKey);
            return;
        }

        switch (item.ActionKey)
        {
            case "toggle-dns":
                if (_dnsEngine is not null)
                {
                    // Starting and Degraded count as running, so the toggle stops an engine that
                    // is still trying rather than starting it a second time.
                    if (_dnsEngine.GetStats().State is DnsEngineState.Running or DnsEngineState.Starting or DnsEngineState.Degraded)
                    {
                        await _dnsEngine.StopAsync().ConfigureAwait(true);
                    }
                    else
                    {
                        await _dnsEngine.StartAsync().ConfigureAwait(true);
                    }
                }

                break;
            // Like the DNS toggle, Starting and Degraded count as running, so the toggle stops the
            // engine rather than starting it again.
            case "toggle-dpi":
                if (_bypassEngine is not null)
                {
                    if (_bypassEngine.GetStats().State is BypassEngineState.Starting or BypassEngineState.Running or BypassEngineState.Degraded)
                    {
                        await _bypassEngine.StopAsync().ConfigureAwait(true);
                    }
                    else
                    {
                        await _bypassEngine.StartAsync().ConfigureAwait(true);
                    }
                }

                break;
            // Clears the local cache. The background service is asked to clear its cache only
            // while its connection is up, and the request is not awaited.
            case "flush-cache":
                _cache?.Clear();
                if (_serviceClient is { ConnectionState: ServiceConnectionState.Connected })
                {
                    _ = _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ClearDnsCache)).ConfigureAwait(false);
                }

                break;
            case "toggle-lockdown":
                // Without a firewall coordinator, lockdown cannot be toggled here, so the user is
                // sent to the Connections page instead.
                if (_firewall is null)
                {
                    NavigateTo("Connections");
                    break;
                }

                // The sync request resends the current blocked rules, blocked apps and leak-guard
                // setting together with the inverted lockdown flag. IsLockdownActive flips only if
                // the sync succeeds; otherwise the strip shows the old state until the next poll.
                var connectionSettings = _settings.Current.Connections;
                var targetLockdown = !IsLockdownActive;
                var sync = await _firewall.SyncSecurityAsync(new FirewallSyncRequestPayload(
                    connectionSettings.BlockedRules.ToList(),
                    connectionSettings.BlockedApps.ToList(),
                    connectionSettings.EnableDnsLeakGuard,
                    targetLockdown)).ConfigureAwait(true);
                if (sync.Success)
                {
                    IsLockdownActive = targetLockdown;
                }

                break;
            // Toggles the captive-portal pause. A new pause is requested for five minutes.
            case "pause-captive":
                if (_dnsEngine is not null)
                {
                    if (_dnsEngine.GetStats().IsCaptivePortalPaused)
                    {
                        await _dnsEngine.ResumeFromCaptivePortalAsync().ConfigureAwait(true);
                    }
                    else
                    {
                        await _dnsEngine.PauseForCaptivePortalAsync(TimeSpan.FromMinutes(5)).ConfigureAwait(true);
                    }
                }

                break;
            case "about":
                OpenAbout();
                break;
        }

        // Reads engine stats straight after any action, so the strip reflects the new state
        // without waiting for engine events.
        RefreshSecurityStripState();
    }

    /// <summary>
    /// Order matters here. The old page is told it is leaving, the new page is created, published
    /// and told it is shown, and it is suspended at once if the shell is hidden. The old page is
    /// disposed only after the new one is in place.
    /// </summary>
    private void Navigate(string key)
    {
        // Because a repeated key is a no-op, selection hooks and explicit Navigate calls can both
        // run for one navigation without building the page twice.
        if (string.Equals(key, CurrentPageKey, StringComparison.Ordinal))
        {
            return;
        }

        var previous = CurrentPage;
        previous?.OnNavigatedFrom();

        var next = _pageFactory.Create(key);
        CurrentPageKey = key;
        CurrentPage = next;
        next.OnNavigatedTo();
        if (!_isInteractive)
        {
            next.OnShellSuspended();
        }

        previous?.Dispose();

        _logger.LogDebug("Navigated to {Page}", key);
    }

    [RelayCommand]
    private void ToggleSidebar() => IsSidebarCollapsed = !IsSidebarCollapsed;

    [RelayCommand]
    private void OpenAbout() => _aboutWindow?.Show(AboutWindowTab.Overview);

    partial void OnSelectedNavItemChanged(NavItem? value)
    {
        if (value is null)
        {
            return;
        }

        // Clearing the footer selection fires its hook with null, which returns early, so this
        // does not navigate a second time.
        SelectedFooterItem = null;
        Navigate(value.Key);
    }

    partial void OnSelectedFooterItemChanged(NavItem? value)
    {
        if (value is null)
        {
            return;
        }

        // Same as above, but clearing the sidebar selection while a footer item takes over.
        SelectedNavItem = null;
        Navigate(value.Key);
    }

    partial void OnIsSidebarCollapsedChanged(bool value)
    {
        // Saves only on a real difference, so a value that just came from settings is not written
        // back.
        if (_settings.Current.Appearance.SidebarCollapsed != value)
        {
            _settings.UpdateDeferred(s => s.Appearance.SidebarCollapsed = value);
        }
    }

    /// <summary>
    /// Settings can change on another thread, so the update is queued to the UI thread. The strip
    /// is refreshed too, because leak guard without a firewall reads its value from settings.
    /// </summary>
    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() =>
            {
                IsSidebarCollapsed = settings.Appearance.SidebarCollapsed;
                RefreshSecurityStripState();
            });
            return;
        }

        IsSidebarCollapsed = settings.Appearance.SidebarCollapsed;
        RefreshSecurityStripState();
    }

    /// <summary>
    /// Marshals the update flag onto the UI thread when the event arrives from elsewhere.
    /// </summary>
    private void OnUpdateCheckCompleted(object? sender, UpdateCheckResult result)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => HasAvailableUpdate = result.Status == UpdateCheckStatus.UpdateAvailable);
            return;
        }

        HasAvailableUpdate = result.Status == UpdateCheckStatus.UpdateAvailable;
    }

    private void OnDnsStateChanged(object? sender, DnsEngineRuntimeStats e) =>
        OnEngineOrSecurityChanged(sender, EventArgs.Empty);

    private void OnBypassStateChanged(object? sender, BypassRuntimeStats e) =>
        OnEngineOrSecurityChanged(sender, EventArgs.Empty);

    /// <summary>
    /// Events are ignored while hidden. SetInteractive refreshes the strip fully on resume, so
    /// skipped events leave nothing stale.
    /// </summary>
    private void OnEngineOrSecurityChanged(object? sender, EventArgs e)
    {
        if (!_isInteractive)
        {
            return;
        }

        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => RefreshSecurityStripState());
            return;
        }

        RefreshSecurityStripState();
    }

    /// <summary>
    /// Strip labels and palette matching both use translated text, so both are rebuilt after a
    /// language change.
    /// </summary>
    private void OnLocalizationChanged(object? sender, PropertyChangedEventArgs e)
    {
        RefreshSecurityStripState();
        RefreshFilteredPaletteCommands();
    }

    private void RefreshSecurityStripState(bool checkFirewallAndAlerts = false)
    {
        var loc = LocalizationManager.Instance;
        if (_dnsEngine is not null)
        {
            var stats = _dnsEngine.GetStats();
            IsDnsProtected = stats.State is DnsEngineState.Running or DnsEngineState.Degraded;
            IsDnsVpnDeferred = stats.TrafficStatus == SystemTrafficStatus.DeferredToVpn;
            // Core has no "paused" traffic status; the engine reports a captive-portal pause only
            // through IsCaptivePortalPaused (CaptivePortalDetected means detected, not paused).
            IsDnsCaptivePaused = stats.IsCaptivePortalPaused;
            // Labels are chosen in priority order: paused, then VPN deferral, then on with the
            // active protocol, then off. A running engine that is captive-paused still shows the
            // paused label although IsDnsProtected is true. Starting counts as off here, unlike in
            // the palette toggle.
            DnsStripValue = IsDnsCaptivePaused
                ? loc.Get("Strip_Paused")
                : IsDnsVpnDeferred
                    ? loc.Get("Strip_VpnDefer")
                    : IsDnsProtected
                        ? $"{loc.Get("Strip_On")} · {stats.ActiveProtocol}"
                        : loc.Get("Strip_Off");
        }
        else
        {
            IsDnsProtected = false;
            IsDnsVpnDeferred = false;
            IsDnsCaptivePaused = false;
            DnsStripValue = loc.Get("Strip_Off");
        }

        if (_bypassEngine is not null)
        {
            var state = _bypassEngine.GetStats().State;
            IsDpiActive = state is BypassEngineState.Running or BypassEngineState.Degraded;
            DpiStripValue = IsDpiActive ? loc.Get("Strip_On") : loc.Get("Strip_Off");
        }
        else
        {
            IsDpiActive = false;
            DpiStripValue = loc.Get("Strip_Off");
        }

        // With a firewall coordinator, leak guard comes from polled status in
        // RefreshFirewallAndAlertsAsync instead.
        if (_firewall is null)
        {
            IsLeakGuardActive = _settings.Current.Connections.EnableDnsLeakGuard;
        }

        if (checkFirewallAndAlerts)
        {
            _ = RefreshFirewallAndAlertsAsync();
        }
    }

    /// <summary>
    /// Skips the refresh while one is already running or while the main window is hidden or
    /// minimized; with no MainWindow it proceeds. After GetStatusAsync the code may resume off the
    /// UI thread, so threat counting runs there and the results are applied through the dispatcher.
    /// </summary>
    private async Task RefreshFirewallAndAlertsAsync()
    {
        if (_isRefreshingFirewall)
        {
            return;
        }

        if (Application.Current?.MainWindow is { } main && (!main.IsVisible || main.WindowState == WindowState.Minimized))
        {
            return;
        }

        _isRefreshingFirewall = true;
        try
        {
            if (_firewall is not null)
            {
                var status = await _firewall.GetStatusAsync().ConfigureAwait(false);
                var threatAlerts = CountActiveThreats();
                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher is not null)
                {
                    await dispatcher.InvokeAsync(() =>
                    {
                        IsLeakGuardActive = status.IsDnsLeakGuardActive;
                        IsLockdownActive = status.IsLockdownActive;
                        ConnectionAlertCount = threatAlerts;
                        HasConnectionSecurityAlert = threatAlerts > 0 || status.IsLockdownActive;
                    });
                }
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _logger.LogDebug(ex, "Failed to refresh shell security strip status.");
        }
        finally
        {
            // Cleared even on failure, so the next tick can try again.
            _isRefreshingFirewall = false;
        }
    }

    /// <summary>
    /// Returns zero when the monitor or threat service is missing, the feature is off, or no
    /// indicators are loaded. Each snapshot connection whose remote IP matches is counted, so two
    /// connections to one flagged IP count as 2. Any failure also yields zero rather than raising
    /// an alert.
    /// </summary>
    private int CountActiveThreats()
    {
        if (_connectionMonitor is null || _threatIntel is null ||
            !_settings.Current.Connections.EnableThreatIntelligence ||
            _threatIntel.GetStatus().IndicatorCount == 0)
        {
            return 0;
        }

        try
        {
            var count = 0;
            foreach (var connection in _connectionMonitor.CaptureSnapshot())
            {
                if (string.IsNullOrWhiteSpace(connection.RemoteIp))
                {
                    continue;
                }

                if (_threatIntel.TryMatch(connection.RemoteIp, null, out _))
                {
                    count++;
                }
            }

            return count;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Keywords are matched as written, without translation, so they add search terms beyond the
    /// localized label and category.
    /// </summary>
    private List<CommandPaletteItem> BuildPaletteCommands() =>
    [
        new CommandPaletteItem("nav-dashboard", "\uE80F", "Nav_Dashboard", "CmdPalette_Cat_Page", "dashboard home overview tong quan", "Dashboard"),
        new CommandPaletteItem("nav-dns", "\uE774", "Nav_DnsManager", "CmdPalette_Cat_Page", "dns doh dot dnscrypt vpn captive canary", "DnsManager"),
        new CommandPaletteItem("nav-resolvers", "\uE8F1", "Nav_Resolvers", "CmdPalette_Cat_Page", "resolvers servers upstream benchmark", "Resolvers"),
        new CommandPaletteItem("nav-routing", "\uE8AB", "Nav_Routing", "CmdPalette_Cat_Page", "routing split local rewrite cname lan", "Routing"),
        new CommandPaletteItem("nav-gaming", "\uE7FC", "Nav_Gaming", "CmdPalette_Cat_Page", "gaming latency pin pubg valorant", "Gaming"),
        new CommandPaletteItem("nav-bypass", "\uE705", "Nav_Bypass", "CmdPalette_Cat_Page", "dpi bypass proxy pac warp", "Bypass"),
        new CommandPaletteItem("nav-filtering", "\uE71C", "Nav_Filtering", "CmdPalette_Cat_Page", "filter blocklist cache stale prefetch", "Filtering"),
        new CommandPaletteItem("nav-diagnostics", "\uE9D9", "Nav_Diagnostics", "CmdPalette_Cat_Page", "diagnostics audit browser doh", "Diagnostics"),
        new CommandPaletteItem("nav-monitor", "\uE9D2", "Nav_Monitor", "CmdPalette_Cat_Page", "live dns monitor queries log", "Monitor"),
        new CommandPaletteItem("nav-connections", "\uE839", "Nav_Connections", "CmdPalette_Cat_Page", "connections firewall leak lockdown threat", "Connections"),
        new CommandPaletteItem("nav-settings", "\uE713", "Nav_Settings", "CmdPalette_Cat_Page", "settings startup language export cai dat", "Settings"),
        new CommandPaletteItem("nav-appearance", "\uE790", "Appearance_Title", "CmdPalette_Cat_Page", "appearance theme dark light accent giao dien", "Appearance"),
        new CommandPaletteItem("act-dns", "\uE774", "CmdPalette_Action_ToggleDns", "CmdPalette_Cat_Action", "toggle start stop dns engine bat tat", ActionKey: "toggle-dns"),
        new CommandPaletteItem("act-dpi", "\uE705", "CmdPalette_Action_ToggleDpi", "CmdPalette_Cat_Action", "toggle start stop dpi bypass vuot chan", ActionKey: "toggle-dpi"),
        new CommandPaletteItem("act-cache", "\uE74D", "CmdPalette_Action_FlushCache", "CmdPalette_Cat_Action", "flush clear dns cache xoa bo nho dem", ActionKey: "flush-cache"),
        new CommandPaletteItem("act-lockdown", "\uE72E", "CmdPalette_Action_ToggleLockdown", "CmdPalette_Cat_Action", "emergency lockdown kill switch khoa mang", ActionKey: "toggle-lockdown"),
        new CommandPaletteItem("act-captive", "\uE701", "CmdPalette_Action_PauseCaptive", "CmdPalette_Cat_Action", "captive portal pause resume wifi cong cong", ActionKey: "pause-captive"),
        new CommandPaletteItem("act-diag", "\uE9D9", "CmdPalette_Action_RunDiagnostics", "CmdPalette_Cat_Action", "run diagnostics chan doan", "Diagnostics"),
        new CommandPaletteItem("act-about", "\uE946", "Nav_About", "CmdPalette_Cat_Action", "about version update diagnostics bundle", ActionKey: "about")
    ];

    /// <summary>
    /// Matching is a trimmed, case-insensitive substring search over the translated label, the
    /// translated category and the raw keywords, and a blank query shows everything. Example:
    /// "cache" matches the flush action and, through its keywords, the Filtering page. The
    /// selection is kept if still listed; otherwise it moves to the first match, or null.
    /// </summary>
    private void RefreshFilteredPaletteCommands()
    {
        var query = CommandPaletteQuery?.Trim() ?? string.Empty;
        var loc = LocalizationManager.Instance;
        var filtered = _allPaletteCommands
            .Where(item =>
            {
                if (string.IsNullOrEmpty(query))
                {
                    return true;
                }

                var label = loc.Get(item.LabelKey);
                var category = loc.Get(item.CategoryKey);
                return label.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || category.Contains(query, StringComparison.OrdinalIgnoreCase)
                    || item.Keywords.Contains(query, StringComparison.OrdinalIgnoreCase);
            })
            .ToList();

        // Refilled in place because the palette list binds to this instance.
        FilteredPaletteCommands.Clear();
        foreach (var item in filtered)
        {
            FilteredPaletteCommands.Add(item);
        }

        HasPaletteMatches = FilteredPaletteCommands.Count > 0;
        if (SelectedPaletteCommand is null || !FilteredPaletteCommands.Contains(SelectedPaletteCommand))
        {
            SelectedPaletteCommand = FilteredPaletteCommands.FirstOrDefault();
        }
    }

    /// <summary>
    /// Assigned in the constructor and used only by the flush-cache action, which checks its
    /// connection state first.
    /// </summary>
    private readonly IServiceClient? _serviceClient;

    /// <summary>
    /// Each query edit refilters the palette immediately.
    /// </summary>
    partial void OnCommandPaletteQueryChanged(string value)
    {
        RefreshFilteredPaletteCommands();
    }
}
