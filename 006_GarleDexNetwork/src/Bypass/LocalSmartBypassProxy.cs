using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;
using GarleDex.Core.Network;

namespace GarleDex.Network.Bypass;

public sealed class LocalSmartBypassProxy : IAsyncDisposable
{
    private const int RelayBufferSize = 32 * 1024;
    private const int ServerAlertFirstByte = 0x15;
    private static readonly TimeSpan SocketIdleTimeout = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan HalfCloseDrainTimeout = TimeSpan.FromSeconds(10);
    private static readonly ReadOnlyMemory<byte> Http200EstablishedBytes = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
    private static readonly ReadOnlyMemory<byte> Http400BadRequestBytes = Encoding.ASCII.GetBytes("HTTP/1.1 400 Bad Request\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
    private static readonly ReadOnlyMemory<byte> Http403ForbiddenBytes = Encoding.ASCII.GetBytes("HTTP/1.1 403 Forbidden\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
    private readonly IPAddress _listenAddress;
    private readonly int _requestedPort;
    private readonly Func<int> _getPacPort;
    private readonly Func<BypassSettings> _getSettings;
    private readonly Func<bool> _getAllowIpv6;
    private readonly BypassRuleMatcher _matcher;
    private readonly UpstreamTunnelConnector _connector;
    private readonly Action<BypassActionKind, string, int, string, string, double, string?> _recordEvent;
    private readonly ILogger _logger;
    private readonly CancellationTokenSource _cts = new();
    private readonly ConcurrentDictionary<TcpClient, byte> _activeClients = new();
    private TcpListener? _listener;
    private Task? _acceptTask;
    private int _disposed;
    private int _activeTunnels;

    public LocalSmartBypassProxy(
        IPAddress listenAddress,
        int port,
        Func<int> getPacPort,
        Func<BypassSettings> getSettings,
        Func<bool> getAllowIpv6,
        BypassRuleMatcher matcher,
        UpstreamTunnelConnector connector,
        Action<BypassActionKind, string, int, string, string, double, string?> recordEvent,
        ILogger logger)
    {
        _listenAddress = listenAddress;
        _requestedPort = port;
        _getPacPort = getPacPort;
        _getSettings = getSettings;
        _getAllowIpv6 = getAllowIpv6;
        _matcher = matcher;
        _connector = connector;
        _recordEvent = recordEvent;
        _logger = logger;
    }

    public int BoundPort { get; private set; }

    public int ActiveTunnels => Volatile.Read(ref _activeTunnels);

    public static bool ShouldLearnDirectForSlowFragmentedTls(double tcpConnectMs, double handshakeWaitMs)
    {
        return handshakeWaitMs >= 900 && handshakeWaitMs >= Math.Max(tcpConnectMs, 10) * 5;
    }
    private void RegisterActiveClient(TcpClient client)
    {
        _activeClients[client] = 0;
    }
    private void UnregisterActiveClient(TcpClient client)
    {
        _activeClients.TryRemove(client, out _);
    }

    public void Start()
    {
        if (_listener is not null)
        {
            return;
        }

        _listener = new TcpListener(_listenAddress, _requestedPort);
        SocketHandleGuard.DisableInheritance(_listener.Server);
        _listener.Start(512);
        BoundPort = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _acceptTask = Task.Run(() => AcceptLoopAsync(_cts.Token), _cts.Token);
        _logger.LogInformation("Smart bypass proxy listening on {Address}:{Port}", _listenAddress, BoundPort);
    }

    private async Task AcceptLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested && _listener is not null)
        {
            TcpClient? client = null;
            try
            {
                client = await _listener.AcceptTcpClientAsync(ct).ConfigureAwait(false);
                _ = Task.Run(() => HandleClientConnectionAsync(client, ct), ct);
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
                {
                    _logger.LogDebug(ex, "Smart bypass accept error.");
                }
            }
        }
    }

