using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.Network.Bypass;

/// <summary>
/// Opens the outbound leg of a bypass session: direct to the target (resolved through the local
/// DNS engine when asked), or through the configured upstream tunnel (SOCKS5 or HTTP CONNECT).
/// </summary>
public sealed class UpstreamTunnelConnector
{
    private static readonly byte[] HeaderTerminator = "\r\n\r\n"u8.ToArray();
    private readonly IDnsEngine? _dnsEngine;

    public UpstreamTunnelConnector(IDnsEngine? dnsEngine)
    {
        _dnsEngine = dnsEngine;
    }

    /// <summary>
    /// Reads up to and including the blank line that ends the HTTP header block, and not one byte
    /// more, so whatever the client sends next stays in the socket for the relay. Returns an empty
    /// array when the peer closes first or the block exceeds maxBytes.
    /// </summary>
    public static async Task<byte[]> ReadHttpHeadersExactAsync(Socket socket, NetworkStream stream, int maxBytes, CancellationToken ct)
    {
        using var collected = new MemoryStream();
        var buffer = new byte[Math.Min(maxBytes, 8192)];
        var matched = 0;
        while (collected.Length < maxBytes)
        {
            // Peek first, then consume only as far as the terminator.
            var window = (int)Math.Min(buffer.Length, maxBytes - collected.Length);
            var peeked = await socket.ReceiveAsync(buffer.AsMemory(0, window), SocketFlags.Peek, ct).ConfigureAwait(false);
            if (peeked <= 0)
                return [];

            var take = peeked;
            for (var i = 0; i < peeked; i++)
            {
                matched = buffer[i] == HeaderTerminator[matched] ? matched + 1 : buffer[i] == '\r' ? 1 : 0;
                if (matched == HeaderTerminator.Length)
                {
                    take = i + 1;
                    break;
                }
            }

            await stream.ReadExactlyAsync(buffer.AsMemory(0, take), ct).ConfigureAwait(false);
            collected.Write(buffer, 0, take);
            if (matched == HeaderTerminator.Length)
                return collected.ToArray();
        }

        return [];
    }

    /// <summary>
    /// Connects to the target through the upstream tunnel. CloudflareWarpLocal and Socks5 speak
    /// SOCKS5 (with RFC 1929 user/password when a username is set); HttpConnect sends CONNECT.
    /// </summary>
    public static async Task<TcpClient> ConnectViaUpstreamAsync(string targetHost, int targetPort, UpstreamTunnelSettings upstream, int connectTimeoutMs, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(upstream);
        if (upstream.Kind == UpstreamTunnelKind.None)
            throw new InvalidOperationException("No upstream tunnel is configured.");

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Math.Max(connectTimeoutMs, 1000));
        var client = new TcpClient { NoDelay = true };
        try
        {
            await client.ConnectAsync(upstream.Host, upstream.Port, cts.Token).ConfigureAwait(false);
            var stream = client.GetStream();
            if (upstream.Kind == UpstreamTunnelKind.HttpConnect)
                await HttpConnectHandshakeAsync(client.Client, stream, targetHost, targetPort, cts.Token).ConfigureAwait(false);
            else
                await Socks5HandshakeAsync(stream, targetHost, targetPort, upstream.Username, upstream.Password, cts.Token).ConfigureAwait(false);
            return client;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            client.Dispose();
            throw new TimeoutException($"Upstream {upstream.Kind} {upstream.Host}:{upstream.Port} timed out.");
        }
        catch
        {
            client.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Connects straight to the target. Names are resolved by the local DNS engine when
    /// resolveViaLocalDns is set (and the engine is available), otherwise by the OS; IPv6
    /// addresses are tried only when allowed. Returns the client and the address it reached.
    /// </summary>
    public async Task<(TcpClient Client, IPAddress Address)> ConnectDirectAsync(string targetHost, int targetPort, bool resolveViaLocalDns, bool allowIpv6, int connectTimeoutMs, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(Math.Max(connectTimeoutMs, 1000));
        var addresses = await ResolveAsync(targetHost, resolveViaLocalDns, allowIpv6, cts.Token).ConfigureAwait(false);
        if (addresses.Count == 0)
            throw new SocketException((int)SocketError.HostNotFound);

        Exception? last = null;
        foreach (var address in addresses)
        {
            var client = new TcpClient(address.AddressFamily) { NoDelay = true };
            try
            {
                await client.ConnectAsync(address, targetPort, cts.Token).ConfigureAwait(false);
                return (client, address);
            }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested)
            {
                client.Dispose();
                throw new TimeoutException($"Connect to {targetHost}:{targetPort} timed out.");
            }
            catch (SocketException ex)
            {
                client.Dispose();
                last = ex;
            }
        }

        throw last ?? new SocketException((int)SocketError.HostUnreachable);
    }

