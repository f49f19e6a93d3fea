using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Ipc;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.Core.Security;

namespace GarleDex.Service;

/// <summary>
/// In-memory runtime state for the privileged service.
/// This is the single source of truth that the UI queries over IPC.
/// </summary>
public sealed class ServiceStateManager : GarleDex.Core.Ipc.IServiceIpcHandler
{
    /// <summary>
    /// The settings service, DNS engine and Windows DNS manager are required and are used without
    /// null checks throughout.
    /// </summary>
    private readonly GarleDex.Core.Configuration.ISettingsService _settings;
    private readonly GarleDex.Core.Interfaces.IDnsEngine _dnsEngine;
    private readonly GarleDex.Core.Interfaces.IWindowsDnsManager _windowsDns;
    /// <summary>
    /// The nullable backends from here down are optional constructor arguments. HandleAsync checks
    /// each one for null and either fails with a code such as BypassUnavailable or
    /// FirewallUnavailable, or answers with an empty or no-op result.
    /// </summary>
    private readonly GarleDex.Core.Interfaces.IGamingEngineService? _gamingEngine;
    private readonly GarleDex.Core.Interfaces.IBypassEngineService? _bypassEngine;
    private readonly GarleDex.Core.Interfaces.IWindowsFirewallManager? _firewallManager;
    private readonly GarleDex.Core.Interfaces.IDnsReverseLookupCache? _reverseLookupCache;
    private readonly GarleDex.Core.Interfaces.INetworkInfoService? _networkInfo;
    private readonly GarleDex.Core.Interfaces.IResolverLibraryService? _resolverLibrary;
    private readonly GarleDex.Core.Interfaces.INetworkDiagnosticsService? _diagnostics;
    private readonly GarleDex.Core.Interfaces.IDnsFailoverService? _failover;
    private readonly GarleDex.Core.Interfaces.IDnsFilteringService? _filtering;
    private readonly GarleDex.Core.Interfaces.IDnsCacheService? _cache;
    private readonly GarleDex.DNS.DnsCrypt.IDnsCryptProxyManager? _dnsCryptManager;
    private readonly Microsoft.Extensions.Logging.ILogger<GarleDex.Service.ServiceStateManager> _logger;
    /// <summary>
    /// Computed once in the constructor and sent as ServiceVersion in every snapshot.
    /// </summary>
    private readonly string _version;

    /// <summary>Gaming Mode delegates to <see cref="IGamingEngineService"/> when available.</summary>
    private bool _gamingModeEnabled;

    /// <summary>
    /// Captured once at construction. It is reported as StartedAt and used as the session start
    /// when no diagnostics service supplies analytics.
    /// </summary>
    private readonly DateTimeOffset _startedAt = DateTimeOffset.UtcNow;
    /// <summary>
    /// Guards _gamingModeEnabled, which InitializeFromSettingsAsync and the SetGamingMode request
    /// write and BuildSnapshot reads. It is held only around those reads and writes and never
    /// across an await.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Only settings, DNS engine, Windows DNS manager and logger must be given. The other backends
    /// default to null, so the service can be composed with any subset of them.
    /// </summary>
    public ServiceStateManager(
        GarleDex.Core.Configuration.ISettingsService settings,
        GarleDex.Core.Interfaces.IDnsEngine dnsEngine,
        GarleDex.Core.Interfaces.IWindowsDnsManager windowsDns,
        Microsoft.Extensions.Logging.ILogger<GarleDex.Service.ServiceStateManager> logger,
        GarleDex.Core.Interfaces.IGamingEngineService? gamingEngine = null,
        GarleDex.Core.Interfaces.IBypassEngineService? bypassEngine = null,
        GarleDex.Core.Interfaces.IWindowsFirewallManager? firewallManager = null,
        GarleDex.Core.Interfaces.IDnsReverseLookupCache? reverseLookupCache = null,
        GarleDex.Core.Interfaces.INetworkInfoService? networkInfo = null,
        GarleDex.Core.Interfaces.IResolverLibraryService? resolverLibrary = null,
        GarleDex.Core.Interfaces.INetworkDiagnosticsService? diagnostics = null,
        GarleDex.Core.Interfaces.IDnsFailoverService? failover = null,
        GarleDex.Core.Interfaces.IDnsFilteringService? filtering = null,
        GarleDex.Core.Interfaces.IDnsCacheService? cache = null,
        GarleDex.DNS.DnsCrypt.IDnsCryptProxyManager? dnsCryptManager = null)
    {
        _settings = settings;
        _dnsEngine = dnsEngine;
        _windowsDns = windowsDns;
        _logger = logger;
        _gamingEngine = gamingEngine;
        _bypassEngine = bypassEngine;
        _firewallManager = firewallManager;
        _reverseLookupCache = reverseLookupCache;
        _networkInfo = networkInfo;
        _resolverLibrary = resolverLibrary;
        _diagnostics = diagnostics;
        _failover = failover;
        _filtering = filtering;
        _cache = cache;
        _dnsCryptManager = dnsCryptManager;
        // Any build metadata after '+' is cut off, so '2.1.0+abc' becomes '2.1.0'. A version
        // without '+' is kept whole, and the literal fallback is used when the attribute is
        // missing.
        _version = typeof(GarleDex.Service.ServiceStateManager).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion?.Split('+')[0] ?? "1.8.7";
    }

