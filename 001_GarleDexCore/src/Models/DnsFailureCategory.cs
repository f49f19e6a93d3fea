/*
 * Classifies a DNS failure by cause. None is zero and the default, and the other members split by
 * transport, port 53 protocol and IP family.
 */
using GarleDex.Core.Interfaces;

namespace GarleDex.Core.Models
{
    [System.Text.Json.Serialization.JsonConverter(typeof(System.Text.Json.Serialization.JsonStringEnumConverter<DnsFailureCategory>))]
    public enum DnsFailureCategory
    {
        None,
        ResolverTimeout,
        Udp53BlockedOrUnreachable,
        Tcp53BlockedOrUnreachable,
        DohEndpointFailure,
        DotTlsHandshakeFailure,
        DnsCryptHandshakeFailure,
        Ipv4ConnectivityProblem,
        Ipv6ConnectivityProblem
    }
}
