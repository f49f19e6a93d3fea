/*
 * Shows a small popup of quick controls for the DNS engine, the bypass engine, gaming mode,
 * firewall lockdown, the captive-portal pause and the DNS cache. Every dependency is optional, and
 * each handler skips any service that is null. ShowNearTray refreshes the controls, lays the
 * window out, and places it at the bottom-right of the work area. The popup hides when it loses
 * focus or when Escape is pressed. While visible, it listens for service-client state changes and
 * calls RefreshState, so the controls show the reported state rather than the last click.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using GarleDex.App.Localization;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;

namespace GarleDex.App.Views;

/// <summary>
/// Windows 11-style quick controls popup anchored above the notification area (XAML: <c>TrayControlCenterWindow.xaml</c>).
/// </summary>
public partial class TrayControlCenterWindow : Window
{
    private readonly IServiceClient? _serviceClient;
    private readonly IDnsEngine? _dnsEngine;
    private readonly IBypassEngineService? _bypassEngine;
    private readonly IGamingEngineService? _gamingEngine;
    private readonly ISettingsService? _settings;
    private readonly IFirewallBlocklistCoordinator? _firewall;
    private readonly IDnsCacheService? _cache;
    private readonly Action? _openRequested;
    private readonly Action? _exitRequested;
    /// <summary>
    /// Set by RefreshState and read by OnCaptiveToggleClick to choose between resume and pause, so
    /// it is only as current as the last refresh.
    /// </summary>
    private bool _isCaptivePaused;

    /// <summary>
    /// With every dependency null, the toggle handlers take no action, and RefreshState shows every
    /// toggle off and the resolver as not available.
    /// </summary>
    public TrayControlCenterWindow()
        : this(null, null, null, null, null, null, null, null, null)
    {
    }

    public TrayControlCenterWindow(
        IServiceClient? serviceClient,
        IDnsEngine? dnsEngine,
        IBypassEngineService? bypassEngine,
        IGamingEngineService? gamingEngine,
        ISettingsService? settings,
        IFirewallBlocklistCoordinator? firewall,
        IDnsCacheService? cache,
        Action? openRequested,
        Action? exitRequested)
    {
        _serviceClient = serviceClient;
        _dnsEngine = dnsEngine;
        _bypassEngine = bypassEngine;
        _gamingEngine = gamingEngine;
        _settings = settings;
        _firewall = firewall;
        _cache = cache;
        _openRequested = openRequested;
        _exitRequested = exitRequested;

        InitializeComponent();

        var app = Application.Current;

        // WPF makes the first window it creates the application's MainWindow; clearing it keeps
        // this hidden popup from holding that role. CheckAccess ensures MainWindow is only touched
        // on the application's dispatcher thread.
        if (app is not null &&
            app.CheckAccess() &&
            ReferenceEquals(app.MainWindow, this))
        {
            app.MainWindow = null;
        }

        // Clicking anywhere outside the popup deactivates it, which hides it the way a flyout
        // closes.
        Deactivated += (_, _) => SafeHide();

        PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            SafeHide();
        };

        // Reposition only on size changes.
        SizeChanged += (_, _) => PositionNearTray();

        // The service subscription follows visibility, so a hidden popup never receives
        // state-change callbacks.
        IsVisibleChanged += OnWindowVisibilityChanged;

        Closed += (_, _) => DetachServiceEvents();
    }

    /// <summary>
    /// Removing the handler before adding it keeps exactly one subscription, because removing a
    /// handler that is not attached does nothing.
    /// </summary>
    private void OnWindowVisibilityChanged(object? sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible)
        {
            if (_serviceClient is not null)
            {
                _serviceClient.StateChanged -= OnServiceClientStateChanged;
                _serviceClient.StateChanged += OnServiceClientStateChanged;
            }
        }
        else
        {
            DetachServiceEvents();
        }
    }

    private void DetachServiceEvents()
    {
        if (_serviceClient is not null)
        {
            _serviceClient.StateChanged -= OnServiceClientStateChanged;
        }
    }

    /// <summary>
    /// StateChanged may be raised on a background thread, so the refresh is sent to the UI thread.
    /// Events that arrive while the popup is hidden are ignored because ShowNearTray refreshes the
    /// controls on the next show.
    /// </summary>
    private void OnServiceClientStateChanged(object? sender, EventArgs e)
    {
        if (!IsVisible)
        {
            return;
        }

        if (Dispatcher.CheckAccess())
        {
            RefreshState();
        }
        else
        {
            Dispatcher.BeginInvoke(RefreshState);
        }
    }

    /// <summary>
    /// Shows the popup near the notification area. Refreshes the state and lays out first,
    /// then positions, shows, and activates the window.
    /// </summary>
    public void ShowNearTray()
    {
        RefreshState();

        // Resolve final DIP size before the window appears on screen.
        UpdateLayout();

        // Positioning after UpdateLayout lets PositionNearTray use the measured ActualHeight
        // instead of its fallback height.
        PositionNearTray();

        Show();
        Activate();
    }

    /// <summary>
    /// Called by ShowNearTray, by state-change events and by the finally block of each toggle
    /// handler, so it must tolerate any mix of null services.
    /// </summary>
    public void RefreshState()
    {
        var loc = LocalizationManager.Instance;
        var snapshot = _serviceClient?.LastStatus;
        var dnsStats = _dnsEngine?.GetStats();
        var bypassStats = _bypassEngine?.GetStats();

        // A feature counts as on when either the service snapshot or the engine (which runs in the
        // service or in-process) reports it, so the toggle stays checked in both hosting modes;
        // Starting and Degraded also count as on.
        var dnsOn = snapshot?.IsEngineEnabled == true ||
                    dnsStats?.State is DnsEngineState.Running or DnsEngineState.Starting or DnsEngineState.Degraded;

        var dpiOn = snapshot?.IsBypassRunning == true ||
                    bypassStats?.State is BypassEngineState.Running or BypassEngineState.Starting or BypassEngineState.Degraded;

        var gameOn = snapshot?.IsGamingModeEnabled == true ||
                     _gamingEngine?.IsGamingModeEnabled == true;

        // Only the DNS engine reports the captive pause state, so without it the button always
        // offers pause.
        _isCaptivePaused = dnsStats?.IsCaptivePortalPaused ?? false;

        DnsToggle.IsChecked = dnsOn;
        DpiToggle.IsChecked = dpiOn;
        GameToggle.IsChecked = gameOn;

        // The service snapshot's resolver name wins, then the local engine's name, then a
        // localized placeholder, giving text such as the localized "on" label followed by " · "
        // and the resolver name.
        var resolver = snapshot?.ActiveResolverName
                       ?? dnsStats?.ActiveResolverName
                       ?? loc["Common_NotAvailable"];

        var dnsState = dnsOn ? loc["Strip_On"] : loc["Strip_Off"];
        ResolverSummaryText.Text = $"{dnsState} · {resolver}";
        CaptiveButton.Content = loc[_isCaptivePaused ? "TrayPopup_CaptiveResume" : "TrayPopup_CaptivePause"];

        if (_firewall is not null)
        {
            // The firewall query runs without being awaited, so the lockdown toggle can show its
            // old value briefly until the status arrives.
            _ = SyncFirewallToggleAsync();
        }
        else
        {
            LockdownToggle.IsChecked = false;
        }
    }

    /// <summary>
    /// After ConfigureAwait(false) the code may be on a worker thread, which is why the checkbox is
    /// set through Dispatcher.InvokeAsync.
    /// </summary>
    private async Task SyncFirewallToggleAsync()
    {
        if (_firewall is null)
        {
            return;
        }

        try
        {
            var fwStatus = await _firewall.GetStatusAsync().ConfigureAwait(false);
            await Dispatcher.InvokeAsync(() => LockdownToggle.IsChecked = fwStatus.IsLockdownActive);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Ignore transient query failures while the popup is open.
        }
    }

    /// <summary>
    /// Anchors the popup 10 DIPs in from the work area's right and bottom edges, clamped so it
    /// never goes past the left or top edge. For example, with a work area of 1920 by 1040, a Width
    /// of 360 and an ActualHeight of 320, Left becomes 1550 and Top becomes 710.
    /// </summary>
    private void PositionNearTray()
    {
        var workArea = SystemParameters.WorkArea;

        // ActualHeight is 0 before the first layout pass, so 320 is used as the estimated height.
        var popupHeight = ActualHeight > 0 ? ActualHeight : 320;

        Left = Math.Max(workArea.Left, workArea.Right - Width - 10);
        Top = Math.Max(workArea.Top, workArea.Bottom - popupHeight - 10);
    }

    /// <summary>
    /// Deactivation and Escape can both fire for one dismissal, and the guard skips Hide when the
    /// window is already hidden.
    /// </summary>
    private void SafeHide()
    {
        if (IsVisible)
        {
            Hide();
        }
    }

    private void OnOpenDashboardClick(object sender, RoutedEventArgs e)
    {
        // The popup is hidden before the callback runs, so it is gone before the dashboard window
        // takes focus.
        SafeHide();
        _openRequested?.Invoke();
    }

    private void OnQuitClick(object sender, RoutedEventArgs e)
    {
        SafeHide();
        _exitRequested?.Invoke();
    }

    private async void OnToggleDnsClick(object sender, RoutedEventArgs e)
    {
        try
        {
            // The checkbox has already flipped when Click fires, so IsChecked holds the state the
            // user is asking for.
            var enable = DnsToggle.IsChecked == true;
            // The DNS engine takes precedence over a direct service request, as the bypass engine
            // does for bypass; when neither is available the click does nothing and the refresh
            // puts the checkbox back.
            if (_dnsEngine is not null)
            {
                if (enable)
                {
                    // ConfigureAwait(true) brings execution back to the UI thread, which the
                    // RefreshState in finally needs in order to touch controls.
                    await _dnsEngine.StartAsync().ConfigureAwait(true);
                }
                else
                {
                    await _dnsEngine.StopAsync().ConfigureAwait(true);
                }
            }
            else if (_serviceClient?.ConnectionState == ServiceConnectionState.Connected)
            {
                await _serviceClient.SendAsync(new IpcRequest(
                    IpcRequestKind.SetEngineEnabled,
                    BoolValue: enable,
                    ProtocolVersion: 1)).ConfigureAwait(true);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Refresh below restores the checkbox to the actual engine state.
        }
        finally
        {
            RefreshState();
        }
    }

    /// <summary>
    /// Works the same way as the DNS toggle: the local bypass engine is used first, then a
    /// SetBypassEnabled request to a connected service.
    /// </summary>
    private async void OnToggleDpiClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var enable = DpiToggle.IsChecked == true;
            if (_bypassEngine is not null)
            {
                if (enable)
                {
                    await _bypassEngine.StartAsync().ConfigureAwait(true);
                }
                else
                {
                    await _bypassEngine.StopAsync().ConfigureAwait(true);
                }
            }
            else if (_serviceClient?.ConnectionState == ServiceConnectionState.Connected)
            {
                await _serviceClient.SendAsync(new IpcRequest(
                    IpcRequestKind.SetBypassEnabled,
                    BoolValue: enable,
                    ProtocolVersion: 1)).ConfigureAwait(true);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Refresh below restores the checkbox to the actual engine state.
        }
        finally
        {
            RefreshState();
        }
    }

    private async void OnToggleGameClick(object sender, RoutedEventArgs e)
    {
        try
        {
            var enable = GameToggle.IsChecked == true;
            // This reverses the order used by the other toggles: a connected service is asked
            // first, and the local gaming engine is only a fallback.
            if (_serviceClient?.ConnectionState == ServiceConnectionState.Connected)
            {
                await _serviceClient.SendAsync(new IpcRequest(
                    IpcRequestKind.SetGamingMode,
                    BoolValue: enable,
                    ProtocolVersion: 1)).ConfigureAwait(true);
            }
            else if (_gamingEngine is not null)
            {
                await _gamingEngine.SetGamingModeAsync(enable).ConfigureAwait(true);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Refresh below restores the checkbox to the actual engine state.
        }
        finally
        {
            RefreshState();
        }
    }

    /// <summary>
    /// No RefreshState is called here; instead the checkbox is reverted directly when the firewall
    /// call fails or throws.
    /// </summary>
    private async void OnToggleLockdownClick(object sender, RoutedEventArgs e)
    {
        if (_firewall is null || _settings is null)
        {
            return;
        }

        // Read before the try block so the catch can restore the opposite value.
        var enable = LockdownToggle.IsChecked == true;

        try
        {
            var cs = _settings.Current.Connections;
            // The request carries the current blocked rules, blocked apps and leak-guard setting
            // along with the lockdown flag. ToList passes snapshots of the two collections.
            var result = await _firewall.SyncSecurityAsync(new FirewallSyncRequestPayload(
                cs.BlockedRules.ToList(),
                cs.BlockedApps.ToList(),
                cs.EnableDnsLeakGuard,
                enable)).ConfigureAwait(true);

            // Revert checkbox if admin operation failed.
            if (!result.Success)
            {
                LockdownToggle.IsChecked = !enable;
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            LockdownToggle.IsChecked = !enable;
        }
    }

    private async void OnCaptiveToggleClick(object sender, RoutedEventArgs e)
    {
        if (_dnsEngine is null)
        {
            return;
        }

        try
        {
            // The choice depends on the state seen at the last refresh. A pause always lasts a
            // fixed five minutes.
            if (_isCaptivePaused)
            {
                await _dnsEngine.ResumeFromCaptivePortalAsync().ConfigureAwait(true);
            }
            else
            {
                await _dnsEngine.PauseForCaptivePortalAsync(TimeSpan.FromMinutes(5)).ConfigureAwait(true);
            }
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Refresh below restores button label to reflect actual state.
        }
        finally
        {
            RefreshState();
        }
    }

    /// <summary>
    /// No refresh follows because no toggle changes. The local cache is cleared at once, and the
    /// service clear is sent without being awaited, so its failures are not observed here.
    /// </summary>
    private void OnFlushCacheClick(object sender, RoutedEventArgs e)
    {
        _cache?.Clear();
        if (_serviceClient?.ConnectionState == Core.Ipc.ServiceConnectionState.Connected)
        {
            _ = _serviceClient.SendAsync(new IpcRequest(
                IpcRequestKind.ClearDnsCache,
                ProtocolVersion: 1));
        }
    }
}
