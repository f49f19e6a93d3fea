/*
 * Routes each bypass-engine call either to a background service reached through a pipe client or
 * to an in-process engine, choosing per call by whether the client reports Connected. While
 * delegating, stats and recent events come from caches that RefreshFromServiceAsync fills from the
 * service, falling back to the pipe's status snapshot merged onto local stats. Each refresh then
 * reconciles the current user's Windows proxy with the service's endpoint or PAC URL under a
 * single-entry gate, remembering what was last applied to skip repeat writes and restoring the
 * original settings when the engine stops or auto-apply is turned off. Rule and exclusion edits
 * always go through the local engine; when delegating, settings are then flushed, the service is
 * told to reload configuration, and a refresh follows. Local engine events are forwarded only
 * while not delegating.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;
using GarleDex.Network.Bypass;

namespace GarleDex.App.Services;

/// <summary>
/// Prefers the SYSTEM bypass worker when the named-pipe server is available;
/// otherwise delegates to the in-process <see cref="BypassEngineService"/> (fallback).
/// </summary>
public sealed class HybridBypassEngineProxy : IBypassEngineService, IAsyncDisposable
{
    /// <summary>
    /// Used in both modes: rule, exclusion, learned-host and host-test calls always go to it, and
    /// its stats are the base that service snapshots are merged onto.
    /// </summary>
    private readonly BypassEngineService _local;
    private readonly IServiceClient _serviceClient;
    private readonly IWindowsProxyManager _windowsProxy;
    private readonly ISettingsService _settings;
    private readonly ILogger<HybridBypassEngineProxy> _logger;

    /// <summary>
    /// Latest stats from the service. Null means no refresh has stored stats since the pipe last
    /// disconnected, so readers rebuild stats from the client's last status instead. Access goes
    /// through Volatile or Interlocked because event handlers and refreshes may run on different
    /// threads.
    /// </summary>
    private BypassRuntimeStats? _cachedServiceStats;
    /// <summary>
    /// Lets only one proxy reconciliation run at a time, so two refreshes cannot apply and restore
    /// the system proxy concurrently or compare against half-updated _lastApplied fields.
    /// </summary>
    private readonly SemaphoreSlim _proxySyncGate = new(1, 1);
    /// <summary>
    /// True from a successful apply on the service's behalf until a successful restore; GetStats
    /// reports WindowsProxyApplied from it.
    /// </summary>
    private volatile bool _userProxyAppliedForService;
    /// <summary>
    /// This and the next three fields record what was last written to the Windows proxy, so a sync
    /// can skip a rewrite when nothing changed. PAC mode keeps only the URL, manual modes keep only
    /// the server and bypass list, and a restore clears all four.
    /// </summary>
    private string? _lastAppliedPacUrl;
    private string? _lastAppliedProxyServer;
    private string? _lastAppliedBypassList;
    private WindowsProxyMode? _lastAppliedProxyMode;
    /// <summary>
    /// Set to 1 by the first DisposeAsync. The Interlocked exchange makes disposal run once, and
    /// proxy sync returns early once it is set.
    /// </summary>
    private int _disposed;

    public HybridBypassEngineProxy(
        BypassEngineService local,
        IServiceClient serviceClient,
        IWindowsProxyManager windowsProxy,
        ISettingsService settings,
        ILogger<HybridBypassEngineProxy> logger)
    {
        _local = local;
        _serviceClient = serviceClient;
        _windowsProxy = windowsProxy;
        _settings = settings;
        _logger = logger;
        // These subscriptions are removed in DisposeAsync. The handlers filter by delegation
        // state, so consumers see one event stream from whichever engine is active.
        _local.StateChanged += OnLocalStateChanged;
        _local.ConnectionProcessed += OnLocalConnectionProcessed;
        _serviceClient.StateChanged += OnServiceClientStateChanged;
    }

    /// <summary>
    /// Only ever replaced as a whole reference, by a refresh that includes events or by
    /// ClearRecentEvents, so readers can hand it out directly. It stays empty until the first
    /// refresh that includes events.
    /// </summary>
    private IReadOnlyList<BypassConnectionEvent> _cachedServiceEvents = Array.Empty<BypassConnectionEvent>();

    public event EventHandler<BypassRuntimeStats>? StateChanged;
    public event EventHandler<BypassConnectionEvent>? ConnectionProcessed;

    /// <summary>True when the app should mirror/control the bypass engine in <c>garledex-svc</c> (service pipe connected).</summary>
    public bool IsDelegatingToService =>
        _serviceClient.ConnectionState == ServiceConnectionState.Connected;

    /// <summary>
    /// In local mode this returns the local engine's stats unchanged. In service mode it uses the
    /// cached service stats, or rebuilds them from the pipe status when the cache is null, then
    /// overrides WindowsProxyApplied. Example: the cache is null and the last status says running
    /// on endpoint X, so the result is the local stats with State Running and ProxyEndpoint X.
    /// </summary>
    public BypassRuntimeStats GetStats()
    {
        if (!IsDelegatingToService)
            return _local.GetStats();

        // WindowsProxyApplied is true when this class applied the proxy, or when the proxy manager
        // still holds a backup of the original settings.
        return (System.Threading.Volatile.Read(ref _cachedServiceStats) ??
               BuildFallbackStatsFromSnapshot(_serviceClient.LastStatus, _local.GetStats())) with { WindowsProxyApplied = _userProxyAppliedForService || _windowsProxy.HasActiveBackup() };
    }

    public Task<BypassRuntimeStats?> RefreshFromServiceAsync(CancellationToken cancellationToken = default)
        => RefreshFromServiceAsync(includeEvents: false, cancellationToken);

    /// <summary>
    /// Returns null when not delegating or when the service sends no stats response. A stats parse
    /// failure falls back to the status carried in that response. Events are requested only when
    /// includeEvents is true.
    /// </summary>
    public async Task<BypassRuntimeStats?> RefreshFromServiceAsync(bool includeEvents, CancellationToken cancellationToken = default)
    {
        if (!IsDelegatingToService) return null;

        var statsResponse = await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.GetBypassDetailedStats, ProtocolVersion: 1), cancellationToken).ConfigureAwait(false);
        if (statsResponse is null)
            return null;

        BypassRuntimeStats? parsedStats = null;

        // The Success flag is not checked here. An empty message or JSON that fails to parse
        // leaves parsedStats null, and the snapshot in the response's Status is used below.
        if (!string.IsNullOrWhiteSpace(statsResponse.Message))
        {
            try
            {
                parsedStats = JsonSerializer.Deserialize<BypassRuntimeStats>(statsResponse.Message, SettingsJson.Options);
            }
            catch (JsonException ex)
            {
                _logger.LogDebug(ex, "Could not deserialize detailed bypass engine stats from service.");
            }
        }

        if (includeEvents)
        {
            var eventsResponse = await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.GetBypassEventsSnapshot, ProtocolVersion: 1), cancellationToken).ConfigureAwait(false);
            // The events cache is replaced only when the reply succeeded, carries a message and
            // parses to a non-null list. Otherwise the previous events stay visible.
            if (eventsResponse is { Success: true, Message: { } eventsJson })
            {
                try
                {
                    var events = JsonSerializer.Deserialize<List<BypassConnectionEvent>>(eventsJson, SettingsJson.Options);
                    if (events is not null)
                        System.Threading.Volatile.Write(ref _cachedServiceEvents, events);
                }
                catch (JsonException ex)
                {
                    _logger.LogDebug(ex, "Could not deserialize bypass events snapshot from service.");
                }
            }
        }

        var resolved = parsedStats ?? BuildFallbackStatsFromSnapshot(statsResponse.Status, _local.GetStats());
        // The exchange stores the new stats and returns the old ones in one step, so the change
        // check below compares against exactly the value that was replaced.
        var previous = System.Threading.Interlocked.Exchange(ref _cachedServiceStats, resolved);
        // Proxy sync runs before the returned stats are built, so WindowsProxyApplied already
        // reflects any apply or restore it just made.
        await EnsureUserProxySynchronizedAsync(cancellationToken).ConfigureAwait(false);

        var current = GetStats();
        // Uses Equals, so a refresh that yields equal stats raises no event here, although the
        // proxy sync above may have raised its own.
        if (!Equals(previous, resolved))
            StateChanged?.Invoke(this, current);

        return current;
    }

    /// <summary>
    /// Does nothing when not delegating, when the proxy manager cannot modify the current user's
    /// proxy, or after disposal. Example: the engine is Degraded, the mode is AutoPac, the PAC URL
    /// matches the last one applied and a backup exists, so the method returns without calling the
    /// manager.
    /// </summary>
    public async Task EnsureUserProxySynchronizedAsync(CancellationToken cancellationToken = default)
    {
        if (!IsDelegatingToService || !_windowsProxy.CanModifyCurrentUserProxy || System.Threading.Volatile.Read(ref _disposed) != 0)
            return;

        await _proxySyncGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        var changed = false;
        try
        {
            var stats = System.Threading.Volatile.Read(ref _cachedServiceStats) ??
                        BuildFallbackStatsFromSnapshot(_serviceClient.LastStatus, _local.GetStats());
            var bypass = _settings.Current.Bypass;

            // Degraded is treated like Running here, so a partially working service engine keeps
            // the system proxy pointed at it.
            if ((stats.State is BypassEngineState.Running or BypassEngineState.Degraded) &&
                bypass.ApplyWindowsProxyAutomatically &&
                bypass.WindowsProxyMode != WindowsProxyMode.ManualOnly)
            {
                if (bypass.WindowsProxyMode == WindowsProxyMode.AutoPac)
                {
                    // This early return exits through finally, which releases the gate, and raises
                    // no event. If the manager no longer reports a backup, the PAC settings are
                    // applied again even when the URL is unchanged.
                    if (_userProxyAppliedForService &&
                        _lastAppliedProxyMode == WindowsProxyMode.AutoPac &&
                        string.Equals(_lastAppliedPacUrl, stats.PacUrl, StringComparison.Ordinal) &&
                        _windowsProxy.HasActiveBackup())
                        return;

                    // On failure nothing is recorded, so the next sync tries again.
                    var pacResult = await _windowsProxy.ApplyPacProxyAsync(stats.PacUrl, cancellationToken).ConfigureAwait(false);
                    if (pacResult.Success)
                    {
                        _userProxyAppliedForService = true;
                        _lastAppliedPacUrl = stats.PacUrl;
                        _lastAppliedProxyServer = null;
                        _lastAppliedBypassList = null;
                        _lastAppliedProxyMode = WindowsProxyMode.AutoPac;
                        changed = true;
                    }
                }
                else
                {
                    // The built-in exclusions come first, then the user's domains, joined with
                    // ';'. A null user list adds nothing. Example: built-ins a and b plus user
                    // domain c give "a;b;c".
                    var bypassList = string.Join(
                        ';',
                        BuiltInBypassRules.DefaultDirectExclusions.Concat(bypass.DirectExclusionDomains ?? new List<string>()));

                    // The mode is compared too, because every mode other than AutoPac and
                    // ManualOnly takes this branch. Switching between such modes therefore forces
                    // a reapply even when the server and list are the same.
                    if (_userProxyAppliedForService &&
                        _lastAppliedProxyMode == bypass.WindowsProxyMode &&
                        string.Equals(_lastAppliedProxyServer, stats.ProxyEndpoint, StringComparison.Ordinal) &&
                        string.Equals(_lastAppliedBypassList, bypassList, StringComparison.Ordinal) &&
                        _windowsProxy.HasActiveBackup())
                        return;

                    // A failed apply leaves the previous record untouched, so the next sync
                    // retries.
                    var manualResult = await _windowsProxy.ApplyManualProxyAsync(stats.ProxyEndpoint, bypassList, cancellationToken).ConfigureAwait(false);
                    if (manualResult.Success)
                    {
                        _userProxyAppliedForService = true;
                        _lastAppliedPacUrl = null;
                        _lastAppliedProxyServer = stats.ProxyEndpoint;
                        _lastAppliedBypassList = bypassList;
                        _lastAppliedProxyMode = bypass.WindowsProxyMode;
                        changed = true;
                    }
                }
            }
            else if (_userProxyAppliedForService ||
                     (_windowsProxy.HasActiveBackup() && stats.State == BypassEngineState.Stopped))
            {
                // If the restore fails, the flags stay set, so the next sync tries the restore
                // again.
                var restoreResult = await _windowsProxy.RestoreOriginalProxyAsync(cancellationToken).ConfigureAwait(false);
                if (restoreResult.Success)
                {
                    _userProxyAppliedForService = false;
                    _lastAppliedPacUrl = null;
                    _lastAppliedProxyServer = null;
                    _lastAppliedBypassList = null;
                    _lastAppliedProxyMode = null;
                    changed = true;
                }
            }
        }
        finally
        {
            _proxySyncGate.Release();
        }

        // Raised after the gate is released, so a handler that starts another sync does not wait
        // on this call.
        if (changed)
            StateChanged?.Invoke(this, GetStats());
    }

    /// <summary>
    /// When not connected, asks the client for one status refresh as a reconnect probe. Failures
    /// other than cancellation are logged and count as not connected; cancellation propagates.
    /// Returns the connection state after the probe.
    /// </summary>
    private async Task<bool> EnsureServiceConnectionFreshAsync(CancellationToken cancellationToken)
    {
        if (IsDelegatingToService)
            return true;

        try
        {
            await _serviceClient.RefreshStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Pre-command bypass service reconnect probe did not connect.");
        }

        return IsDelegatingToService;
    }

    /// <summary>
    /// Service path: flush settings to disk, ask the service to reload them, enable bypass, then
    /// refresh stats and the proxy. The reload reply is ignored; only the enable reply is reported,
    /// and a null reply becomes a failure message.
    /// </summary>
    public async Task<(bool Success, string Message)> StartAsync(CancellationToken cancellationToken = default)
    {
        if (!await EnsureServiceConnectionFreshAsync(cancellationToken).ConfigureAwait(false))
            return await _local.StartAsync(cancellationToken).ConfigureAwait(false);

        await _settings.FlushAsync(cancellationToken).ConfigureAwait(false);
        await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ReloadConfiguration, ProtocolVersion: 1), cancellationToken).ConfigureAwait(false);
        var response = await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.SetBypassEnabled, BoolValue: true, ProtocolVersion: 1), cancellationToken).ConfigureAwait(false);
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);

        return response is null
            ? (false, "Background service did not respond.")
            : (response.Success, response.Message);
    }

    /// <summary>
    /// The disable reply is ignored. The refresh that follows lets the proxy sync restore the
    /// user's original proxy once the service reports Stopped.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!await EnsureServiceConnectionFreshAsync(cancellationToken).ConfigureAwait(false))
        {
            await _local.StopAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.SetBypassEnabled, BoolValue: false, ProtocolVersion: 1), cancellationToken).ConfigureAwait(false);
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Same sequence as StartAsync, with a restart request in place of enable; only the restart
    /// reply is reported.
    /// </summary>
    public async Task<(bool Success, string Message)> RestartAsync(CancellationToken cancellationToken = default)
    {
        if (!await EnsureServiceConnectionFreshAsync(cancellationToken).ConfigureAwait(false))
            return await _local.RestartAsync(cancellationToken).ConfigureAwait(false);

        await _settings.FlushAsync(cancellationToken).ConfigureAwait(false);
        await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ReloadConfiguration, ProtocolVersion: 1), cancellationToken).ConfigureAwait(false);
        var response = await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.RestartBypassEngine, ProtocolVersion: 1), cancellationToken).ConfigureAwait(false);
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);

        return response is null
            ? (false, "Background service did not respond.")
            : (response.Success, response.Message);
    }

    /// <inheritdoc />
    public BypassMode ResolveModeForHost(string host) => _local.ResolveModeForHost(host);

    /// <inheritdoc />
    public string GeneratePacScript() => _local.GeneratePacScript();

    /// <summary>
    /// In service mode this returns only what the last refresh with includeEvents cached.
    /// </summary>
    public IReadOnlyList<BypassConnectionEvent> GetRecentEvents()
    {
        if (!IsDelegatingToService)
            return _local.GetRecentEvents();

        return System.Threading.Volatile.Read(ref _cachedServiceEvents);
    }

    /// <summary>
    /// Both caches are cleared in either mode. The service request is not awaited and takes no
    /// cancellation token, so its result and any failure are not observed here.
    /// </summary>
    public void ClearRecentEvents()
    {
        System.Threading.Volatile.Write(ref _cachedServiceEvents, Array.Empty<BypassConnectionEvent>());
        _local.ClearRecentEvents();

        if (IsDelegatingToService)
            _ = _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ClearBypassEvents, ProtocolVersion: 1));
    }

    /// <inheritdoc />
    public async Task<BypassTestResult> TestDomainBypassAsync(string host, CancellationToken cancellationToken = default)
        => await _local.TestDomainBypassAsync(host, cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<(bool Success, string Message)> DetectCloudflareWarpAsync(CancellationToken cancellationToken = default)
        => await _local.DetectCloudflareWarpAsync(cancellationToken).ConfigureAwait(false);

    /// <inheritdoc />
    public async Task<(bool Success, double LatencyMs, string Message)> TestUpstreamTunnelAsync(CancellationToken cancellationToken = default)
        => await _local.TestUpstreamTunnelAsync(cancellationToken).ConfigureAwait(false);

    /// <summary>
    /// Rules are always read from the local engine. In service mode, edits reach the service only
    /// through SyncConfigurationWithServiceAsync.
    /// </summary>
    public IReadOnlyList<BypassRule> GetRules() => _local.GetRules();

    /// <summary>
    /// The service is synced only when the local save succeeds; a failed save is returned without
    /// contacting it.
    /// </summary>
    public async Task<(bool Success, BypassRule Rule, string Message)> SaveRuleAsync(BypassRule rule, CancellationToken cancellationToken = default)
    {
        var result = await _local.SaveRuleAsync(rule, cancellationToken).ConfigureAwait(false);
        if (result.Success && IsDelegatingToService)
            await SyncConfigurationWithServiceAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    public async Task<bool> DeleteRuleAsync(string ruleId, CancellationToken cancellationToken = default)
    {
        var removed = await _local.DeleteRuleAsync(ruleId, cancellationToken).ConfigureAwait(false);
        if (removed && IsDelegatingToService)
            await SyncConfigurationWithServiceAsync(cancellationToken).ConfigureAwait(false);
        return removed;
    }

    /// <summary>
    /// The local call returns no result, so the sync runs whenever delegating.
    /// </summary>
    public async Task SetRuleEnabledAsync(string ruleId, bool enabled, CancellationToken cancellationToken = default)
    {
        await _local.SetRuleEnabledAsync(ruleId, enabled, cancellationToken).ConfigureAwait(false);
        if (IsDelegatingToService)
            await SyncConfigurationWithServiceAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task ResetBuiltInRulesAsync(CancellationToken cancellationToken = default)
    {
        await _local.ResetBuiltInRulesAsync(cancellationToken).ConfigureAwait(false);
        if (IsDelegatingToService)
            await SyncConfigurationWithServiceAsync(cancellationToken).ConfigureAwait(false);
    }

    public IReadOnlyList<string> GetDirectExclusions() => _local.GetDirectExclusions();

    public async Task<(bool Success, string Message)> AddDirectExclusionAsync(string pattern, CancellationToken cancellationToken = default)
    {
        var result = await _local.AddDirectExclusionAsync(pattern, cancellationToken).ConfigureAwait(false);
        if (result.Success && IsDelegatingToService)
            await SyncConfigurationWithServiceAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    public async Task<bool> RemoveDirectExclusionAsync(string pattern, CancellationToken cancellationToken = default)
    {
        var removed = await _local.RemoveDirectExclusionAsync(pattern, cancellationToken).ConfigureAwait(false);
        if (removed && IsDelegatingToService)
            await SyncConfigurationWithServiceAsync(cancellationToken).ConfigureAwait(false);
        return removed;
    }

    public IReadOnlyList<LearnedHostEntry> GetLearnedHosts() => _local.GetLearnedHosts();

    /// <summary>
    /// As with ClearRecentEvents, the service request is not awaited and its outcome is not
    /// observed.
    /// </summary>
    public void ClearLearnedHosts()
    {
        _local.ClearLearnedHosts();
        if (IsDelegatingToService)
            _ = _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ClearLearnedHosts, ProtocolVersion: 1));
    }

    public async Task<(bool Success, string Message)> PromoteLearnedHostAsync(
        string host,
        LearnedHostStrategy strategy,
        CancellationToken cancellationToken = default)
    {
        var result = await _local.PromoteLearnedHostAsync(host, strategy, cancellationToken).ConfigureAwait(false);
        if (result.Success && IsDelegatingToService)
            await SyncConfigurationWithServiceAsync(cancellationToken).ConfigureAwait(false);
        return result;
    }

    /// <summary>
    /// In service mode the local engine's RefreshSystemPacAsync is not called; a configuration sync
    /// and refresh take its place, and the proxy sync then applies any new PAC URL.
    /// </summary>
    public async Task RefreshSystemPacAsync(CancellationToken cancellationToken = default)
    {
        if (!IsDelegatingToService)
        {
            await _local.RefreshSystemPacAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        await SyncConfigurationWithServiceAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<BypassTestResult>> TestMultipleDomainsAsync(IEnumerable<string> hosts, CancellationToken cancellationToken = default)
        => await _local.TestMultipleDomainsAsync(hosts, cancellationToken).ConfigureAwait(false);

    /// <summary>Used from tray &quot;full restore&quot; to avoid bouncing the system service.</summary>
    public async Task StopLocalFallbackOnlyAsync(CancellationToken cancellationToken = default)
    {
        // Only the in-process engine is touched, and only if it is not already Stopped; the service
        // engine keeps running.
        if (_local.GetStats().State != BypassEngineState.Stopped)
            await _local.StopAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Handlers are detached before the local engine is disposed, so its shutdown events are not
    /// forwarded. The local engine and the gate are disposed here; the service client is only
    /// unsubscribed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        _local.StateChanged -= OnLocalStateChanged;
        _local.ConnectionProcessed -= OnLocalConnectionProcessed;
        _serviceClient.StateChanged -= OnServiceClientStateChanged;
        await _local.DisposeAsync().ConfigureAwait(false);
        _proxySyncGate.Dispose();
    }

    /// <summary>
    /// The order matters: the disk write must finish before ReloadConfiguration, and the refresh then
    /// re-syncs the system proxy with any new endpoint or PAC URL.
    /// </summary>
    private async Task SyncConfigurationWithServiceAsync(CancellationToken cancellationToken)
    {
        await _settings.FlushAsync(cancellationToken).ConfigureAwait(false);
        await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ReloadConfiguration, ProtocolVersion: 1), cancellationToken).ConfigureAwait(false);
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// In service mode, local engine state changes are dropped so they do not mix with service
    /// stats.
    /// </summary>
    private void OnLocalStateChanged(object? sender, BypassRuntimeStats stats)
    {
        if (!IsDelegatingToService)
            StateChanged?.Invoke(this, stats);
    }

    private void OnLocalConnectionProcessed(object? sender, BypassConnectionEvent ev)
    {
        if (!IsDelegatingToService)
            ConnectionProcessed?.Invoke(this, ev);
    }

    /// <summary>
    /// On disconnect, the cached service stats are cleared so that a later reconnect shows
    /// status-snapshot values instead of stale detailed stats until the next refresh. The event
    /// fires on every client state change, whether connecting or disconnecting.
    /// </summary>
    private void OnServiceClientStateChanged(object? sender, EventArgs e)
    {
        if (!IsDelegatingToService)
            System.Threading.Volatile.Write(ref _cachedServiceStats, null);

        StateChanged?.Invoke(this, GetStats());
    }

    /// <summary>
    /// Builds stats from the pipe status snapshot, keeping local values for anything the snapshot
    /// leaves blank or non-positive. A null snapshot returns the local stats unchanged. State is
    /// only Running or Stopped here, because the snapshot carries a bool.
    /// </summary>
    private static BypassRuntimeStats BuildFallbackStatsFromSnapshot(
        ServiceStatusSnapshot? snap,
        BypassRuntimeStats localFallback)
    {
        if (snap is null)
            return localFallback;

        var endpoint = string.IsNullOrWhiteSpace(snap.BypassEndpoint)
            ? localFallback.ProxyEndpoint
            : snap.BypassEndpoint;

        // Ports keep the local value when the snapshot reports zero or less, while
        // DpiBypassedConnections always comes from the snapshot. Example: a snapshot
        // BoundProxyPort of 0 with a local port of 8080 gives 8080.
        return localFallback with
        {
            State = snap.IsBypassRunning ? BypassEngineState.Running : BypassEngineState.Stopped,
            ProxyEndpoint = endpoint,
            PacUrl = string.IsNullOrWhiteSpace(snap.BypassPacUrl) ? localFallback.PacUrl : snap.BypassPacUrl,
            BoundProxyPort = snap.BoundProxyPort > 0 ? snap.BoundProxyPort : localFallback.BoundProxyPort,
            BoundPacPort = snap.BoundPacPort > 0 ? snap.BoundPacPort : localFallback.BoundPacPort,
            DpiBypassedConnections = snap.DpiBypassedConnections
        };
    }
}