    /// <summary>
    /// Applies persisted <see cref="AppSettings"/> to runtime backends (auto-start only).
    /// </summary>
    public async System.Threading.Tasks.Task InitializeFromSettingsAsync(
        System.Threading.CancellationToken cancellationToken = default)
    {
        // The settings snapshot is read once here and re-read only after the listener address is
        // changed below.
        var settings = _settings.Current;

        lock (_sync)
        {
            // The flag starts true if startup gaming is configured or the gaming engine already
            // reports gaming on; otherwise it starts false.
            _gamingModeEnabled = settings.General.EnableGamingModeOnStartup ||
                                 _gamingEngine?.IsGamingModeEnabled == true;
        }

        // Gaming is only switched on here, never off. Without a gaming engine, the startup setting
        // lives only in the local flag, and BuildSnapshot reports that flag.
        if (settings.General.EnableGamingModeOnStartup && _gamingEngine is not null)
        {
            await _gamingEngine.SetGamingModeAsync(true, cancellationToken)
                .ConfigureAwait(false);
        }

        // Runs before any auto-start, with proxyIsRunning false, so leftover adapter DNS state from a prior
        // crash is dealt with before the engine touches adapters again.
        await _windowsDns.RecoverAfterCrashIfNeededAsync(proxyIsRunning: false, cancellationToken)
            .ConfigureAwait(false);

        // The logged autoBypass value is the same two-part condition checked before starting the
        // bypass engine below.
        _logger.LogInformation(
            "Service initialized from settings (autoStartDns={AutoStart}, autoBypass={AutoBypass}, " +
            "leakGuard={LeakGuard}, gamingOnStartup={Gaming})",
            settings.General.AutoStartDnsEngine,
            settings.Bypass.IsBypassEnabled && settings.Bypass.AutoStartWithDnsEngine,
            settings.Connections.EnableDnsLeakGuard,
            settings.General.EnableGamingModeOnStartup);

        // Bypass start and the firewall resync happen only inside this branch. With DNS auto-start
        // off, initialization ends after crash recovery and logging.
        if (settings.General.AutoStartDnsEngine)
        {
            // Pick an alternate loopback address when 127.0.0.1:53 is occupied
            // by ICS / system resolver, so auto-start does not loop on LoopbackPortInUse.
            var dnsSettings = settings.Dns;
            if (string.Equals(dnsSettings.ListenAddress, "127.0.0.1",
                    StringComparison.OrdinalIgnoreCase) &&
                dnsSettings.ListenPort == 53 &&
                GarleDex.DNS.Proxy.PortConflictDetector.CheckConflict(
                    System.Net.IPAddress.Loopback, 53) is not null)
            {
                var altIp = GarleDex.DNS.Proxy.PortConflictDetector
                    .FindAvailableLoopbackForPort53(System.Net.IPAddress.Loopback);
                // If no alternate loopback is free, settings are left unchanged and the engine
                // start is attempted with the original address.
                if (altIp is not null)
                {
                    _logger.LogInformation(
                        "Service startup: Port 53 on 127.0.0.1 is busy; auto-selecting alternate loopback {AltIp}:53.",
                        altIp);
                    // The change is persisted through the settings service, not just applied to
                    // the local copy. The alternate address becomes the saved listen address,
                    // EnableIpv6 is cleared and ConfigureWindowsAdapter is set, so later starts
                    // use the same values.
                    await _settings.UpdateAsync(s =>
                    {
                        s.Dns.ListenAddress = altIp;
                        s.Dns.EnableIpv6 = false;
                        s.Dns.ConfigureWindowsAdapter = true;
                    }, cancellationToken).ConfigureAwait(false);
                    settings = _settings.Current; // refresh after the mutation
                }
            }

            // A failed start is only logged. Initialization does not throw, and the bypass start
            // and firewall resync are skipped.
            var (ok, error) = await _dnsEngine.StartAsync(cancellationToken).ConfigureAwait(false);
            if (!ok)
            {
                _logger.LogWarning("Auto-start DNS engine did not succeed: {Error}", error);
            }
            else
            {
                // Bypass auto-start needs all three: bypass enabled, auto-start-with-DNS set, and
                // a registered bypass engine.
                if (settings.Bypass.IsBypassEnabled &&
                    settings.Bypass.AutoStartWithDnsEngine &&
                    _bypassEngine is not null
                    )
                {
                    // A bypass failure is only logged and does not stop the firewall resync that
                    // follows.
                    var (byPassOk, byPassError) = await _bypassEngine.StartAsync(cancellationToken)
                        .ConfigureAwait(false);
                    if (!byPassOk)
                    {
                        _logger.LogWarning(
                            "Auto-start Bypass engine did not succeed: {Error}", byPassError);
                    }
                }

                // Runs whether or not the bypass engine started, using the possibly refreshed
                // settings, so it sees the alternate listen address if one was chosen.
                await ReapplySecurityShieldOnStartupAsync(settings, cancellationToken)
                    .ConfigureAwait(false);
            }
        }
    }