    private async Task<IReadOnlyList<IPAddress>> ResolveAsync(string host, bool resolveViaLocalDns, bool allowIpv6, CancellationToken ct)
    {
        if (IPAddress.TryParse(host.Trim('[', ']'), out var literal))
            return [literal];

        IEnumerable<IPAddress> found = resolveViaLocalDns && _dnsEngine is not null
            ? await _dnsEngine.ResolveHostAsync(host, allowIpv6, ct).ConfigureAwait(false)
            : await Dns.GetHostAddressesAsync(host, ct).ConfigureAwait(false);

        // IPv4 first, so a host with a broken IPv6 path still connects quickly.
        return found
            .Where(a => a.AddressFamily == AddressFamily.InterNetwork || (allowIpv6 && a.AddressFamily == AddressFamily.InterNetworkV6))
            .OrderBy(a => a.AddressFamily == AddressFamily.InterNetworkV6)
            .ToList();
    }

    private static async Task Socks5HandshakeAsync(NetworkStream stream, string host, int port, string? username, string? password, CancellationToken ct)
    {
        var useAuth = !string.IsNullOrEmpty(username);
        await stream.WriteAsync(useAuth ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 }, ct).ConfigureAwait(false);
        var choice = new byte[2];
        await stream.ReadExactlyAsync(choice, ct).ConfigureAwait(false);
        if (choice[0] != 5 || choice[1] == 0xFF)
            throw new IOException("SOCKS5 upstream rejected the offered authentication methods.");

        if (choice[1] == 2)
        {
            var user = Encoding.UTF8.GetBytes(username ?? string.Empty);
            var pass = Encoding.UTF8.GetBytes(password ?? string.Empty);
            var auth = new byte[3 + user.Length + pass.Length];
            auth[0] = 1;
            auth[1] = (byte)user.Length;
            user.CopyTo(auth, 2);
            auth[2 + user.Length] = (byte)pass.Length;
            pass.CopyTo(auth, 3 + user.Length);
            await stream.WriteAsync(auth, ct).ConfigureAwait(false);
            var authReply = new byte[2];
            await stream.ReadExactlyAsync(authReply, ct).ConfigureAwait(false);
            if (authReply[1] != 0)
                throw new IOException("SOCKS5 upstream rejected the username or password.");
        }

        byte[] address;
        byte addressType;
        if (IPAddress.TryParse(host.Trim('[', ']'), out var ip))
        {
            address = ip.GetAddressBytes();
            addressType = ip.AddressFamily == AddressFamily.InterNetworkV6 ? (byte)4 : (byte)1;
        }
        else
        {
            var name = Encoding.ASCII.GetBytes(host);
            address = [(byte)name.Length, .. name];
            addressType = 3;
        }

        var request = new byte[4 + address.Length + 2];
        request[0] = 5;
        request[1] = 1;
        request[3] = addressType;
        address.CopyTo(request, 4);
        BinaryPrimitives.WriteUInt16BigEndian(request.AsSpan(4 + address.Length), (ushort)port);
        await stream.WriteAsync(request, ct).ConfigureAwait(false);

        var reply = new byte[4];
        await stream.ReadExactlyAsync(reply, ct).ConfigureAwait(false);
        if (reply[1] != 0)
            throw new IOException($"SOCKS5 upstream refused the connection (code {reply[1]}).");

        // The bound address that follows is read and dropped: 4 or 16 bytes, or a length-prefixed name.
        var boundLength = reply[3] switch { 1 => 4, 4 => 16, _ => -1 };
        if (boundLength < 0)
        {
            var len = new byte[1];
            await stream.ReadExactlyAsync(len, ct).ConfigureAwait(false);
            boundLength = len[0];
        }

        await stream.ReadExactlyAsync(new byte[boundLength + 2], ct).ConfigureAwait(false);
    }

    private static async Task HttpConnectHandshakeAsync(Socket socket, NetworkStream stream, string host, int port, CancellationToken ct)
    {
        var authority = FormatHost(host) + ":" + port;
        var request = Encoding.ASCII.GetBytes($"CONNECT {authority} HTTP/1.1\r\nHost: {authority}\r\n\r\n");
        await stream.WriteAsync(request, ct).ConfigureAwait(false);
        var headers = await ReadHttpHeadersExactAsync(socket, stream, 8192, ct).ConfigureAwait(false);
        var statusLine = Encoding.ASCII.GetString(headers).Split("\r\n")[0];
        var parts = statusLine.Split(' ', 3);
        if (parts.Length < 2 || parts[1] != "200")
            throw new IOException($"HTTP CONNECT upstream answered '{statusLine}'.");
    }

    /// <summary>Brackets a bare IPv6 address so a port can follow it.</summary>
    internal static string FormatHost(string host) => host.Contains(':') && !host.StartsWith('[') ? "[" + host + "]" : host;
}
