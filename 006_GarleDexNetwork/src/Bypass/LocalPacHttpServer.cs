/*
 * Serves a proxy auto-config script over plain HTTP from a local TCP listener. Start binds the
 * listener and records the actual port, then runs an accept loop that hands each connection to
 * HandleRequestAsync on its own task. Each connection gets one response and is then closed. The
 * response is built from the callback's current script text and reused while that text stays the
 * same. DisposeAsync cancels the token shared by the loop and its handlers, stops the listener and
 * waits for the loop to finish.
 */
using System.Buffers;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Network;

namespace GarleDex.Network.Bypass;

public sealed class LocalPacHttpServer : IAsyncDisposable
{
    /// <summary>
    /// Sent for any request other than the recognized PAC paths, with an empty body.
    /// </summary>
    private static readonly byte[] NotFoundResponse =
        "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"u8.ToArray();

    private readonly IPAddress _listenAddress;
    private readonly int _requestedPort;
    private readonly Func<string> _getPacScript;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts = new();
    private readonly object _cacheLock = new();
    private TcpListener? _listener;
    private Task? _acceptTask;
    private string? _cachedPacScript;
    private byte[]? _cachedHttpResponse;
    /// <summary>
    /// Stays 0 until DisposeAsync swaps it to 1, so the disposal steps run once.
    /// </summary>
    private int _disposed;

    public LocalPacHttpServer(IPAddress listenAddress, int port, Func<string> getPacScript, ILogger logger)
    {
        _listenAddress = listenAddress;
        _requestedPort = port;
        _getPacScript = getPacScript;
        _logger = logger;
    }

    public int BoundPort { get; private set; }

    /// <summary>
    /// IPEndPoint formatting puts IPv6 addresses in brackets, which gives a valid URL authority.
    /// BoundPort is set only after Start.
    /// </summary>
    public string PacUrl => $"http://{new IPEndPoint(_listenAddress, BoundPort)}/proxy.pac";

    public void Start()
    {
        // Calling Start again once a listener exists does nothing.
        if (_listener is not null)
            return;

        _listener = new TcpListener(_listenAddress, _requestedPort);
        SocketHandleGuard.DisableInheritance(_listener.Server);
        _listener.Start();
        // The port is read back from the bound endpoint, so a requested port of 0 yields the port
        // the OS assigned.
        BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _acceptTask = Task.Run(() => AcceptLoopAsync(_cts.Token), _cts.Token);
        _logger.LogDebug("Local PAC HTTP server listening at {Url}", PacUrl);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            TcpClient? client = null;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                // The handler is not awaited, so a slow client does not block further accepts; the
                // shared token also cancels handlers.
                _ = Task.Run(() => HandleRequestAsync(client, ct), ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                client?.Dispose();
                break;
            }
            catch (ObjectDisposedException)
            {
                client?.Dispose();
                break;
            }
            catch (SocketException ex)
            {
                client?.Dispose();
                if (!ct.IsCancellationRequested)
                    _logger.LogDebug(ex, "PAC accept loop socket error.");
            }
        }
    }

    private async Task HandleRequestAsync(TcpClient client, CancellationToken ct)
    {
        using (client)
        {
            try
            {
                client.NoDelay = true;
                await using var stream = client.GetStream();

                using var readCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The client has 2 seconds to send its request; on timeout the read is cancelled
                // and the exception is swallowed below.
                readCts.CancelAfter(2_000);

                var buffer = ArrayPool<byte>.Shared.Rent(2048);
                string request;
                try
                {
                    // Only a single read is made. Up to 2048 bytes are read, but only the first
                    // 256 are decoded, since only the request line is examined.
                    var read = await stream.ReadAsync(buffer.AsMemory(0, 2048), readCts.Token).ConfigureAwait(false);
                    if (read <= 0)
                        return;

                    request = Encoding.ASCII.GetString(buffer, 0, Math.Min(read, 256));
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }

                // Keeps only the first line; when there is no newline, the decoded text is used as
                // it stands.
                var lineEnd = request.IndexOf('\n');
                if (lineEnd > 0)
                    request = request[..lineEnd].Trim();

                // The trailing space in "GET / " makes the root test exact, so "GET /foo" does not
                // match. The other two paths are prefix tests.
                var isPacRequest = request.StartsWith("GET /proxy.pac", StringComparison.OrdinalIgnoreCase)
                    || request.StartsWith("GET /wpad.dat", StringComparison.OrdinalIgnoreCase)
                    || request.StartsWith("GET / ", StringComparison.OrdinalIgnoreCase);

                var response = isPacRequest ? GetOrBuildPacHttpResponse() : NotFoundResponse;

                using var writeCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                writeCts.CancelAfter(3_000);

                await stream.WriteAsync(response, writeCts.Token).ConfigureAwait(false);
                await stream.FlushAsync(writeCts.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>
    /// The callback runs on every request, outside the lock, and the response is rebuilt only when
    /// the script text differs ordinally from the cached text.
    /// </summary>
    private byte[] GetOrBuildPacHttpResponse()
    {
        var pacScript = _getPacScript();
        lock (_cacheLock)
        {
            if (_cachedHttpResponse is not null
                && string.Equals(_cachedPacScript, pacScript, StringComparison.Ordinal))
                return _cachedHttpResponse;

            // Content-Length is the UTF-8 byte count of the body, not its character count.
            var body = Encoding.UTF8.GetBytes(pacScript);
            var headers =
                "HTTP/1.1 200 OK\r\n" +
                "Content-Type: application/x-ns-proxy-autoconfig; charset=utf-8\r\n" +
                "X-Content-Type-Options: nosniff\r\n" +
                "Cross-Origin-Resource-Policy: same-origin\r\n" +
                "Cache-Control: no-cache, no-store, must-revalidate\r\n" +
                $"Content-Length: {body.Length}\r\n" +
                "Connection: close\r\n\r\n";

            var headerBytes = Encoding.ASCII.GetBytes(headers);
            var packet = new byte[headerBytes.Length + body.Length];
            headerBytes.CopyTo(packet, 0);
            body.CopyTo(packet, headerBytes.Length);

            _cachedPacScript = pacScript;
            _cachedHttpResponse = packet;
            return packet;
        }
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // The steps run in this order: cancel the token, stop the listener so a pending accept
        // ends, await the loop with errors ignored, then dispose the token source.
        await _cts.CancelAsync().ConfigureAwait(false);
        try { _listener?.Stop(); } catch { }
        if (_acceptTask is not null)
        {
            try { await _acceptTask.ConfigureAwait(false); } catch { }
        }
        _cts.Dispose();
    }
}
