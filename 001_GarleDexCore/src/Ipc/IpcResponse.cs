/*
 * Records sent as IPC replies: a status reply with an optional error code and message, and a
 * proxy-test outcome.
 */
namespace GarleDex.Core.Ipc;

public sealed record IpcResponse(
    bool Success,
    ServiceStatusSnapshot Status,
    string? ErrorCode = null,
    string? Message = null,
    int ProtocolVersion = 1);

public sealed record LocalProxyTestResult(
    bool Success,
    double LatencyMs,
    string Summary);
