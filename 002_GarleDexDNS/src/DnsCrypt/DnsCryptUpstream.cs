/*
 * Answers DNSCrypt queries by making sure a local proxy runs through the manager, then sending the
 * raw query to that proxy on the loopback address over plain UDP/TCP. If the proxy cannot be
 * started, it returns an unsuccessful result carrying the manager's error, and nothing is sent.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.DNS.Resolver;

namespace GarleDex.DNS.DnsCrypt;

public sealed class DnsCryptUpstream : IDnsUpstreamClient
{
    private readonly IDnsCryptProxyManager _manager;
    /// <summary>
    /// Called on every query to get the port requested for the proxy.
    /// </summary>
    private readonly Func<int> _internalPortProvider;

    public DnsCryptUpstream(IDnsCryptProxyManager manager, Func<int> internalPortProvider)
    {
        _manager = manager;
        _internalPortProvider = internalPortProvider;
    }

    public DnsProtocol Protocol => DnsProtocol.DnsCrypt;

    public async Task<DnsQueryResult> QueryAsync(
        ReadOnlyMemory<byte> queryWire,
        DnsResolverEndpoint resolver,
        TimeSpan timeout,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resolver);

        var internalPort = _internalPortProvider();
        var (started, error) = await _manager.EnsureRunningAsync(resolver, internalPort, cancellationToken)
            .ConfigureAwait(false);

        if (!started)
        {
            return new DnsQueryResult(
                false,
                Array.Empty<byte>(),
                0,
                resolver.Id,
                Protocol,
                error);
        }

        // Uses the manager's active port when it is positive and falls back to the requested port
        // otherwise.
        var effectivePort = _manager.ActivePort > 0 ? _manager.ActivePort : internalPort;
        var localEndpoint = new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, effectivePort);

        return await UdpTcpDnsUpstream.QueryEndpointAsync(
            queryWire,
            localEndpoint,
            resolver.Id,
            Protocol,
            timeout,
            cancellationToken).ConfigureAwait(false);
    }
}
