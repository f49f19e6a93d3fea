/*
 * Routing match kinds, upstream tunnel kinds, connection protocols that pair transport with IP
 * family, and connection display states, all serialized by member name.
 */
using System.Text.Json.Serialization;

namespace GarleDex.Core.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter<RoutingMatchKind>))]
    public enum RoutingMatchKind
    {
        DomainSuffix,
        Exact,
        Wildcard
    }

    [JsonConverter(typeof(JsonStringEnumConverter<UpstreamTunnelKind>))]
    public enum UpstreamTunnelKind
    {
        /// <summary>
        /// None is zero, so an unset tunnel kind means no tunnel.
        /// </summary>
        None,
        CloudflareWarpLocal,
        Socks5,
        HttpConnect
    }

    [JsonConverter(typeof(JsonStringEnumConverter<ConnectionProtocol>))]
    public enum ConnectionProtocol
    {
        Tcp4,
        Tcp6,
        Udp4,
        Udp6
    }

    [JsonConverter(typeof(JsonStringEnumConverter<ConnectionDisplayStatus>))]
    public enum ConnectionDisplayStatus
    {
        Active,
        Closed,
        BlockedIp,
        BlockedRange
    }
}
