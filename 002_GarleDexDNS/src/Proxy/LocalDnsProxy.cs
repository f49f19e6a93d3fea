/*
 * Runs a local DNS listener that serves the same port over both UDP and TCP. Start binds the
 * configured address and, for an IPv4 address, optionally the IPv6 loopback on the same port. Each
 * bind launches a receive or accept loop that hands every query to the injected handler and writes
 * its answer back. Two semaphores cap how many queries run at once. One cancellation token from
 * Start is shared by all loops, and DisposeAsync cancels it, closes the sockets and waits for the
 * loops.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Network;
using GarleDex.DNS.Wire;

namespace GarleDex.DNS.Proxy;

public sealed class LocalDnsProxy : IAsyncDisposable
{
    /// <summary>
    /// A query waits at most one second for a free slot; if none frees up in that time, it is
    /// dropped with no reply.
    /// </summary>
    private const int MaxConcurrentUdpQueries = 128;
    private const int MaxConcurrentTcpQueries = 32;
    private readonly IPAddress _listenAddress;
    private readonly int _port;
    private readonly bool _enableIpv6;
    private readonly bool _autoBindIpv6IfFree;
    private readonly Func<ReadOnlyMemory<byte>, CancellationToken, Task<byte[]>> _queryHandler;
    private readonly ILogger _logger;
    private readonly SemaphoreSlim _udpConcurrency = new(MaxConcurrentUdpQueries, MaxConcurrentUdpQueries);
    private readonly SemaphoreSlim _tcpConcurrency = new(MaxConcurrentTcpQueries, MaxConcurrentTcpQueries);
    private readonly List<Socket> _udpSockets = new();
    private readonly List<TcpListener> _tcpListeners = new();
    /// <summary>
    /// Holds only the receive and accept loops; per-query handlers are fire-and-forget and are not
    /// tracked here.
    /// </summary>
    private readonly List<Task> _loops = new();
    /// <summary>
    /// A non-null value means Start has run; DisposeAsync sets it back to null.
    /// </summary>
    private CancellationTokenSource? _cts;
    /// <summary>
    /// Set to 1 exactly once through Interlocked.Exchange. The TCP accept loop also reads it to
    /// tell a transient failure from shutdown.
    /// </summary>
    private int _disposed;

    public LocalDnsProxy(
        IPAddress listenAddress,
        int port,
        bool enableIpv6,
        Func<ReadOnlyMemory<byte>, CancellationToken, Task<byte[]>> queryHandler,
        ILogger logger,
        bool autoBindIpv6IfFree = false)
    {
        _listenAddress = listenAddress;
        _port = port;
        _enableIpv6 = enableIpv6;
        _autoBindIpv6IfFree = autoBindIpv6IfFree;
        _queryHandler = queryHandler;
        _logger = logger;
    }

    /// <summary>Effective UDP/TCP port. When <c>port</c> was set to 0, the OS assigns a free port.</summary>
    public int BoundPort { get; private set; }

    public bool IsIpv6Bound { get; private set; }

    public void Start()
    {
        if (_cts is not null)
            return;

        IsIpv6Bound = false;
        _cts = new CancellationTokenSource();
        try
        {
            // The first successful bind fixes BoundPort. With port 0, this is the port the OS
            // picked.
            BindEndpoint(_listenAddress, _port, _cts.Token);
            if (_listenAddress.AddressFamily == AddressFamily.InterNetwork)
            {
                if (_enableIpv6)
                {
                    // Reuses BoundPort, so with port 0 and an OS-chosen port such as 50123, the
                    // second bind targets [::1]:50123. A failure here fails the whole Start.
                    BindEndpoint(IPAddress.IPv6Loopback, BoundPort, _cts.Token);
                    IsIpv6Bound = true;
                }
                else if (_autoBindIpv6IfFree
                    && BoundPort == 53
                    && PortConflictDetector.CanBindUdpAndTcp(IPAddress.IPv6Loopback, 53))
                {
                    try
                    {
                        BindEndpoint(IPAddress.IPv6Loopback, 53, _cts.Token);
                        IsIpv6Bound = true;
                    }
                    catch (SocketException ex)
                    {
                        _logger.LogDebug(ex, "Optional IPv6 loopback auto-bind on [::1]:53 skipped.");
                    }
                }
            }
        }
        catch
        {
            // Tears down anything already bound before rethrowing. The wait is synchronous because
            // Start is synchronous. The dispose flag stays set afterward.
            DisposeAsync().AsTask().GetAwaiter().GetResult();
            throw;
        }
    }

    private void BindEndpoint(IPAddress address, int port, CancellationToken ct)
    {
        const int maxPortRetries = 8;
        // With port 0, the OS may hand out a UDP port that is already taken for TCP, so up to 8
        // fresh pairs are tried. A fixed port gets one attempt.
        var retries = port == 0 ? maxPortRetries : 1;
        Socket? udp = null;
        TcpListener? tcp = null;
        var effectivePort = port;
        for (var attempt = 1; attempt <= retries; attempt++)
        {
            udp = new Socket(address.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            SocketHandleGuard.DisableInheritance(udp);
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    // A Windows-only control code set on the UDP socket; any failure is ignored
                    // and binding continues.
                    udp.IOControl(
                        unchecked((int)0x9800000C),
                        new byte[] { 0 },
                        null);
                }
                catch
                {
                    // Best effort.
                }
            }
            try
            {
                udp.Bind(new IPEndPoint(address, port));
                // Reads the port actually bound, so the TCP listener uses the same number as UDP.
                effectivePort = ((IPEndPoint)udp.LocalEndPoint!).Port;
                tcp = new TcpListener(address, effectivePort);
                SocketHandleGuard.DisableInheritance(tcp.Server);
                tcp.Start();
            }
            catch (SocketException)
            {
                // Disposes the partly built pair before retrying. A failure on the last attempt
                // propagates to Start.
                try { tcp?.Stop(); }
                catch { /* best effort */ }
                udp.Dispose();
                udp = null;
                tcp = null;
                if (attempt >= retries)
                    throw;
                continue;
            }

            break;
        }

        // Only the first bind records BoundPort; a later IPv6 bind leaves it as it is.
        if (BoundPort == 0)
            BoundPort = effectivePort;

        _udpSockets.Add(udp!);
        _tcpListeners.Add(tcp!);
        _loops.Add(Task.Run(() => UdpReceiveLoopAsync(udp!, ct), ct));
        _loops.Add(Task.Run(() => TcpAcceptLoopAsync(tcp!, ct), ct));
        _logger.LogInformation("Local DNS proxy bound on {Address}:{Port} (UDP/TCP)", address, effectivePort);
    }

    private async Task UdpReceiveLoopAsync(Socket udp, CancellationToken ct)
    {
        // One receive buffer per loop is reused for every datagram, which is why each query is
        // copied out before it is handed off.
        var buffer = new byte[4096];
        EndPoint remote = udp.AddressFamily == AddressFamily.InterNetworkV6
            ? new IPEndPoint(IPAddress.IPv6Any, 0)
            : new IPEndPoint(IPAddress.Any, 0);
        while (!ct.IsCancellationRequested)
        {
            SocketReceiveFromResult result;
            try
            {
                result = await udp.ReceiveFromAsync(buffer, SocketFlags.None, remote, ct).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is OperationCanceledException or SocketException or ObjectDisposedException)
            {
                // While the proxy runs, receive errors are skipped and the loop continues; only
                // cancellation ends it.
                if (ct.IsCancellationRequested)
                    break;
                continue;
            }

            // Datagrams shorter than the DNS header are dropped.
            if (result.ReceivedBytes < DnsPacket.HeaderSize)
                continue;

            var query = buffer.AsSpan(0, result.ReceivedBytes).ToArray();
            var clientEndpoint = result.RemoteEndPoint;
            // Not awaited, so the loop goes straight back to receiving while the handler answers
            // this client.
            _ = HandleUdpClientAsync(udp, query, clientEndpoint, ct);
        }
    }

    private async Task HandleUdpClientAsync(Socket udp, byte[] query, EndPoint clientEndpoint, CancellationToken ct)
    {
        try
        {
            // If no slot frees within one second, the query is dropped silently and the client
            // must retry.
            if (!await _udpConcurrency.WaitAsync(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false))
                return;
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (ObjectDisposedException)
        {
            return;
        }

        try
        {
            var response = await _queryHandler(query, ct).ConfigureAwait(false);
            // A handler result shorter than a DNS header is replaced with a SERVFAIL built from
            // the query. The reply is sent only if that result reaches header size.
            if (response.Length < DnsPacket.HeaderSize)
                response = DnsPacket.CreateErrorResponse(query, DnsResponseCode.ServFail);
            if (response.Length >= DnsPacket.HeaderSize)
                await udp.SendToAsync(response, SocketFlags.None, clientEndpoint, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException)
        {
            // Socket may be closed during shutdown.
        }
        finally
        {
            // Runs only after a slot was acquired, because the early returns above leave before
            // this try.
            ReleaseSafe(_udpConcurrency);
        }
    }

    private async Task TcpAcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (ObjectDisposedException)
            {
                break;
            }
            catch (SocketException) when (!ct.IsCancellationRequested && Volatile.Read(ref _disposed) == 0)
            {
                // Transient accept failure while proxy is still running.
                try
                {
                    await Task.Delay(50, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                continue;
            }
            catch (SocketException)
            {
                break;
            }

            _ = HandleTcpClientAsync(client, ct);
        }
    }

    private async Task HandleTcpClientAsync(TcpClient client, CancellationToken ct)
    {
        // The client is disposed on every exit path, including when no concurrency slot is free.
        using (client)
        {
            try
            {
                if (!await _tcpConcurrency.WaitAsync(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false))
                    return;
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (ObjectDisposedException)
            {
                return;
            }

            try
            {
                using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // The client gets two seconds in total to send the length prefix and the query
                // body.
                timeoutCts.CancelAfter(TimeSpan.FromSeconds(2));
                var stream = client.GetStream();
                var lenBuf = new byte[2];
                await stream.ReadExactlyAsync(lenBuf, timeoutCts.Token).ConfigureAwait(false);
                // TCP DNS messages carry a two-byte big-endian length, so bytes 0x00 0x1D announce
                // a 29-byte query. A length shorter than a header closes the connection without a
                // reply.
                var length = BinaryPrimitives.ReadUInt16BigEndian(lenBuf);
                if (length < DnsPacket.HeaderSize)
                    return;
                var query = new byte[length];
                await stream.ReadExactlyAsync(query, timeoutCts.Token).ConfigureAwait(false);

                using var queryCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // A separate eight-second budget covers the handler and the write of the reply.
                queryCts.CancelAfter(TimeSpan.FromSeconds(8));
                var response = await _queryHandler(query, queryCts.Token).ConfigureAwait(false);
                if (response.Length < DnsPacket.HeaderSize)
                    response = DnsPacket.CreateErrorResponse(query, DnsResponseCode.ServFail);

                if (response.Length >= DnsPacket.HeaderSize)
                {
                    // Prefixes the response with its length, so a 45-byte response is sent as 47
                    // bytes starting 0x00 0x2D.
                    var framed = new byte[2 + response.Length];
                    BinaryPrimitives.WriteUInt16BigEndian(framed.AsSpan(0, 2), (ushort)response.Length);
                    response.CopyTo(framed.AsSpan(2));
                    await stream.WriteAsync(framed, queryCts.Token).ConfigureAwait(false);
                    await stream.FlushAsync(queryCts.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                // Client disconnected or listener stopping.
            }
            finally
            {
                ReleaseSafe(_tcpConcurrency);
            }
        }
    }

    /// <summary>
    /// Handlers are not awaited by DisposeAsync, so one may finish after the semaphores have been
    /// disposed; that case is swallowed.
    /// </summary>
    private static void ReleaseSafe(SemaphoreSlim semaphore)
    {
        try
        {
            semaphore.Release();
        }
        catch (ObjectDisposedException)
        {
            // Shutdown already disposed the gate.
        }
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;

        // Cancelling first lets the loops see shutdown. Closing the sockets then breaks any
        // receive or accept that is still pending.
        if (_cts is not null)
            await _cts.CancelAsync().ConfigureAwait(false);

        foreach (var udp in _udpSockets)
        {
            try
            {
                udp.Close();
                udp.Dispose();
            }
            catch (ObjectDisposedException) { }
        }

        foreach (var tcp in _tcpListeners)
        {
            try { tcp.Stop(); }
            catch (SocketException) { /* best effort during shutdown */ }
        }

        if (_loops.Count > 0)
        {
            try
            {
                // Waits only for the loops, not for in-flight query handlers; loop faults are
                // ignored.
                await Task.WhenAll(_loops).ConfigureAwait(false);
            }
            catch (Exception) { /* best effort */ }
        }

        _udpSockets.Clear();
        _tcpListeners.Clear();
        _loops.Clear();
        _cts?.Dispose();
        _cts = null;
        _udpConcurrency.Dispose();
        _tcpConcurrency.Dispose();
    }
}
