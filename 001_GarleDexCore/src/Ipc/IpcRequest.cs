/*
 * Immutable IPC request record: a kind, an optional bool or string argument, and a protocol
 * version that defaults to 1.
 */
namespace GarleDex.Core.Ipc;

public sealed record IpcRequest(
    IpcRequestKind Kind,
    bool? BoolValue = null,
    string? StringValue = null,
    int ProtocolVersion = 1);
