/*
 * Fixes the vocabulary that client and service share over IPC: the pipe name, protocol version,
 * message size cap, request kinds and state enums. IServiceClient.SendAsync and
 * IServiceIpcHandler.HandleAsync have the same request-to-response signature, so the two sides
 * meet on IpcRequest and IpcResponse.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Text.Json.Serialization;
using GarleDex.Core.Models;

namespace GarleDex.Core.Ipc;

public static class IpcConstants
{
    public const string DefaultPipeName = "GarleDex.Ipc.v1";
    public const int ProtocolVersion = 1;
    /// <summary>
    /// 2 * 1024 * 1024 = 2,097,152 bytes per message.
    /// </summary>
    public const int MaxMessageBytes = 2 * 1024 * 1024;
}

/// <summary>
/// Serialized by member name, so renaming a kind changes the wire text while reordering members
/// does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter<IpcRequestKind>))]
public enum IpcRequestKind
{
    GetStatus,
    SetEngineEnabled,
    RestartEngine,
    ReloadConfiguration,
    SetGamingMode,
    RestoreOriginalDns,
    SetBypassEnabled,
    SyncFirewallBlocklist,
    ClearFirewallBlocklist,
    GetFirewallBlocklistStatus,
    GetReverseDnsSnapshot,
    GetEngineDetailedStats,
    GetBypassDetailedStats,
    GetBypassEventsSnapshot,
    RestartBypassEngine,
    ProbeActiveResolver,
    TestLocalProxy,
    GetLiveQueriesSnapshot,
    GetFailoverEventsSnapshot,
    PauseCaptivePortal,
    ResumeCaptivePortal,
    ClearDnsCache,
    GetFilterAndCacheStats,
    ReloadFilteringBlocklists,
    GetLearnedHosts,
    ClearLearnedHosts,
    ClearBypassEvents,
    ClearDiagnosticMonitors,
    InstallOrUpdateDnsCrypt,
    GetQueryAnalyticsSnapshot,
}

public interface IServiceClient
{
    ServiceConnectionState ConnectionState { get; }
    ServiceStatusSnapshot? LastStatus { get; }
    event EventHandler StateChanged;

    Task<IpcResponse> SendAsync(IpcRequest request, CancellationToken cancellationToken = default);
    Task<ServiceStatusSnapshot> RefreshStatusAsync(CancellationToken cancellationToken = default);
}

public interface IServiceIpcHandler
{
    Task<IpcResponse> HandleAsync(IpcRequest request, CancellationToken cancellationToken = default);
}

[JsonConverter(typeof(JsonStringEnumConverter<DnsEngineState>))]
public enum DnsEngineState
{
    /// <summary>
    /// NotImplemented is the first member and so is default(DnsEngineState).
    /// </summary>
    NotImplemented,
    Stopped,
    Starting,
    Running,
    Degraded,
    Stopping
}

[JsonConverter(typeof(JsonStringEnumConverter<ServiceConnectionState>))]
public enum ServiceConnectionState
{
    Unknown,
    Connected,
    ServiceNotRunning,
    AccessDenied,
    Error
}
