/*
 * States of system-traffic DNS interception, serialized by name, with Stopped as zero.
 */
using System.Text.Json.Serialization;

namespace GarleDex.Core.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter<SystemTrafficStatus>))]
    public enum SystemTrafficStatus
    {
        Stopped,
        InterceptingSystemTraffic,
        NonStandardPort,
        AdapterNotConfigured,
        Ipv6DnsLeakDetected,
        DeferredToVpn,
        CaptivePortalDetected
    }
}
