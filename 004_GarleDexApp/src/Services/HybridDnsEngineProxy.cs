/*
 * Routes every DNS engine command from the UI either to the background service over IPC or to the
 * embedded local engine, choosing by whether the service client is currently connected. Commands
 * that change state (start, stop, restart, resolver switch) first make one reconnect attempt,
 * while queries and captive-portal commands decide on the current connection alone. After each
 * service call, RefreshFromServiceAsync pulls detailed stats into a shared cache that GetStats
 * serves while connected. Both engines' change events are merged into one StateChanged stream, and
 * the cache is dropped on disconnect so old service numbers are not shown again after a reconnect.
 */
using System.Net;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;
using GarleDex.DNS.Proxy;

namespace GarleDex.App.Services;

/// <summary>
/// Unified DNS engine API for the UI. When the service is connected, stats and status come from the
/// service client (service is authoritative); otherwise the embedded engine answers locally.
/// </summary>
public sealed class HybridDnsEngineProxy : IDnsEngine, IAsyncDisposable
{
    private readonly DnsEngineService _local;
    private readonly IServiceClient _serviceClient;
    private readonly ISettingsService _settings;
    private readonly ILogger<HybridDnsEngineProxy> _logger;
    /// <summary>
    /// Last stats received from the service; it is read and written with Volatile/Interlocked
    /// because events and async continuations touch it from different threads, and null means no
    /// refresh has succeeded since the last connect.
    /// </summary>
    private DnsEngineRuntimeStats? _cachedServiceStats;
    /// <summary>
    /// Set to 1 by the first DisposeAsync call through Interlocked.Exchange; an int is used because
    /// Interlocked does not work on bool.
    /// </summary>
    private int _disposed;

    public HybridDnsEngineProxy(
        DnsEngineService local,
        IServiceClient serviceClient,
        ISettingsService settings,
        ILogger<HybridDnsEngineProxy> logger)
    {
        _local = local;
        _serviceClient = serviceClient;
        _settings = settings;
        _logger = logger;
        // Both subscriptions are removed in DisposeAsync; OnLocalStateChanged only forwards local
        // events while the service is disconnected.
        _local.StateChanged += OnLocalStateChanged;
        _serviceClient.StateChanged += OnServiceClientStateChanged;
    }

    public bool IsDelegatingToService => _serviceClient.ConnectionState == ServiceConnectionState.Connected;

    public event EventHandler<DnsEngineRuntimeStats>? StateChanged;

    public DnsEngineRuntimeStats GetStats()
    {
        if (!IsDelegatingToService)
        {
            return _local.GetStats();
        }

        // Before the first refresh succeeds, the cache is empty, so a view is built from the
        // client's last status snapshot on top of the local stats.
        var cached = Volatile.Read(ref _cachedServiceStats);
        return cached ?? BuildFallbackStatsFromSnapshot(_serviceClient.LastStatus, _local.GetStats());
    }

    /// <summary>Refreshes the cached runtime stats from the service (detailed counters and resolver names).</summary>
    public async Task<DnsEngineRuntimeStats?> RefreshFromServiceAsync(CancellationToken cancellationToken = default)
    {
        if (!IsDelegatingToService)
        {
            return null;
        }

        var response = await _serviceClient.SendAsync(
            new IpcRequest(IpcRequestKind.GetEngineDetailedStats),
            cancellationToken).ConfigureAwait(false);

        // A null response leaves the cache as it was and raises no event.
        if (response is null)
        {
            return null;
        }

        DnsEngineRuntimeStats? parsed = null;
        if (!string.IsNullOrWhiteSpace(response.Message))
        {
            try
            {
                // Message carries the serialized stats; if it is empty or is not valid JSON, the
                // coarser Status snapshot from the same response is used instead.
                parsed = JsonSerializer.Deserialize<DnsEngineRuntimeStats>(response.Message, SettingsJson.Options);
            }
            catch (JsonException ex)
            {
                _logger.LogDebug(ex, "Could not deserialize detailed DNS engine stats from service.");
            }
        }

        var next = parsed ?? BuildFallbackStatsFromSnapshot(response.Status, _local.GetStats());
        // The swap returns the old value so the event fires only when the new stats differ under
        // record value equality, which stops an unchanged poll from redrawing subscribers.
        var previous = Interlocked.Exchange(ref _cachedServiceStats, next);
        if (!Equals(previous, next))
        {
            StateChanged?.Invoke(this, next);
        }

        return next;
    }