    /// <summary>
    /// When DNS leak guard is enabled, restore WFP Security Shield rules on service boot
    /// without requiring the UI/client thread to send an explicit firewall-sync IPC call.
    /// </summary>
    private async System.Threading.Tasks.Task ReapplySecurityShieldOnStartupAsync(
        GarleDex.Core.Configuration.AppSettings current,
        System.Threading.CancellationToken cancellationToken)
    {
        var connections = current.Connections;
        // Returns without doing anything when no firewall manager is registered or leak guard is
        // off. This method only applies rules and never clears them.
        if (_firewallManager is null || !connections.EnableDnsLeakGuard)
        {
            return;
        }

        try
        {
            // The resolver allow list comes from the resolver library's primary and secondary
            // resolvers, not from the DNS settings.
            var allowedResolvers = BuildAllowedResolverIps();
            // Built from whatever is available. When the network info or resolver library service
            // is absent, null is passed in its place.
            var context = GarleDex.Core.Security.ProtectedIpContext.Build(
                _networkInfo?.GetSnapshot(),
                _resolverLibrary?.GetAll(),
                current.Dns,
                current.Bypass,
                _reverseLookupCache);

            // Blocked rules and apps come from the persisted connection settings. Leak guard is
            // forced on and emergency lockdown is forced off.
            var request = new GarleDex.Core.Models.FirewallSyncRequestPayload(
                connections.BlockedRules,
                connections.BlockedApps,
                EnableDnsLeakGuard: true,
                EnableEmergencyLockdown: false,
                AllowedDnsResolverIps: allowedResolvers);

            // The sync result is only logged. A result with Success false does not change what
            // startup does next.
            var result = await _firewallManager.SyncSecurityPoliciesAsync(
                    request, context, cancellationToken)
                .ConfigureAwait(false);

            _logger.LogInformation(
                "Startup Security Shield sync (LeakGuard=true): success={Success}, message={Message}",
                result.Success,
                result.Message);
        }
        catch (System.Exception ex) when (ex is not System.OperationCanceledException)
        {
            // Any failure other than cancellation is logged and swallowed so service startup
            // continues. OperationCanceledException is excluded by the filter and reaches the
            // caller.
            _logger.LogWarning(ex, "Startup Security Shield auto-sync failed safely.");
        }
    }

    /// <summary>
    /// Collects PrimaryIp, SecondaryIp and PrimaryIpv6 of the primary resolver, then the same three
    /// of the secondary resolver, skipping null, empty or whitespace values. For example, a primary
    /// with only PrimaryIp A and a secondary with PrimaryIp B and SecondaryIp C gives [A, B, C].
    /// </summary>
    private System.Collections.Generic.List<string> BuildAllowedResolverIps()
    {
        var list = new System.Collections.Generic.List<string>();
        // Without a resolver library the result is an empty list, not null, and the firewall
        // request carries that empty list.
        if (_resolverLibrary is null)
        {
            return list;
        }

        var resolvers = new[]
        {
            _resolverLibrary.GetPrimaryResolver(),
            _resolverLibrary.GetSecondaryResolver(),
        };
        foreach (var endpoint in resolvers)
        {
            if (!string.IsNullOrWhiteSpace(endpoint.PrimaryIp))
            {
                list.Add(endpoint.PrimaryIp!);
            }

            if (!string.IsNullOrWhiteSpace(endpoint.SecondaryIp))
            {
                list.Add(endpoint.SecondaryIp!);
            }

            if (!string.IsNullOrWhiteSpace(endpoint.PrimaryIpv6))
            {
                list.Add(endpoint.PrimaryIpv6!);
            }
        }

        return list;
    }

    /// <summary>
    /// Reads DNS and bypass stats fresh on every call, so nothing is cached between requests.
    /// </summary>
    public GarleDex.Core.Ipc.ServiceStatusSnapshot GetSnapshot()
    {
        var stats = _dnsEngine.GetStats();
        var bypassStats = _bypassEngine?.GetStats();
        return BuildSnapshot(stats, bypassStats);
    }

    /// <summary>
    /// Merges the DNS stats, optional bypass stats and gaming flag into the IPC status record. The
    /// bypass fields become null, 0 or false when bypassStats is null.
    /// </summary>
    private GarleDex.Core.Ipc.ServiceStatusSnapshot BuildSnapshot(
        GarleDex.Core.Models.DnsEngineRuntimeStats stats,
        GarleDex.Core.Models.BypassRuntimeStats? bypassStats)
    {
        bool gaming;
        lock (_sync)
        {
            // A registered gaming engine's own flag takes precedence. The local field is read only
            // when no engine exists.
            gaming = _gamingEngine?.IsGamingModeEnabled ?? _gamingModeEnabled;
        }

        // IsEngineEnabled counts Starting as enabled along with Running and Degraded.
        // IsBypassRunning counts only Running and Degraded, and it is false when there are no
        // bypass stats because a null state matches neither pattern.
        return new GarleDex.Core.Ipc.ServiceStatusSnapshot
        {
            ServiceVersion = _version,
            StartedAt = _startedAt,
            EngineState = stats.State,
            IsEngineImplemented = true,
            IsEngineEnabled = stats.State is
                GarleDex.Core.Ipc.DnsEngineState.Running or
                GarleDex.Core.Ipc.DnsEngineState.Degraded or
                GarleDex.Core.Ipc.DnsEngineState.Starting,
            IsGamingModeEnabled = gaming,
            ActiveResolverId = stats.ActiveResolverId,
            ActiveResolverName = stats.ActiveResolverName,
            ActiveProtocol = stats.ActiveProtocol.ToString(),
            ListenEndpoint = stats.ListenEndpoint,
            TotalQueries = stats.TotalQueries,
            LastLatencyMs = stats.LastLatencyMs,
            HasAdapterBackup = stats.HasAdapterBackup,
            LastError = stats.LastError,
            IsBypassRunning = bypassStats?.State is
                GarleDex.Core.Models.BypassEngineState.Running or
                GarleDex.Core.Models.BypassEngineState.Degraded,
            BypassEndpoint = bypassStats?.ProxyEndpoint,
            DpiBypassedConnections = bypassStats?.DpiBypassedConnections ?? 0,
            BypassPacUrl = bypassStats?.PacUrl,
            BoundProxyPort = bypassStats?.BoundProxyPort ?? 0,
            BoundPacPort = bypassStats?.BoundPacPort ?? 0,
            BlockedQueries = stats.BlockedQueries,
            CacheHits = stats.CacheHits,
            CacheHitRatioPercent = stats.CacheHitRatioPercent,
            RewrittenQueries = stats.RewrittenQueries,
            StaleCacheHits = stats.StaleCacheHits,
            PrefetchCount = stats.PrefetchCount,
            ActiveVpnAdapterName = stats.ActiveVpnAdapterName,
            IsCaptivePortalPaused = stats.IsCaptivePortalPaused,
            BlockedQueriesPerMinute = _diagnostics?.GetBlockedQueriesPerMinute() ?? 0
        };
    }

