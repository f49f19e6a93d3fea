/*
 * Resolver-related enums: the DNS transport a resolver speaks, the filtering it offers, which
 * resolvers failover may use, and how TLS records get fragmented. All serialize by member name, so
 * any JSON holding them depends on these exact names.
 */
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;

namespace GarleDex.Core.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter<DnsProtocol>))]
    public enum DnsProtocol
    {
        DnsOverHttps,
        DnsOverTls,
        DnsCrypt,
        UdpTcp
    }

    [JsonConverter(typeof(JsonStringEnumConverter<DnsFilteringCapability>))]
    public enum DnsFilteringCapability
    {
        None,
        Malware,
        AdsAndTrackers,
        Family
    }

    [JsonConverter(typeof(JsonStringEnumConverter<FailoverPolicy>))]
    public enum FailoverPolicy
    {
        EncryptedOnly,
        EncryptedThenPlainFallback,
        PrimaryAndSecondaryOnly
    }

    [JsonConverter(typeof(JsonStringEnumConverter<TlsFragmentationStrategy>))]
    public enum TlsFragmentationStrategy
    {
        RecordChunkSplit,
        SniMidpointSplit,
        AggressiveSmallRecords
    }
}