    /// <summary>
    /// Returns true when already connected; otherwise makes a single status probe. Cancellation
    /// propagates, and any other error is logged and counts as not connected, so the caller falls
    /// back to the local engine.
    /// </summary>
    private async Task<bool> EnsureServiceConnectionFreshAsync(CancellationToken cancellationToken)
    {
        if (IsDelegatingToService)
        {
            return true;
        }

        try
        {
            await _serviceClient.RefreshStatusAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "Pre-command service reconnect probe did not connect.");
        }

        return IsDelegatingToService;
    }

    public async Task<(bool enabled, string? error)> StartAsync(CancellationToken cancellationToken = default)
    {
        if (!await EnsureServiceConnectionFreshAsync(cancellationToken).ConfigureAwait(false))
        {
            return await _local.StartAsync(cancellationToken).ConfigureAwait(false);
        }

        // Pending settings are written and the service is told to reload before the start command,
        // so the engine starts with the current configuration; the reload response itself is not
        // checked.
        await _settings.FlushAsync(cancellationToken).ConfigureAwait(false);
        await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ReloadConfiguration), cancellationToken).ConfigureAwait(false);
        // SetEngineEnabled with false is the stop command; true here means start.
        var response = await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.SetEngineEnabled, true), cancellationToken).ConfigureAwait(false);
        // Runs whatever the outcome so the cache and subscribers reflect the service state after
        // the command.
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);
        return response is null
            ? (false, "Background service did not respond.")
            : (response.Success, response.Message);
    }

    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        if (!await EnsureServiceConnectionFreshAsync(cancellationToken).ConfigureAwait(false))
        {
            await _local.StopAsync(cancellationToken).ConfigureAwait(false);
            return;
        }

        var response = await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.SetEngineEnabled, false), cancellationToken).ConfigureAwait(false);
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);
        // Unlike the tuple-returning commands, a missing or unsuccessful response is reported by
        // throwing, with the service message when there is one.
        if (response?.Success != true)
        {
            throw new InvalidOperationException(response?.Message ?? "DNS service did not confirm restoration.");
        }
    }

    public async Task<(bool enabled, string? error)> RestartAsync(CancellationToken cancellationToken = default)
    {
        if (!await EnsureServiceConnectionFreshAsync(cancellationToken).ConfigureAwait(false))
        {
            return await _local.RestartAsync(cancellationToken).ConfigureAwait(false);
        }

        await _settings.FlushAsync(cancellationToken).ConfigureAwait(false);
        await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ReloadConfiguration), cancellationToken).ConfigureAwait(false);
        var response = await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.RestartEngine), cancellationToken).ConfigureAwait(false);
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);
        return response is null
            ? (false, "Background service did not respond.")
            : (response.Success, response.Message);
    }

    public async Task<(bool enabled, string? error)> SwitchResolverAsync(string resolverId, CancellationToken cancellationToken = default)
    {
        if (!await EnsureServiceConnectionFreshAsync(cancellationToken).ConfigureAwait(false))
        {
            return await _local.SwitchResolverAsync(resolverId, cancellationToken).ConfigureAwait(false);
        }

        // The resolver id rides along as the ReloadConfiguration payload; the settings are flushed
        // first so the service applies the switch on top of the current file.
        await _settings.FlushAsync(cancellationToken).ConfigureAwait(false);
        var response = await _serviceClient.SendAsync(
            new IpcRequest(IpcRequestKind.ReloadConfiguration, StringValue: resolverId),
            cancellationToken).ConfigureAwait(false);
        // Settings are re-read from disk only after a confirmed switch, so the in-app settings
        // match the file the service acted on.
        if (response?.Success == true)
        {
            await _settings.ReloadFromDiskAsync(cancellationToken).ConfigureAwait(false);
        }
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);
        return response is null
            ? (false, "Background service did not respond.")
            : (response.Success, response.Message);
    }

    public async Task<DnsQueryResult> ProbeActiveResolverAsync(CancellationToken cancellationToken = default)
    {
        // No reconnect probe is made here, so while the service is disconnected the probe runs
        // against the embedded engine.
        if (!IsDelegatingToService)
        {
            return await _local.ProbeActiveResolverAsync(cancellationToken).ConfigureAwait(false);
        }

        IpcResponse? response = await _serviceClient.SendAsync(
            new IpcRequest(IpcRequestKind.ProbeActiveResolver),
            cancellationToken).ConfigureAwait(false);
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);

        if (response?.Message is not null)
        {
            try
            {
                var result = JsonSerializer.Deserialize<DnsQueryResult>(
                    response.Message,
                    SettingsJson.Options);
                if (result is not null)
                {
                    return result;
                }
            }
            catch (JsonException ex)
            {
                _logger.LogDebug(ex, "Could not deserialize probe result from service.");
            }
        }

        // When there is no usable result, one is put together from the current stats: success
        // follows the response flag, no addresses are listed, latency falls back to 0, and the
        // error text is the raw message or a no-response note.
        var stats = GetStats();
        return new DnsQueryResult(
            response?.Success == true,
            [],
            stats.LastLatencyMs ?? 0,
            stats.ActiveResolverId,
            stats.ActiveProtocol,
            response?.Message ?? (response is null ? "Background service did not respond." : null));
    }

    public async Task<(bool success, double latencyMs, string summary)> TestLocalProxyAsync(
        CancellationToken cancellationToken = default)
    {
        if (!IsDelegatingToService)
        {
            return await _local.TestLocalProxyAsync(cancellationToken).ConfigureAwait(false);
        }

        var response = await _serviceClient.SendAsync(
            new IpcRequest(GarleDex.Core.Ipc.IpcRequestKind.TestLocalProxy),
            cancellationToken).ConfigureAwait(false);
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);
        // The service returns a JSON LocalProxyTestResult in Message; if that cannot be read,
        // success comes from the response flag with latency 0 and the message, or "Completed.", as
        // the summary.
        if (response?.Message is not null)
        {
            try
            {
                var result = JsonSerializer.Deserialize<LocalProxyTestResult>(
                    response.Message,
                    SettingsJson.Options);
                if (result is not null)
                {
                    return (result.Success, result.LatencyMs, result.Summary);
                }
            }
            catch (JsonException ex)
            {
                _logger.LogDebug(ex, "Could not deserialize local proxy test result from service.");
            }
        }

        return response is null
            ? (false, 0, "Background service did not respond.")
            : (response.Success, 0, response.Message ?? "Completed.");
    }

    /// <summary>
    /// Host resolution always goes to the embedded engine, whether or not the service is connected.
    /// </summary>
    public Task<IReadOnlyList<IPAddress>> ResolveHostAsync(
        string host,
        bool includeIpv6 = false,
        CancellationToken cancellationToken = default) =>
        _local.ResolveHostAsync(host, includeIpv6, cancellationToken);

    public async Task<(bool success, string? error)> PauseForCaptivePortalAsync(
        TimeSpan duration,
        CancellationToken cancellationToken = default)
    {
        if (!IsDelegatingToService)
        {
            return await _local.PauseForCaptivePortalAsync(duration, cancellationToken).ConfigureAwait(false);
        }

        // The duration is sent as whole seconds with a 30-second floor, for example 10 s sends
        // "30" and 90.7 s sends "90".
        var seconds = ((int)Math.Max(30, duration.TotalSeconds)).ToString(System.Globalization.CultureInfo.InvariantCulture);
        var response = await _serviceClient.SendAsync(
            new IpcRequest(IpcRequestKind.PauseCaptivePortal, StringValue: seconds),
            cancellationToken).ConfigureAwait(false);
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);
        return response is null
            ? (false, "Background service did not respond.")
            : (response.Success, response.Message);
    }

    public async Task<(bool success, string? error)> ResumeFromCaptivePortalAsync(
        CancellationToken cancellationToken = default)
    {
        if (!IsDelegatingToService)
        {
            return await _local.ResumeFromCaptivePortalAsync(cancellationToken).ConfigureAwait(false);
        }

        var response = await _serviceClient.SendAsync(
            new IpcRequest(IpcRequestKind.ResumeCaptivePortal),
            cancellationToken).ConfigureAwait(false);
        await RefreshFromServiceAsync(cancellationToken).ConfigureAwait(false);
        return response is null
            ? (false, "Background service did not respond.")
            : (response.Success, response.Message);
    }

    /// <summary>
    /// UI teardown only: stops the embedded fallback engine if it is running, without sending a
    /// restore command to the service.
    /// </summary>
    public async Task StopLocalFallbackOnlyAsync(CancellationToken cancellationToken = default)
    {
        // Works on the local engine alone and skips the stop call when it is already stopped.
        if (_local.GetStats().State != DnsEngineState.Stopped)
        {
            await _local.StopAsync(cancellationToken).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        // Handlers are removed before the local engine is disposed, so no merged event is raised
        // during teardown; only the embedded engine is disposed here.
        _local.StateChanged -= OnLocalStateChanged;
        _serviceClient.StateChanged -= OnServiceClientStateChanged;
        await _local.DisposeAsync().ConfigureAwait(false);
    }

    private void OnLocalStateChanged(object? sender, DnsEngineRuntimeStats stats)
    {
        if (!IsDelegatingToService)
        {
            StateChanged?.Invoke(this, stats);
        }
    }

    private void OnServiceClientStateChanged(object? sender, EventArgs e)
    {
        // Clearing the cache on disconnect means that after a reconnect GetStats falls back to the
        // status snapshot until a new refresh arrives, instead of serving numbers from the earlier
        // session.
        if (!IsDelegatingToService)
        {
            // Prevent subscribers from seeing stale service stats.
            Volatile.Write(ref _cachedServiceStats, null);
        }

        // Push the latest merged view.
        StateChanged?.Invoke(this, GetStats());
    }

    private static DnsEngineRuntimeStats BuildFallbackStatsFromSnapshot(
        ServiceStatusSnapshot? snap,
        DnsEngineRuntimeStats localFallback)
    {
        if (snap is null)
        {
            return localFallback;
        }

        // The snapshot holds the protocol as text and is matched to the enum ignoring case; text
        // that does not parse keeps the local engine's protocol.
        var protocol = Enum.TryParse<DnsProtocol>(snap.ActiveProtocol, ignoreCase: true, out var parsed)
            ? parsed
            : localFallback.ActiveProtocol;

        // Fields that can be null in the snapshot keep the local values when absent, but counters,
        // flags and LastError are always taken from the snapshot, so a null LastError there clears
        // any local error.
        return localFallback with
        {
            State = snap.EngineState,
            ActiveResolverId = snap.ActiveResolverId ?? localFallback.ActiveResolverId,
            ActiveResolverName = snap.ActiveResolverName ?? localFallback.ActiveResolverName,
            ActiveProtocol = protocol,
            ListenEndpoint = snap.ListenEndpoint ?? localFallback.ListenEndpoint,
            TotalQueries = snap.TotalQueries,
            BlockedQueries = snap.BlockedQueries,
            CacheHits = snap.CacheHits,
            CacheHitRatioPercent = snap.CacheHitRatioPercent,
            RewrittenQueries = snap.RewrittenQueries,
            StaleCacheHits = snap.StaleCacheHits,
            PrefetchCount = snap.PrefetchCount,
            LastLatencyMs = snap.LastLatencyMs,
            HasAdapterBackup = snap.HasAdapterBackup,
            ActiveVpnAdapterName = snap.ActiveVpnAdapterName,
            IsCaptivePortalPaused = snap.IsCaptivePortalPaused,
            LastError = snap.LastError
        };
    }
}