    /// <summary>
    /// Dispatches one IPC request by Kind. Each branch returns success, a snapshot taken after its
    /// action, and on failure a short error code plus a message or JSON. Successful data queries
    /// put their JSON in that same last slot with a null code.
    /// </summary>
    public async System.Threading.Tasks.Task<GarleDex.Core.Ipc.IpcResponse> HandleAsync(
        GarleDex.Core.Ipc.IpcRequest request,
        System.Threading.CancellationToken cancellationToken = default)
    {
        // A null request throws ArgumentNullException. Exceptions from the backends or from JSON
        // parsing are not caught in any branch and propagate out of this method.
        ArgumentNullException.ThrowIfNull(request);

        switch (request.Kind)
        {
            case GarleDex.Core.Ipc.IpcRequestKind.GetStatus:
                // GetStatus has no side effects beyond reading stats.
                return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot());

            case GarleDex.Core.Ipc.IpcRequestKind.SetEngineEnabled:
                {
                    // A missing BoolValue is treated as a request to start.
                    if (request.BoolValue ?? true)
                    {
                        var (ok, error) = await _dnsEngine.StartAsync(cancellationToken).ConfigureAwait(false);
                        return new GarleDex.Core.Ipc.IpcResponse(ok, GetSnapshot(),
                            ok ? null : "EngineStartFailed", error);
                    }

                    // Stopping always reports success.
                    await _dnsEngine.StopAsync(cancellationToken).ConfigureAwait(false);
                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot());
                }

            case GarleDex.Core.Ipc.IpcRequestKind.RestartEngine:
                {
                    // Both outcomes carry a snapshot taken after the restart attempt. Only a
                    // failure adds the EngineRestartFailed code and the engine's error text.
                    var (ok, error) = await _dnsEngine.RestartAsync(cancellationToken).ConfigureAwait(false);
                    return new GarleDex.Core.Ipc.IpcResponse(ok, GetSnapshot(),
                        ok ? null : "EngineRestartFailed", error);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.ReloadConfiguration:
                {
                    // The engine reports the saved resolver, so its id is taken before the reload.
                    var engineResolverId = _dnsEngine.GetStats().ActiveResolverId;
                    // Reload from disk first so CLI writes that updated settings.json
                    // out-of-process are picked up by a running service.
                    await _settings.ReloadFromDiskAsync(cancellationToken).ConfigureAwait(false);
                    // The log level is reapplied from the freshly loaded settings. Blocklists are
                    // then reloaded from disk when a filtering service exists.
                    GarleDex.Infrastructure.Logging.LoggingSetup.SetLevel(_settings.Current.Performance.LogLevel);
                    _filtering?.ReloadBlocklistsFromDisk();

                    // An explicit resolver id in StringValue takes priority. The engine is
                    // switched to it and the response returns at once, so the saved-resolver
                    // comparison and the PAC refresh below are skipped.
                    var switchId = request.StringValue;
                    if (!string.IsNullOrWhiteSpace(switchId))
                    {
                        var (switchOk, switchError) = await _dnsEngine
                            .SwitchResolverAsync(switchId!, cancellationToken)
                            .ConfigureAwait(false);
                        return new GarleDex.Core.Ipc.IpcResponse(
                            switchOk, GetSnapshot(),
                            switchOk ? null : "SwitchResolverFailed",
                            switchError);
                    }

                    // Otherwise the engine moves to the saved resolver only if one is set and it
                    // differs, ignoring case, from the id read before the reload. Example: engine
                    // on 'quad9' and saved 'cloudflare' switches; saved 'QUAD9' does not.
                    var desiredResolverId = _settings.Current.Dns.ActiveResolverId;
                    if (!string.IsNullOrWhiteSpace(desiredResolverId) &&
                        !string.Equals(desiredResolverId, engineResolverId,
                            StringComparison.OrdinalIgnoreCase))
                    {
                        await _dnsEngine.SwitchResolverAsync(desiredResolverId!, cancellationToken)
                            .ConfigureAwait(false);
                    }

                    // The system PAC is refreshed only while the bypass engine is Running or
                    // Degraded; a stopped engine is left untouched.
                    if (_bypassEngine is not null)
                    {
                        var bypassState = _bypassEngine.GetStats().State;
                        if (bypassState is GarleDex.Core.Models.BypassEngineState.Running or
                            GarleDex.Core.Models.BypassEngineState.Degraded)
                        {
                            await _bypassEngine.RefreshSystemPacAsync(cancellationToken)
                                .ConfigureAwait(false);
                        }
                    }

                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot());
                }

