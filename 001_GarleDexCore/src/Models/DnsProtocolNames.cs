/*
 * An extension method maps each DnsProtocol value to a short display label, such as "DoH" or
 * "DoT".
 */
using System.Collections.Concurrent;

namespace GarleDex.Core.Models;

public static class DnsProtocolNames
{
    public static string ShortName(this DnsProtocol protocol)
    {
        return protocol switch
        {
            DnsProtocol.DnsOverHttps => "DoH",
            DnsProtocol.DnsOverTls => "DoT",
            DnsProtocol.DnsCrypt => "DNSCrypt",
            DnsProtocol.UdpTcp => "UDP/TCP",
            _ => protocol.ToString(),
        };
    }
}
