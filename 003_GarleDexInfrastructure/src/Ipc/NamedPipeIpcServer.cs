using System.Collections.Concurrent;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Ipc;

namespace GarleDex.Infrastructure.Ipc;

/// <summary>
/// The service end of the control pipe: accepts any number of clients, and for each framed request
/// makes one call to the handler and writes back its response. Start opens the pipe without
/// blocking; DisposeAsync closes it and waits for open connections, and may be called again.
/// </summary>
public sealed class NamedPipeIpcServer : IAsyncDisposable
{
    private readonly IServiceIpcHandler _handler;
    private readonly ILogger<NamedPipeIpcServer> _logger;
    private readonly string _pipeName;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<Task, byte> _connections = new();
    private Task? _acceptLoop;
    private int _disposed;

    public NamedPipeIpcServer(IServiceIpcHandler handler, ILogger<NamedPipeIpcServer> logger, string pipeName = IpcConstants.DefaultPipeName)
    {
        _handler = handler;
        _logger = logger;
        _pipeName = pipeName;
    }

    public void Start()
    {
        // A second call keeps the loop already running.
        _acceptLoop ??= Task.Run(() => AcceptLoopAsync(_cts.Token));
        _logger.LogInformation("IPC pipe {Pipe} listening.", _pipeName);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        // The next instance is created before this one accepts: off Windows the instance that
        // accepts a client lets go of the listening socket, and with no other instance holding it
        // the pipe name would vanish until the loop came round again.
        NamedPipeServerStream? spare = null;
        while (!ct.IsCancellationRequested)
        {
            NamedPipeServerStream pipe;
            try
            {
                spare ??= CreatePipe();
                pipe = spare;
                spare = CreatePipe();
            }
            catch (IOException ex)
            {
                _logger.LogWarning(ex, "Could not create IPC pipe instance; retrying.");
                try { await Task.Delay(1000, ct).ConfigureAwait(false); } catch (OperationCanceledException) { return; }
                continue;
            }

            try
            {
                await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                await pipe.DisposeAsync().ConfigureAwait(false);
                if (ct.IsCancellationRequested) break;
                _logger.LogDebug(ex, "IPC client connection attempt failed.");
                continue;
            }

            // Each client is served on its own task; the set lets DisposeAsync wait for all of them.
            var connection = ServeAsync(pipe, ct);
            _connections.TryAdd(connection, 0);
            _ = connection.ContinueWith(t => _connections.TryRemove(t, out _), TaskScheduler.Default);
        }

        if (spare is not null) await spare.DisposeAsync().ConfigureAwait(false);
    }

    private NamedPipeServerStream CreatePipe()
    {
        if (OperatingSystem.IsWindows())
        {
            // The service runs as LocalSystem and the app as the signed-in user, so the ACL lets
            // authenticated users read and write while SYSTEM and Administrators keep full control.
            var security = new PipeSecurity();
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.AuthenticatedUserSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return NamedPipeServerStreamAcl.Create(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, security);
        }

        return new NamedPipeServerStream(_pipeName, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
            PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
    }

    private async Task ServeAsync(NamedPipeServerStream pipe, CancellationToken ct)
    {
        await using (pipe.ConfigureAwait(false))
        {
            while (!ct.IsCancellationRequested)
            {
                IpcRequest? request;
                try
                {
                    request = await IpcFraming.ReadMessageAsync<IpcRequest>(pipe, IpcConstants.MaxMessageBytes, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or InvalidDataException or OperationCanceledException or ObjectDisposedException)
                {
                    // A framing error or a broken pipe ends this connection only.
                    _logger.LogDebug(ex, "IPC connection closed while reading.");
                    return;
                }

                // Null means the client closed the pipe between requests.
                if (request is null) return;

                var response = request.ProtocolVersion == IpcConstants.ProtocolVersion
                    ? await HandleAsync(request, ct).ConfigureAwait(false)
                    : await ErrorResponseAsync("ProtocolMismatch",
                        $"Protocol version {request.ProtocolVersion} is not supported (service speaks {IpcConstants.ProtocolVersion}).", ct).ConfigureAwait(false);
                if (response is null) return;

                try
                {
                    await IpcFraming.WriteMessageAsync(pipe, response, ct).ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is IOException or OperationCanceledException or ObjectDisposedException)
                {
                    _logger.LogDebug(ex, "IPC connection closed while writing.");
                    return;
                }
            }
        }
    }

    private async Task<IpcResponse?> HandleAsync(IpcRequest request, CancellationToken ct)
    {
        try
        {
            return await _handler.HandleAsync(request, ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            return null;
        }
        catch (Exception ex)
        {
            // A failing handler answers with an error instead of dropping the client.
            _logger.LogWarning(ex, "IPC request {Kind} failed.", request.Kind);
            return await ErrorResponseAsync("RequestFailed", ex.Message, ct).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Every response carries a status, so an error takes the handler's current one, or a bare
    /// snapshot when even that fails.
    /// </summary>
    private async Task<IpcResponse> ErrorResponseAsync(string errorCode, string message, CancellationToken ct)
    {
        ServiceStatusSnapshot status;
        try
        {
            status = (await _handler.HandleAsync(new IpcRequest(IpcRequestKind.GetStatus), ct).ConfigureAwait(false)).Status;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            status = new ServiceStatusSnapshot { ServiceVersion = "", StartedAt = DateTimeOffset.UtcNow, EngineState = DnsEngineState.NotImplemented };
        }

        return new IpcResponse(false, status, errorCode, message);
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _cts.Cancel();
        try
        {
            if (_acceptLoop is not null) await _acceptLoop.ConfigureAwait(false);
            await Task.WhenAll(_connections.Keys).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is OperationCanceledException or TimeoutException)
        {
        }

        _cts.Dispose();
        _logger.LogInformation("IPC pipe {Pipe} closed.", _pipeName);
    }
}