            case GarleDex.Core.Ipc.IpcRequestKind.SetGamingMode:
                {
                    // Unlike the DNS and bypass toggles, a missing BoolValue here means disable.
                    var enable = request.BoolValue ?? false;
                    var ok = true;
                    string? error = null;
                    // Without a gaming engine, ok stays true and the request only changes the
                    // local flag.
                    if (_gamingEngine is not null)
                    {
                        (ok, error) = await _gamingEngine.SetGamingModeAsync(
                            enable, cancellationToken).ConfigureAwait(false);
                    }

                    // The local flag changes only after a successful engine call, so a failed
                    // switch keeps the previous value.
                    if (ok)
                    {
                        lock (_sync)
                        {
                            _gamingModeEnabled = enable;
                        }
                    }

                    _logger.LogInformation("IPC SetGamingMode({Enabled}) -> ok={Ok}.", enable, ok);
                    return new GarleDex.Core.Ipc.IpcResponse(ok, GetSnapshot(),
                        ok ? null : "SetGamingModeFailed", error);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.SetBypassEnabled:
                {
                    // Fails early with BypassUnavailable and a snapshot when no bypass engine is
                    // registered.
                    if (_bypassEngine is null)
                    {
                        return new GarleDex.Core.Ipc.IpcResponse(false, GetSnapshot(),
                            "BypassUnavailable",
                            "Bypass engine is not registered.");
                    }

                    // A missing BoolValue means start, matching SetEngineEnabled.
                    var enable = request.BoolValue ?? true;
                    if (enable)
                    {
                        var (ok, error) = await _bypassEngine.StartAsync(cancellationToken).ConfigureAwait(false);
                        return new GarleDex.Core.Ipc.IpcResponse(ok, GetSnapshot(),
                            ok ? null : "BypassStartFailed", error);
                    }

                    await _bypassEngine.StopAsync(cancellationToken).ConfigureAwait(false);
                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot());
                }