    private async Task HandleClientConnectionAsync(TcpClient client, CancellationToken ct)
    {
        Interlocked.Increment(ref _activeTunnels);
        RegisterActiveClient(client);
        try
        {
            using (client)
            {
                ConfigureTcpKeepAlive(client.Client);
                NetworkStream clientStream = client.GetStream();
                byte[] firstByte = new byte[1];
                using var peekCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                peekCts.CancelAfter(3000);
                int peeked = await client.Client.ReceiveAsync(firstByte, SocketFlags.Peek, peekCts.Token).ConfigureAwait(false);
                if (peeked == 0)
                {
                    return;
                }

                if (firstByte[0] == 5)
                {
                    await HandleSocks5ClientAsync(client, clientStream, ct).ConfigureAwait(false);
                }
                else
                {
                    await HandleHttpProxyClientAsync(client, clientStream, ct).ConfigureAwait(false);
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex) when (ex is IOException or SocketException)
        {
            _logger.LogDebug(ex, "Client connection ended with network error.");
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unhandled exception inside smart bypass session.");
        }
        finally
        {
            UnregisterActiveClient(client);
            Interlocked.Decrement(ref _activeTunnels);
        }
    }

    private async Task HandleSocks5ClientAsync(TcpClient client, NetworkStream stream, CancellationToken ct)
    {
        string targetHost;
        int targetPort;
        using (var handshakeCts = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            handshakeCts.CancelAfter(4000);
            var hCt = handshakeCts.Token;
            byte[] head = new byte[2];
            await stream.ReadExactlyAsync(head, hCt).ConfigureAwait(false);
            if (head[0] != 5)
            {
                return;
            }

            int methodsCount = head[1];
            byte[] methods = new byte[methodsCount];
            await stream.ReadExactlyAsync(methods, hCt).ConfigureAwait(false);
            if (!methods.Contains((byte)0))
            {
                await stream.WriteAsync(new byte[] { 0x05, 0xFF }, hCt).ConfigureAwait(false);
                return;
            }

            await stream.WriteAsync(new byte[] { 0x05, 0x00 }, hCt).ConfigureAwait(false);

            byte[] reqHead = new byte[4];
            await stream.ReadExactlyAsync(reqHead, hCt).ConfigureAwait(false);
            if (reqHead[0] != 5 || reqHead[1] != 1)
            {
                await SendSocks5ReplyAsync(stream, 0x07, hCt).ConfigureAwait(false);
                return;
            }

            switch (reqHead[3])
            {
                case 1:
                    byte[] ipBytes = new byte[4];
                    await stream.ReadExactlyAsync(ipBytes, hCt).ConfigureAwait(false);
                    targetHost = new IPAddress(ipBytes).ToString();
                    break;
                case 3:
                    byte[] lenBuf = new byte[1];
                    await stream.ReadExactlyAsync(lenBuf, hCt).ConfigureAwait(false);
                    byte[] domainBytes = new byte[lenBuf[0]];
                    await stream.ReadExactlyAsync(domainBytes, hCt).ConfigureAwait(false);
                    targetHost = Encoding.ASCII.GetString(domainBytes);
                    break;
                case 4:
                    byte[] ipv6Bytes = new byte[16];
                    await stream.ReadExactlyAsync(ipv6Bytes, hCt).ConfigureAwait(false);
                    targetHost = new IPAddress(ipv6Bytes).ToString();
                    break;
                default:
                    await SendSocks5ReplyAsync(stream, 0x08, hCt).ConfigureAwait(false);
                    return;
            }

            byte[] portBytes = new byte[2];
            await stream.ReadExactlyAsync(portBytes, hCt).ConfigureAwait(false);
            targetPort = BinaryPrimitives.ReadUInt16BigEndian(portBytes);
            if (IsSelfLoop(targetHost, targetPort))
            {
                await SendSocks5ReplyAsync(stream, 0x02, hCt).ConfigureAwait(false);
                _recordEvent(BypassActionKind.Failed, targetHost, targetPort, "SOCKS5", "LoopPrevented", 0, "Blocked proxy self-loop.");
                return;
            }

            await SendSocks5ReplyAsync(stream, 0x00, hCt).ConfigureAwait(false);
        }

        await StreamSessionAsync(client, stream, targetHost, targetPort, "SOCKS5", null, ct).ConfigureAwait(false);
    }

    private static Task SendSocks5ReplyAsync(NetworkStream stream, byte rep, CancellationToken ct)
    {
        byte[] response = { 0x05, rep, 0x00, 0x01, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        return stream.WriteAsync(response, ct).AsTask();
    }

    private async Task HandleHttpProxyClientAsync(TcpClient client, NetworkStream stream, CancellationToken ct)
    {
        using var headerCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        headerCts.CancelAfter(4000);
        var hCt = headerCts.Token;

        byte[] headerBuf = await UpstreamTunnelConnector.ReadHttpHeadersExactAsync(client.Client, stream, 8192, hCt).ConfigureAwait(false);
        if (headerBuf.Length == 0)
        {
            return;
        }

        string requestText = Encoding.ASCII.GetString(headerBuf);
        string[] lines = requestText.Split("\r\n");
        if (lines.Length == 0)
        {
            return;
        }

        string[] requestLine = lines[0].Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (requestLine.Length < 3)
        {
            await stream.WriteAsync(Http400BadRequestBytes, hCt).ConfigureAwait(false);
            return;
        }

        string method = requestLine[0];
        string url = requestLine[1];
        string version = requestLine[2];

        if (string.Equals(method, "CONNECT", StringComparison.OrdinalIgnoreCase))
        {
            if (!TryParseHostPort(url, 443, out string host, out int port))
            {
                await stream.WriteAsync(Http400BadRequestBytes, hCt).ConfigureAwait(false);
                return;
            }

            if (IsSelfLoop(host, port))
            {
                await stream.WriteAsync(Http403ForbiddenBytes, hCt).ConfigureAwait(false);
                _recordEvent(BypassActionKind.Failed, host, port, "HTTP CONNECT", "LoopPrevented", 0, "Blocked proxy self-loop.");
                return;
            }

            await stream.WriteAsync(Http200EstablishedBytes, hCt).ConfigureAwait(false);
            await stream.FlushAsync(hCt).ConfigureAwait(false);
            await StreamSessionAsync(client, stream, host, port, "HTTP CONNECT", null, ct).ConfigureAwait(false);
        }
        else
        {
            string plainHost;
            int plainPort;
            string path;
            if (Uri.TryCreate(url, UriKind.Absolute, out var absoluteUri))
            {
                plainHost = absoluteUri.Host;
                plainPort = absoluteUri.Port > 0 ? absoluteUri.Port : 80;
                path = string.IsNullOrEmpty(absoluteUri.PathAndQuery) ? "/" : absoluteUri.PathAndQuery;
            }
            else
            {
                string? hostHdrLine = lines.Skip(1).FirstOrDefault(l => l.StartsWith("Host:", StringComparison.OrdinalIgnoreCase));
                string hostVal = hostHdrLine is null ? string.Empty : hostHdrLine[5..].Trim();
                if (!TryParseHostPort(hostVal, 80, out plainHost, out plainPort))
                {
                    await stream.WriteAsync(Http400BadRequestBytes, ct).ConfigureAwait(false);
                    return;
                }

                path = string.IsNullOrEmpty(url) ? "/" : url;
            }

            if (IsSelfLoop(plainHost, plainPort))
            {
                await stream.WriteAsync(Http403ForbiddenBytes, ct).ConfigureAwait(false);
                _recordEvent(BypassActionKind.Failed, plainHost, plainPort, "HTTP", "LoopPrevented", 0, "Blocked proxy self-loop.");
                return;
            }

            var rebuilt = new StringBuilder(requestText.Length + 32);
            rebuilt.Append(method).Append(' ').Append(path).Append(' ').Append(version).Append("\r\n");
            for (int i = 1; i < lines.Length; i++)
            {
                string kv = lines[i];
                if (string.IsNullOrEmpty(kv))
                {
                    continue;
                }

                if (kv.StartsWith("Proxy-Connection:", StringComparison.OrdinalIgnoreCase) ||
                    kv.StartsWith("Proxy-Authorization:", StringComparison.OrdinalIgnoreCase) ||
                    kv.StartsWith("Connection:", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                rebuilt.Append(kv).Append("\r\n");
            }

            rebuilt.Append("Connection: close\r\n\r\n");
            byte[] rebuiltBytes = Encoding.ASCII.GetBytes(rebuilt.ToString());

            await StreamSessionAsync(client, stream, plainHost, plainPort, "HTTP", rebuiltBytes, ct).ConfigureAwait(false);
        }
    }

    private static bool HttpHeaderIndicatesRequestBody(ReadOnlySpan<byte> payload)
    {
        string headerText = Encoding.ASCII.GetString(payload);
        return headerText.StartsWith("POST ", StringComparison.OrdinalIgnoreCase) ||
               headerText.StartsWith("PUT ", StringComparison.OrdinalIgnoreCase) ||
               headerText.StartsWith("PATCH ", StringComparison.OrdinalIgnoreCase) ||
               headerText.Contains("\r\nContent-Length:", StringComparison.OrdinalIgnoreCase) ||
               headerText.Contains("\r\nTransfer-Encoding:", StringComparison.OrdinalIgnoreCase);
    }
    private async Task StreamSessionAsync(TcpClient client, NetworkStream clientStream, string targetHost, int targetPort, string clientProtocol, byte[]? preBufferedPayload, CancellationToken ct)
    {
        Stopwatch sw = Stopwatch.StartNew();
        BypassSettings settings = _getSettings();
        bool allowIpv6 = _getAllowIpv6();
        (BypassMode mode, LearnedHostStrategy? learnedStrategy) = _matcher.EvaluateDecision(targetHost, settings);

        if (mode == BypassMode.Direct)
        {
            string strategyLabel = learnedStrategy == LearnedHostStrategy.Direct ? "Learned Direct" : "Direct";
            await ExecuteDirectSessionAsync(client, clientStream, targetHost, targetPort, clientProtocol, strategyLabel, preBufferedPayload, settings, allowIpv6, sw, ct).ConfigureAwait(false);
            return;
        }

        if (mode == BypassMode.UpstreamTunnel)
        {
            if (settings.Upstream.Enabled && settings.Upstream.Kind != UpstreamTunnelKind.None)
            {
                await ExecuteUpstreamSessionAsync(client, clientStream, targetHost, targetPort, clientProtocol, preBufferedPayload, settings, sw, ct).ConfigureAwait(false);
                return;
            }

            mode = BypassMode.DpiFragment;
        }

        InitialPayloadReadResult initial;
        if (preBufferedPayload is not null && preBufferedPayload.Length > 0)
        {
            initial = new InitialPayloadReadResult(preBufferedPayload, Array.Empty<byte>(), false);
        }
        else
        {
            initial = await TlsClientHelloFragmenter.ReadCompleteFirstPayloadAsync(clientStream, Math.Min(settings.ConnectTimeoutMs, 4000), ct).ConfigureAwait(false);
        }

        if (initial.FirstPayload.Length == 0)
        {
            return;
        }

        bool isTlsHello = initial.IsCompleteTlsClientHello && TlsClientHelloFragmenter.IsTlsClientHelloHeader(initial.FirstPayload);
        bool isLikelyHttpRequest = !HttpHeaderIndicatesRequestBody(initial.FirstPayload);
        bool isHttp = !isTlsHello && settings.FragmentHttpHostHeader && isLikelyHttpRequest &&
                      TlsClientHelloFragmenter.TrySplitHttpHostHeader(initial.FirstPayload, out _);

        if (!isTlsHello && !isHttp)
        {
            await ExecuteDirectFirstPayloadRelayAsync(client, clientStream, targetHost, targetPort, clientProtocol, initial, settings, allowIpv6, sw, ct).ConfigureAwait(false);
            return;
        }

        bool canFallbackToUpstream = mode == BypassMode.AutoHybrid && settings.AutoFallbackToTunnelOnDpiFailure && settings.Upstream.Enabled && settings.Upstream.Kind != UpstreamTunnelKind.None;
        TlsFragmentationStrategy primaryStrategy = learnedStrategy == LearnedHostStrategy.EscalatedDpi16B ? TlsFragmentationStrategy.AggressiveSmallRecords : settings.FragmentationStrategy;
        int effectiveDelay = learnedStrategy == LearnedHostStrategy.EscalatedDpi16B ? Math.Max(settings.FragmentDelayMs, 2) : settings.FragmentDelayMs;
        BypassActionKind fragmentActionKind = learnedStrategy == LearnedHostStrategy.EscalatedDpi16B ? BypassActionKind.EscalatedDpi16B : BypassActionKind.DpiFragmented;
        int perAttemptTimeout = Math.Clamp(settings.ConnectTimeoutMs, 1000, settings.EnableSmartSelfHealing ? 3000 : 4000);

        FirstFlightOutcome first = await TryConnectAndRelayFirstFlightAsync(
            client, clientStream, targetHost, targetPort, clientProtocol, initial, settings, allowIpv6,
            fragmentPayload: true, primaryStrategy, settings.FragmentSizeBytes, effectiveDelay, perAttemptTimeout, fragmentActionKind,
            strategyLabel: DescribeStrategy(initial.FirstPayload, primaryStrategy, settings.FragmentSizeBytes), sw, ct).ConfigureAwait(false);

        if (first.Succeeded)
        {
            return;
        }

        string? lastFailureError = first.Error;

        if (!first.TcpConnectFailed &&
            !first.ReceivedTlsAlert &&
            settings.EnableSmartSelfHealing &&
            isTlsHello &&
            primaryStrategy != TlsFragmentationStrategy.AggressiveSmallRecords)
        {
            FirstFlightOutcome secondFragment = await TryConnectAndRelayFirstFlightAsync(
                client, clientStream, targetHost, targetPort, clientProtocol, initial, settings, allowIpv6,
                fragmentPayload: true, TlsFragmentationStrategy.AggressiveSmallRecords, 16, Math.Max(settings.FragmentDelayMs, 2),
                Math.Min(settings.ConnectTimeoutMs, 2500), BypassActionKind.EscalatedDpi16B, "TLS 16B Escalated", sw, ct,
                onConnectedBeforeRelay: () => _matcher.RecordLearnedHost(targetHost, LearnedHostStrategy.EscalatedDpi16B, "Auto-escalated to 16B TLS split")).ConfigureAwait(false);

            if (secondFragment.Succeeded)
            {
                return;
            }

            lastFailureError = secondFragment.Error ?? lastFailureError;
        }

        if (!first.TcpConnectFailed && settings.EnableSmartSelfHealing)
        {
            FirstFlightOutcome secondDirect = await TryConnectAndRelayFirstFlightAsync(
                client, clientStream, targetHost, targetPort, clientProtocol, initial, settings, allowIpv6,
                fragmentPayload: false, primaryStrategy, settings.FragmentSizeBytes, 0, Math.Min(settings.ConnectTimeoutMs, 2000),
                BypassActionKind.SelfHealedDirect, "Self-Healed Direct", sw, ct,
                onConnectedBeforeRelay: () => _matcher.RecordLearnedHost(targetHost, LearnedHostStrategy.Direct, "Server prefers unfragmented TLS")).ConfigureAwait(false);

            if (secondDirect.Succeeded)
            {
                return;
            }

            lastFailureError = secondDirect.Error ?? lastFailureError;
        }

        if (canFallbackToUpstream)
        {
            await TryUpstreamFallbackWithPayloadAsync(client, clientStream, targetHost, targetPort, clientProtocol, initial, settings, sw, ct).ConfigureAwait(false);
            return;
        }

        if (!ct.IsCancellationRequested)
        {
            sw.Stop();
            _recordEvent(BypassActionKind.Failed, targetHost, targetPort, clientProtocol, DescribeStrategy(initial.FirstPayload, primaryStrategy, settings.FragmentSizeBytes), Math.Round(sw.Elapsed.TotalMilliseconds, 1), lastFailureError);
        }
    }
    private async Task ExecuteDirectSessionAsync(TcpClient client, NetworkStream clientStream, string targetHost, int targetPort, string clientProtocol, string strategyLabel, byte[]? preBufferedPayload, BypassSettings settings, bool allowIpv6, Stopwatch sw, CancellationToken ct)
    {
        TcpClient? direct = null;
        try
        {
            (direct, IPAddress resolvedAddress) = await _connector.ConnectDirectAsync(targetHost, targetPort, settings.ResolveTargetViaLocalDns, allowIpv6, settings.ConnectTimeoutMs, ct).ConfigureAwait(false);
            if (IsLoopbackSelfEndpoint(resolvedAddress, targetPort))
            {
                throw new IOException("Blocked proxy self-loop to resolved local listener.");
            }

            RegisterActiveClient(direct);
            NetworkStream directStream = direct.GetStream();
            if (preBufferedPayload is not null && preBufferedPayload.Length > 0)
            {
                await directStream.WriteAsync(preBufferedPayload, ct).ConfigureAwait(false);
                await directStream.FlushAsync(ct).ConfigureAwait(false);
            }

            sw.Stop();
            _recordEvent(BypassActionKind.DirectPassthrough, targetHost, targetPort, clientProtocol, strategyLabel, Math.Round(sw.Elapsed.TotalMilliseconds, 1), null);
            await RelayBidirectionalAsync(client, clientStream, direct, directStream, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            sw.Stop();
            _recordEvent(BypassActionKind.Failed, targetHost, targetPort, clientProtocol, strategyLabel, Math.Round(sw.Elapsed.TotalMilliseconds, 1), ex.Message);
        }
        finally
        {
            if (direct is not null)
            {
                UnregisterActiveClient(direct);
                direct.Dispose();
            }
        }
    }

    private async Task ExecuteDirectFirstPayloadRelayAsync(TcpClient client, NetworkStream clientStream, string targetHost, int targetPort, string clientProtocol, InitialPayloadReadResult initial, BypassSettings settings, bool allowIpv6, Stopwatch sw, CancellationToken ct)
    {
        TcpClient? direct = null;
        try
        {
            (direct, IPAddress resolvedAddress) = await _connector.ConnectDirectAsync(targetHost, targetPort, settings.ResolveTargetViaLocalDns, allowIpv6, settings.ConnectTimeoutMs, ct).ConfigureAwait(false);
            if (IsLoopbackSelfEndpoint(resolvedAddress, targetPort))
            {
                throw new IOException("Blocked proxy self-loop to resolved local listener.");
            }

            RegisterActiveClient(direct);
            NetworkStream directStream = direct.GetStream();
            await directStream.WriteAsync(initial.FirstPayload, ct).ConfigureAwait(false);
            if (initial.TrailingBytes.Length > 0)
            {
                await directStream.WriteAsync(initial.TrailingBytes, ct).ConfigureAwait(false);
            }

            await directStream.FlushAsync(ct).ConfigureAwait(false);
            sw.Stop();
            _recordEvent(BypassActionKind.DirectPassthrough, targetHost, targetPort, clientProtocol, "DirectStream", Math.Round(sw.Elapsed.TotalMilliseconds, 1), null);
            await RelayBidirectionalAsync(client, clientStream, direct, directStream, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            sw.Stop();
            _recordEvent(BypassActionKind.Failed, targetHost, targetPort, clientProtocol, "DirectStream", Math.Round(sw.Elapsed.TotalMilliseconds, 1), ex.Message);
        }
        finally
        {
            if (direct is not null)
            {
                UnregisterActiveClient(direct);
                direct.Dispose();
            }
        }
    }

    private async Task ExecuteUpstreamSessionAsync(TcpClient client, NetworkStream clientStream, string targetHost, int targetPort, string clientProtocol, byte[]? preBufferedPayload, BypassSettings settings, Stopwatch sw, CancellationToken ct)
    {
        TcpClient? upstream = null;
        try
        {
            upstream = await UpstreamTunnelConnector.ConnectViaUpstreamAsync(targetHost, targetPort, settings.Upstream, settings.ConnectTimeoutMs, ct).ConfigureAwait(false);
            RegisterActiveClient(upstream);
            NetworkStream upstreamStream = upstream.GetStream();
            if (preBufferedPayload is not null && preBufferedPayload.Length > 0)
            {
                await upstreamStream.WriteAsync(preBufferedPayload, ct).ConfigureAwait(false);
                await upstreamStream.FlushAsync(ct).ConfigureAwait(false);
            }

            sw.Stop();
            _recordEvent(BypassActionKind.UpstreamTunneled, targetHost, targetPort, clientProtocol, settings.Upstream.Kind.ToString(), Math.Round(sw.Elapsed.TotalMilliseconds, 1), null);
            await RelayBidirectionalAsync(client, clientStream, upstream, upstreamStream, ct).ConfigureAwait(false);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            sw.Stop();
            _recordEvent(BypassActionKind.Failed, targetHost, targetPort, clientProtocol, settings.Upstream.Kind.ToString(), Math.Round(sw.Elapsed.TotalMilliseconds, 1), ex.Message);
        }
        finally
        {
            if (upstream is not null)
            {
                UnregisterActiveClient(upstream);
                upstream.Dispose();
            }
        }
    }

    private readonly record struct FirstFlightOutcome(bool Succeeded, bool TcpConnectFailed, bool ReceivedTlsAlert, string? Error);

    private async Task<FirstFlightOutcome> TryConnectAndRelayFirstFlightAsync(
        TcpClient client,
        NetworkStream clientStream,
        string targetHost,
        int targetPort,
        string clientProtocol,
        InitialPayloadReadResult initial,
        BypassSettings settings,
        bool allowIpv6,
        bool fragmentPayload,
        TlsFragmentationStrategy strategy,
        int fragmentSizeBytes,
        int fragmentDelayMs,
        int firstByteTimeoutMs,
        BypassActionKind actionKind,
        string strategyLabel,
        Stopwatch sw,
        CancellationToken ct,
        Action? onConnectedBeforeRelay = null)
    {
        TcpClient? direct = null;
        bool tcpConnected = false;
        try
        {
            Stopwatch tcpWatch = Stopwatch.StartNew();
            (direct, IPAddress resolvedAddress) = await _connector.ConnectDirectAsync(targetHost, targetPort, settings.ResolveTargetViaLocalDns, allowIpv6, settings.ConnectTimeoutMs, ct).ConfigureAwait(false);
            if (IsLoopbackSelfEndpoint(resolvedAddress, targetPort))
            {
                throw new IOException("Blocked proxy self-loop to resolved local listener.");
            }
            tcpWatch.Stop();
            double tcpConnectMs = tcpWatch.Elapsed.TotalMilliseconds;

            RegisterActiveClient(direct);
            tcpConnected = true;
            NetworkStream directStream = direct.GetStream();

            var handshakeWatch = Stopwatch.StartNew();
            if (fragmentPayload)
            {
                await SendPotentiallyFragmentedFirstPayloadAsync(directStream, initial, strategy, fragmentSizeBytes, fragmentDelayMs, settings.FragmentHttpHostHeader, ct).ConfigureAwait(false);
            }
            else
            {
                await directStream.WriteAsync(initial.FirstPayload, ct).ConfigureAwait(false);
                if (initial.TrailingBytes.Length > 0)
                {
                    await directStream.WriteAsync(initial.TrailingBytes, ct).ConfigureAwait(false);
                }
                await directStream.FlushAsync(ct).ConfigureAwait(false);
            }

            byte[] responseBuffer = ArrayPool<byte>.Shared.Rent(4096);
            int firstRead;
            try
            {
                using var firstByteCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                firstByteCts.CancelAfter(Math.Clamp(firstByteTimeoutMs, 800, 5000));
                firstRead = await directStream.ReadAsync(responseBuffer.AsMemory(0, 4096), firstByteCts.Token).ConfigureAwait(false);
                handshakeWatch.Stop();
                double handshakeWaitMs = handshakeWatch.Elapsed.TotalMilliseconds;

                if (firstRead <= 0)
                {
                    return new FirstFlightOutcome(Succeeded: false, TcpConnectFailed: false, ReceivedTlsAlert: false, Error: "Remote host closed connection before handshake response.");
                }

                if (fragmentPayload &&
                    TlsClientHelloFragmenter.IsTlsClientHelloHeader(initial.FirstPayload) &&
                    responseBuffer[0] == ServerAlertFirstByte)
                {
                    if (settings.EnableSmartSelfHealing)
                    {
                        return new FirstFlightOutcome(Succeeded: false, TcpConnectFailed: false, ReceivedTlsAlert: true, Error: "Server sent TLS Alert in response to fragmented ClientHello.");
                    }
                }

                if (fragmentPayload &&
                    settings.EnableSmartSelfHealing &&
                    TlsClientHelloFragmenter.IsTlsClientHelloHeader(initial.FirstPayload) &&
                    ShouldLearnDirectForSlowFragmentedTls(tcpConnectMs, handshakeWaitMs))
                {
                    _matcher.RecordLearnedHost(targetHost, LearnedHostStrategy.Direct,
                        string.Create(CultureInfo.InvariantCulture,
                            $"Slow fragmented TLS ({handshakeWaitMs:0} ms vs TCP {tcpConnectMs:0} ms)"));
                }

                onConnectedBeforeRelay?.Invoke();
                await clientStream.WriteAsync(responseBuffer.AsMemory(0, firstRead), ct).ConfigureAwait(false);
                await clientStream.FlushAsync(ct).ConfigureAwait(false);
            }
            finally
            {
                ArrayPool<byte>.Shared.Return(responseBuffer);
            }

            sw.Stop();
            _recordEvent(actionKind, targetHost, targetPort, clientProtocol, strategyLabel, Math.Round(sw.Elapsed.TotalMilliseconds, 1), null);
            await RelayBidirectionalAsync(client, clientStream, direct, directStream, ct).ConfigureAwait(false);
            return new FirstFlightOutcome(Succeeded: true, TcpConnectFailed: false, ReceivedTlsAlert: false, Error: null);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            return new FirstFlightOutcome(Succeeded: false, TcpConnectFailed: !tcpConnected, ReceivedTlsAlert: false, Error: ex.Message);
        }
        finally
        {
            if (direct is not null)
            {
                UnregisterActiveClient(direct);
                direct.Dispose();
            }
        }
    }

    private async Task<bool> TryUpstreamFallbackWithPayloadAsync(TcpClient client, NetworkStream clientStream, string targetHost, int targetPort, string clientProtocol, InitialPayloadReadResult initial, BypassSettings settings, Stopwatch sw, CancellationToken ct)
    {
        TcpClient? fallbackTunnel = null;
        try
        {
            fallbackTunnel = await UpstreamTunnelConnector.ConnectViaUpstreamAsync(targetHost, targetPort, settings.Upstream, settings.ConnectTimeoutMs, ct).ConfigureAwait(false);
            RegisterActiveClient(fallbackTunnel);
            NetworkStream tunnelStream = fallbackTunnel.GetStream();
            await tunnelStream.WriteAsync(initial.FirstPayload, ct).ConfigureAwait(false);
            if (initial.TrailingBytes.Length > 0)
            {
                await tunnelStream.WriteAsync(initial.TrailingBytes, ct).ConfigureAwait(false);
            }

            await tunnelStream.FlushAsync(ct).ConfigureAwait(false);
            _matcher.RecordLearnedHost(targetHost, LearnedHostStrategy.UpstreamTunnel, $"Fallback -> {settings.Upstream.Kind}");
            sw.Stop();
            _recordEvent(BypassActionKind.AutoFallbackTunnel, targetHost, targetPort, clientProtocol, $"Fallback -> {settings.Upstream.Kind}", Math.Round(sw.Elapsed.TotalMilliseconds, 1), null);
            await RelayBidirectionalAsync(client, clientStream, fallbackTunnel, tunnelStream, ct).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            sw.Stop();
            _recordEvent(BypassActionKind.Failed, targetHost, targetPort, clientProtocol, $"Fallback -> {settings.Upstream.Kind}", Math.Round(sw.Elapsed.TotalMilliseconds, 1), ex.Message);
            return false;
        }
        finally
        {
            if (fallbackTunnel is not null)
            {
                UnregisterActiveClient(fallbackTunnel);
                fallbackTunnel.Dispose();
            }
        }
    }

    private static string DescribeStrategy(ReadOnlySpan<byte> payload, TlsFragmentationStrategy strategy, int fragmentSizeBytes)
    {
        if (TlsClientHelloFragmenter.IsTlsClientHelloHeader(payload))
        {
            return strategy switch
            {
                TlsFragmentationStrategy.SniMidpointSplit => "TLS SNI Split",
                TlsFragmentationStrategy.AggressiveSmallRecords => "TLS 16B Split",
                _ => $"TLS {fragmentSizeBytes}B Split"
            };
        }

        return TlsClientHelloFragmenter.TrySplitHttpHostHeader(payload, out _) ? "HTTP Host Split" : "DirectStream";
    }
    private static async Task SendPotentiallyFragmentedFirstPayloadAsync(
        NetworkStream upstreamStream,
        InitialPayloadReadResult initial,
        TlsFragmentationStrategy strategy,
        int fragmentSizeBytes,
        int fragmentDelayMs,
        bool fragmentHttpHostHeader,
        CancellationToken ct)
    {
        if (TlsClientHelloFragmenter.IsTlsClientHelloHeader(initial.FirstPayload))
        {
            IReadOnlyList<byte[]> records = TlsClientHelloFragmenter.BuildFragmentedTlsRecords(initial.FirstPayload, strategy, fragmentSizeBytes);
            for (int index = 0; index < records.Count; index++)
            {
                await upstreamStream.WriteAsync(records[index], ct).ConfigureAwait(false);
                await upstreamStream.FlushAsync(ct).ConfigureAwait(false);
                if (fragmentDelayMs > 0 && index < records.Count - 1)
                {
                    await Task.Delay(fragmentDelayMs, ct).ConfigureAwait(false);
                }
            }
        }
        else if (fragmentHttpHostHeader &&
                 TlsClientHelloFragmenter.TrySplitHttpHostHeader(initial.FirstPayload, out var httpSplit) &&
                 httpSplit > 0 && httpSplit < initial.FirstPayload.Length)
        {
            await upstreamStream.WriteAsync(initial.FirstPayload.AsMemory(0, httpSplit), ct).ConfigureAwait(false);
            await upstreamStream.FlushAsync(ct).ConfigureAwait(false);
            if (fragmentDelayMs > 0)
            {
                await Task.Delay(fragmentDelayMs, ct).ConfigureAwait(false);
            }

            await upstreamStream.WriteAsync(initial.FirstPayload.AsMemory(httpSplit), ct).ConfigureAwait(false);
            await upstreamStream.FlushAsync(ct).ConfigureAwait(false);
        }
        else
        {
            await upstreamStream.WriteAsync(initial.FirstPayload, ct).ConfigureAwait(false);
            await upstreamStream.FlushAsync(ct).ConfigureAwait(false);
        }

        if (initial.TrailingBytes.Length > 0)
        {
            await upstreamStream.WriteAsync(initial.TrailingBytes, ct).ConfigureAwait(false);
            await upstreamStream.FlushAsync(ct).ConfigureAwait(false);
        }
    }
    private static void ConfigureTcpKeepAlive(Socket socket)
    {
        try
        {
            socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveTime, 30);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveInterval, 10);
            socket.SetSocketOption(SocketOptionLevel.Tcp, SocketOptionName.TcpKeepAliveRetryCount, 3);
        }
        catch
        {
        }
    }

    private static async Task RelayBidirectionalAsync(TcpClient client, NetworkStream clientStream, TcpClient upstream, NetworkStream upstreamStream, CancellationToken ct)
    {
        using (upstream)
        {
            ConfigureTcpKeepAlive(upstream.Client);
            using var relayCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            Task client2Upstream = CopyOneDirectionAsync(clientStream, upstreamStream, upstream.Client, relayCts);
            Task upstream2Client = CopyOneDirectionAsync(upstreamStream, clientStream, client.Client, relayCts);
            Task completedTask = await Task.WhenAny(client2Upstream, upstream2Client).ConfigureAwait(false);
            Task remainingTask = completedTask == client2Upstream ? upstream2Client : client2Upstream;
            if (!remainingTask.IsCompleted)
            {
                try
                {
                    await remainingTask.WaitAsync(HalfCloseDrainTimeout, ct).ConfigureAwait(false);
                }
                catch (TimeoutException)
                {
                    relayCts.Cancel();
                }
                catch
                {
                    relayCts.Cancel();
                }
            }

            try
            {
                await Task.WhenAll(client2Upstream, upstream2Client).ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Both directions share the relay's idle timer and restart it on every pass, so the relay is
    /// cut only when neither side has sent anything; a one-way download stays open.
    /// </summary>
    private static async Task CopyOneDirectionAsync(NetworkStream source, NetworkStream destination, Socket destinationSocket, CancellationTokenSource idleCts)
    {
        try
        {
            while (!idleCts.IsCancellationRequested)
            {
                idleCts.CancelAfter(SocketIdleTimeout);
                await source.ReadAsync(Memory<byte>.Empty, idleCts.Token).ConfigureAwait(false);

                byte[] buffer = ArrayPool<byte>.Shared.Rent(RelayBufferSize);
                try
                {
                    int read = await source.ReadAsync(buffer.AsMemory(0, RelayBufferSize), idleCts.Token).ConfigureAwait(false);
                    if (read <= 0)
                    {
                        try
                        {
                            destinationSocket.Shutdown(SocketShutdown.Send);
                        }
                        catch
                        {
                        }

                        break;
                    }

                    await destination.WriteAsync(buffer.AsMemory(0, read), idleCts.Token).ConfigureAwait(false);
                    await destination.FlushAsync(idleCts.Token).ConfigureAwait(false);
                }
                finally
                {
                    ArrayPool<byte>.Shared.Return(buffer);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
            try
            {
                destinationSocket.Shutdown(SocketShutdown.Send);
            }
            catch
            {
            }
        }
    }

    private bool IsSelfLoop(string host, int port)
    {
        int pacPort = _getPacPort();
        if (port != BoundPort && (pacPort <= 0 || port != pacPort))
        {
            return false;
        }

        string normalized = host.Trim().TrimEnd('.');
        return string.Equals(normalized, "localhost", StringComparison.OrdinalIgnoreCase) ||
               normalized.EndsWith(".localhost", StringComparison.OrdinalIgnoreCase) ||
               IPAddress.TryParse(normalized, out var ip) && IsLoopbackSelfEndpoint(ip, port);
    }

    private bool IsLoopbackSelfEndpoint(IPAddress ip, int port)
    {
        int pacPort = _getPacPort();
        if (port != BoundPort && (pacPort <= 0 || port != pacPort))
        {
            return false;
        }

        IPAddress normalized = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
        return IPAddress.IsLoopback(normalized) ||
               normalized.Equals(_listenAddress) ||
               normalized.Equals(IPAddress.Any) ||
               normalized.Equals(IPAddress.IPv6Any);
    }

    private static bool TryParseHostPort(string value, int defaultPort, out string host, out int port)
    {
        host = string.Empty;
        port = defaultPort;
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        string trimmed = value.Trim();
        if (trimmed.StartsWith('['))
        {
            int closing = trimmed.IndexOf(']');
            if (closing <= 1)
            {
                return false;
            }

            host = trimmed[1..closing];
            if (closing + 1 < trimmed.Length && trimmed[closing + 1] == ':' &&
                int.TryParse(trimmed[(closing + 2)..], out int bracketPort))
            {
                port = bracketPort;
            }

            return port is > 0 and <= 65535;
        }

        int idx = trimmed.LastIndexOf(':');
        if (idx > 0 && int.TryParse(trimmed[(idx + 1)..], out int parsedPort))
        {
            host = trimmed[..idx];
            port = parsedPort;
        }
        else
        {
            host = trimmed;
        }

        return !string.IsNullOrWhiteSpace(host) && port is > 0 and <= 65535;
    }
    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        await _cts.CancelAsync().ConfigureAwait(false);
        try
        {
            _listener?.Stop();
        }
        catch
        {
        }

        foreach (TcpClient tracked in _activeClients.Keys)
        {
            try
            {
                tracked.Close();
                tracked.Dispose();
            }
            catch
            {
            }
        }

        _activeClients.Clear();

        if (_acceptTask is not null)
        {
            try
            {
                await Task.WhenAny(_acceptTask, Task.Delay(500)).ConfigureAwait(false);
            }
            catch
            {
            }
        }

        _cts.Dispose();
    }

}
