/*
 * Describes one socket together with its owning process; ExecutablePath defaults to null, so
 * callers may leave it out.
 */
using GarleDex.Core.Models;

namespace GarleDex.Core.Models;

public sealed record RawSocketConnection(
    ConnectionProtocol Protocol,
    string LocalIp,
    int LocalPort,
    string RemoteIp,
    int RemotePort,
    string TcpState,
    int ProcessId,
    string ProcessName,
    string? ExecutablePath = null);