            case GarleDex.Core.Ipc.IpcRequestKind.RestoreOriginalDns:
                {
                    // Success flag and error message are taken directly from the restore result.
                    var restoreResult = await _windowsDns.RestoreOriginalDnsAsync(
                        cancellationToken: cancellationToken).ConfigureAwait(false);
                    return new GarleDex.Core.Ipc.IpcResponse(restoreResult.Success, GetSnapshot(),
                        restoreResult.Success ? null : "RestoreFailed", restoreResult.ErrorMessage);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.SyncFirewallBlocklist:
                {
                    if (_firewallManager is null)
                    {
                        return new GarleDex.Core.Ipc.IpcResponse(false, GetSnapshot(),
                            "FirewallUnavailable", "Windows Firewall manager is not registered.");
                    }

                    GarleDex.Core.Models.FirewallSyncRequestPayload? payload = null;
                    // A blank StringValue skips deserialization. A JSON null deserializes to null
                    // and takes the fallback below, while malformed JSON makes JsonSerializer
                    // throw JsonException.
                    if (!string.IsNullOrWhiteSpace(request.StringValue))
                    {
                        payload = JsonSerializer.Deserialize<GarleDex.Core.Models.FirewallSyncRequestPayload>(
                            request.StringValue,
                            GarleDex.Core.Configuration.SettingsJson.Options);
                    }

                    // Lenient parse fallback — when the UI sends an empty payload,
                    // sync an empty rule set.
                    payload ??= new GarleDex.Core.Models.FirewallSyncRequestPayload(
                            System.Array.Empty<GarleDex.Core.Models.BlockedIpRule>(),
                            null,
                            EnableDnsLeakGuard: false,
                            EnableEmergencyLockdown: false,
                            AllowedDnsResolverIps: null);

                    // When leak guard is requested without an allow list, the list is filled from
                    // the resolver library using the same fields and order as
                    // BuildAllowedResolverIps. Without a library it becomes an empty list.
                    if (payload.EnableDnsLeakGuard &&
                        (payload.AllowedDnsResolverIps is null || payload.AllowedDnsResolverIps.Count == 0))
                    {
                        var allowed = new System.Collections.Generic.List<string>();
                        if (_resolverLibrary is not null)
                        {
                            foreach (var ep in new[] { _resolverLibrary.GetPrimaryResolver(), _resolverLibrary.GetSecondaryResolver() })
                            {
                                if (!string.IsNullOrWhiteSpace(ep.PrimaryIp)) allowed.Add(ep.PrimaryIp);
                                if (!string.IsNullOrWhiteSpace(ep.SecondaryIp)) allowed.Add(ep.SecondaryIp);
                                if (!string.IsNullOrWhiteSpace(ep.PrimaryIpv6)) allowed.Add(ep.PrimaryIpv6!);
                            }
                        }
                        // The with expression produces a new payload carrying the filled list; the
                        // deserialized payload itself is not modified.
                        payload = payload with { AllowedDnsResolverIps = allowed };
                    }

                    // The protected context reads settings at call time, so it reflects any
                    // earlier ReloadConfiguration.
                    var protectedContext = ProtectedIpContext.Build(
                        _networkInfo?.GetSnapshot(),
                        _resolverLibrary?.GetAll(),
                        _settings.Current.Dns,
                        _settings.Current.Bypass,
                        _reverseLookupCache);

                    var syncResult = await _firewallManager.SyncSecurityPoliciesAsync(
                        payload,
                        protectedContext,
                        cancellationToken).ConfigureAwait(false);

                    // The whole sync result is serialized into the message slot on success and on
                    // failure, so the caller can read its details either way.
                    var syncJson = JsonSerializer.Serialize(
                        syncResult,
                        GarleDex.Core.Configuration.SettingsJson.Options);

                    return new GarleDex.Core.Ipc.IpcResponse(syncResult.Success, GetSnapshot(),
                        syncResult.Success ? null : "FirewallSyncFailed", syncJson);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.ClearFirewallBlocklist:
                {
                    if (_firewallManager is null)
                    {
                        return new GarleDex.Core.Ipc.IpcResponse(false, GetSnapshot(),
                            "FirewallUnavailable", "Windows Firewall manager is not registered.");
                    }

                    // BoolValue true targets only the dynamic Gaming Mode lockdown rules
                    // so the user's persisted Blocked Apps / Blocked IPs custom rules survive a
                    // Clear Lockdown action. The legacy full purge (BoolValue false or unset)
                    // is preserved for any caller that needs the destructive shape.
                    var clearLockdownOnly = request.BoolValue ?? false;
                    // Both branches await a FirewallSyncResult, so one variable holds whichever
                    // clear ran.
                    GarleDex.Core.Models.FirewallSyncResult clearResult =
                        clearLockdownOnly
                            ? await _firewallManager.ClearLockdownAndLeakGuardAsync(cancellationToken).ConfigureAwait(false)
                            : await _firewallManager.ClearAllManagedRulesAsync(cancellationToken).ConfigureAwait(false);

                    // As with sync, the clear result JSON is returned whether or not the clear
                    // succeeded.
                    var clearJson = JsonSerializer.Serialize(
                        clearResult,
                        GarleDex.Core.Configuration.SettingsJson.Options);

                    return new GarleDex.Core.Ipc.IpcResponse(clearResult.Success, GetSnapshot(),
                        clearResult.Success ? null : "FirewallClearFailed", clearJson);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.GetFirewallBlocklistStatus:
                {
                    if (_firewallManager is null)
                    {
                        return new GarleDex.Core.Ipc.IpcResponse(false, GetSnapshot(),
                            "FirewallUnavailable", "Windows Firewall manager is not registered.");
                    }

                    // The response is marked successful once the query completes; the firewall's
                    // own state is only in the JSON.
                    var firewallStatus = await _firewallManager.GetStatusAsync(cancellationToken).ConfigureAwait(false);
                    var statusPayload = JsonSerializer.Serialize(
                        firewallStatus,
                        GarleDex.Core.Configuration.SettingsJson.Options);

                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot(),
                        null, statusPayload);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.GetReverseDnsSnapshot:
                {
                    // At most 600 mappings are requested. Without a reverse lookup cache the
                    // answer is an empty array, still marked successful.
                    var mappings = _reverseLookupCache?.GetSnapshot(maxItems: 600)
                        ?? System.Array.Empty<GarleDex.Core.Models.ReverseDnsMapping>();

                    var reverseLookupJson = JsonSerializer.Serialize(
                        mappings,
                        GarleDex.Core.Configuration.SettingsJson.Options);

                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot(),
                        null, reverseLookupJson);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.GetEngineDetailedStats:
                {
                    // Stats are read once and used for both the JSON and the snapshot, so both
                    // describe the same moment; GetSnapshot would read them a second time.
                    var stats = _dnsEngine.GetStats();
                    var payload = JsonSerializer.Serialize(
                        stats,
                        GarleDex.Core.Configuration.SettingsJson.Options);
                    return new GarleDex.Core.Ipc.IpcResponse(true, BuildSnapshot(stats, _bypassEngine?.GetStats()), null, payload);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.GetBypassDetailedStats:
                {
                    // Without a bypass engine a default BypassRuntimeStats instance is serialized
                    // instead.
                    var bypassStats = _bypassEngine?.GetStats() ?? new BypassRuntimeStats();
                    var payload = JsonSerializer.Serialize(
                        bypassStats,
                        GarleDex.Core.Configuration.SettingsJson.Options);
                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot(), null, payload);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.GetBypassEventsSnapshot:
                {
                    // Takes the first 200 events in the order GetRecentEvents returns them, or an
                    // empty list without a bypass engine.
                    var payload = JsonSerializer.Serialize(
                        _bypassEngine?.GetRecentEvents().Take(200).ToList() ?? new List<BypassConnectionEvent>(),
                        GarleDex.Core.Configuration.SettingsJson.Options);
                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot(), null, payload);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.RestartBypassEngine:
                {
                    if (_bypassEngine is null)
                    {
                        // Unlike ClearLearnedHosts and ClearBypassEvents, a restart without a
                        // bypass engine is reported as a failure.
                        return new GarleDex.Core.Ipc.IpcResponse(false, GetSnapshot(),
                            "BypassUnavailable", "Bypass engine is not registered.");
                    }

                    var (ok, error) = await _bypassEngine.RestartAsync(cancellationToken).ConfigureAwait(false);
                    return new GarleDex.Core.Ipc.IpcResponse(ok, GetSnapshot(),
                        ok ? null : "BypassRestartFailed", error);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.ProbeActiveResolver:
                {
                    // The probe result is serialized into the message slot for both outcomes, and
                    // probe.Success decides the response's success.
                    var probe = await _dnsEngine.ProbeActiveResolverAsync(cancellationToken)
                        .ConfigureAwait(false);
                    var probeJson = JsonSerializer.Serialize(
                        probe,
                        GarleDex.Core.Configuration.SettingsJson.Options);
                    return new GarleDex.Core.Ipc.IpcResponse(probe.Success, GetSnapshot(),
                        probe.Success ? null : "ProbeFailed", probeJson);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.TestLocalProxy:
                {
                    // The returned tuple is wrapped in LocalProxyTestResult so latency and message
                    // reach the client as JSON even on failure.
                    var (ok, latencyMs, message) = await _dnsEngine.TestLocalProxyAsync(cancellationToken)
                        .ConfigureAwait(false);
                    var localProxyJson = JsonSerializer.Serialize(
                        new GarleDex.Core.Ipc.LocalProxyTestResult(ok, latencyMs, message),
                        GarleDex.Core.Configuration.SettingsJson.Options);
                    return new GarleDex.Core.Ipc.IpcResponse(ok, GetSnapshot(), ok ? null : "LocalProxyTestFailed", localProxyJson);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.GetLiveQueriesSnapshot:
                {
                    // StringValue is a query-string style list such as 'after=120&limit=50'. With
                    // no usable input, after stays 0 and limit stays 1000.
                    long afterSequence = 0;
                    var limit = 1000;
                    if (!string.IsNullOrWhiteSpace(request.StringValue))
                    {
                        var pairs = request.StringValue!.Split('&', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                        foreach (var p in pairs)
                        {
                            var eq = p.IndexOf('=');
                            // Entries without '=' or with an empty key are skipped. Unknown keys
                            // are ignored, and for a repeated key the last valid value wins.
                            if (eq <= 0) continue;
                            var key = p[..eq];
                            var value = p[(eq + 1)..];
                            // after must parse as a non-negative long. A negative or unparseable
                            // value leaves the current value in place.
                            if (string.Equals(key, "after", StringComparison.OrdinalIgnoreCase) &&
                                long.TryParse(value, out var parsedAfter) && parsedAfter >= 0)
                            {
                                afterSequence = parsedAfter;
                            }
                            else if (string.Equals(key, "limit", StringComparison.OrdinalIgnoreCase) &&
                                     int.TryParse(value, out var parsedLimit))
                            {
                                // limit is clamped to 1..5000: 'limit=0' gives 1, 'limit=9000'
                                // gives 5000, and 'limit=x' keeps 1000.
                                limit = Math.Clamp(parsedLimit, 1, 5000);
                            }
                        }
                    }

                    // Without diagnostics the answer is an empty array, still marked successful.
                    var entries = _diagnostics?.GetMonitorEntriesSince(afterSequence, limit)
                        ?? Array.Empty<LiveQueryMonitorEntry>();
                    var monitorJson = JsonSerializer.Serialize(
                        entries,
                        GarleDex.Core.Configuration.SettingsJson.Options);
                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot(), null, monitorJson);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.GetQueryAnalyticsSnapshot:
                {
                    // topN defaults to 50. A parsed value is clamped to 1..200, so '0' gives 1,
                    // '500' gives 200 and non-numeric input keeps 50.
                    var topN = 50;
                    if (!string.IsNullOrWhiteSpace(request.StringValue) &&
                        int.TryParse(request.StringValue, out var parsedN))
                    {
                        topN = Math.Clamp(parsedN, 1, 200);
                    }

                    // Without diagnostics an empty snapshot is returned, with the session start
                    // set to this service's start time.
                    var analytics = _diagnostics?.GetQueryAnalyticsSnapshot(topN)
                        ?? new GarleDex.Core.Models.QueryAnalyticsSnapshot
                        {
                            SessionStartedUtc = _startedAt,
                            TopQueried = Array.Empty<GarleDex.Core.Models.DomainQueryAggregate>(),
                            TopBlocked = Array.Empty<GarleDex.Core.Models.DomainQueryAggregate>(),
                            TopFailed = Array.Empty<GarleDex.Core.Models.DomainQueryAggregate>()
                        };
                    var analyticsJson = JsonSerializer.Serialize(
                        analytics,
                        GarleDex.Core.Configuration.SettingsJson.Options);
                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot(), null, analyticsJson);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.GetFailoverEventsSnapshot:
                {
                    // Returns the first 100 entries in the order GetFailoverHistory yields them,
                    // or an empty list without a failover service.
                    var history = _failover?.GetFailoverHistory().Take(100).ToList()
                        ?? new System.Collections.Generic.List<GarleDex.Core.Models.FailoverEventEntry>();
                    var failoverJson = JsonSerializer.Serialize(
                        history,
                        GarleDex.Core.Configuration.SettingsJson.Options);
                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot(), null, failoverJson);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.PauseCaptivePortal:
                {
                    // 300 seconds is the default. Unparseable input or a value below 30 keeps 300
                    // rather than being raised to 30, and larger values are capped at 3600: '10'
                    // gives 300, '45' gives 45, '7200' gives 3600.
                    int seconds = 300;
                    if (int.TryParse(request.StringValue, out var requestedSeconds) && requestedSeconds >= 30)
                    {
                        seconds = Math.Clamp(requestedSeconds, 30, 3600);
                    }

                    var (ok, error) = await _dnsEngine.PauseForCaptivePortalAsync(
                        TimeSpan.FromSeconds(seconds),
                        cancellationToken).ConfigureAwait(false);
                    return new GarleDex.Core.Ipc.IpcResponse(ok, GetSnapshot(),
                        ok ? null : "CaptivePauseFailed", error);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.ResumeCaptivePortal:
                {
                    // Success and any error come straight from the engine's resume call.
                    var (ok, error) = await _dnsEngine.ResumeFromCaptivePortalAsync(cancellationToken)
                        .ConfigureAwait(false);
                    return new GarleDex.Core.Ipc.IpcResponse(ok, GetSnapshot(),
                        ok ? null : "CaptiveResumeFailed", error);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.ClearDnsCache:
                {
                    // With no cache service registered this does nothing and still reports
                    // success.
                    _cache?.Clear();
                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot());
                }

            case GarleDex.Core.Ipc.IpcRequestKind.GetFilterAndCacheStats:
                {
                    // Without a cache service cacheStats is null. Filter counts default to 0, and
                    // logs default to an empty list capped at 100 entries.
                    var cacheStats = _cache?.GetStats();
                    var blocked = _filtering?.BlockedQueryCount ?? 0;
                    var blockedDomainCount = _filtering?.TotalBlockedDomains ?? 0;
                    var logs = _filtering?.GetRecentLogs().Take(100).ToList()
                        ?? new System.Collections.Generic.List<GarleDex.Core.Models.FilterLogEntry>();

                    var combined = new GarleDex.Core.Ipc.ServiceFilterAndCacheSnapshot(
                        cacheStats,
                        blocked,
                        blockedDomainCount,
                        logs,
                        null);

                    var cacheJson = JsonSerializer.Serialize(
                        combined,
                        GarleDex.Core.Configuration.SettingsJson.Options);
                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot(), null, cacheJson);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.ReloadFilteringBlocklists:
                {
                    // Settings are reloaded from disk before the blocklists, in the same order as
                    // ReloadConfiguration, but without touching the log level or resolver.
                    await _settings.ReloadFromDiskAsync(cancellationToken).ConfigureAwait(false);
                    _filtering?.ReloadBlocklistsFromDisk();
                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot());
                }

            case GarleDex.Core.Ipc.IpcRequestKind.GetLearnedHosts:
                {
                    // Without a bypass engine an empty array of learned hosts is returned.
                    var hosts = _bypassEngine?.GetLearnedHosts()
                        ?? System.Array.Empty<GarleDex.Core.Models.LearnedHostEntry>();
                    var learnedJson = JsonSerializer.Serialize(
                        hosts,
                        GarleDex.Core.Configuration.SettingsJson.Options);
                    return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot(), null, learnedJson);
                }

            case GarleDex.Core.Ipc.IpcRequestKind.ClearLearnedHosts:
                // This clear and the two that follow report success even when the owning backend
                // is absent.
                _bypassEngine?.ClearLearnedHosts();
                return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot());

            case GarleDex.Core.Ipc.IpcRequestKind.ClearBypassEvents:
                _bypassEngine?.ClearRecentEvents();
                return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot());

            case GarleDex.Core.Ipc.IpcRequestKind.ClearDiagnosticMonitors:
                // Clears both the diagnostics monitor entries and the filter logs, the sources
                // read by GetLiveQueriesSnapshot and GetFilterAndCacheStats.
                _diagnostics?.ClearMonitorEntries();
                _filtering?.ClearLogs();
                return new GarleDex.Core.Ipc.IpcResponse(true, GetSnapshot());

            case GarleDex.Core.Ipc.IpcRequestKind.InstallOrUpdateDnsCrypt:
                // Fails with DnsCryptUnavailable when no DNSCrypt manager was injected.
                if (_dnsCryptManager is null)
                {
                    return new GarleDex.Core.Ipc.IpcResponse(false, GetSnapshot(),
                        "DnsCryptUnavailable", "DNSCrypt manager is not registered in service.");
                }

                // Passes null as the first argument. On success the message slot carries the
                // returned version, and on failure it carries the error.
                var (dcOk, dcVer, dcErr) = await _dnsCryptManager
                    .InstallOrUpdateAsync(null, cancellationToken).ConfigureAwait(false);
                return new GarleDex.Core.Ipc.IpcResponse(dcOk, GetSnapshot(),
                    dcOk ? null : "DnsCryptInstallFailed", dcOk ? dcVer : dcErr);

            default:
                // Any kind not handled above still gets a snapshot, with code UnknownRequest and
                // the kind's name in the message.
                return new GarleDex.Core.Ipc.IpcResponse(false, GetSnapshot(),
                    "UnknownRequest", $"Unsupported request kind {request.Kind}.");
        }
    }
}
