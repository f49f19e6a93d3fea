namespace GarleDex.DNS.Wire;

/// <summary>
/// Common resource record TYPE values (unsigned 16-bit on the wire).
/// Values match IANA registrations for DNS RR TYPEs.
/// </summary>
public enum DnsRecordType : ushort
{
    /// <summary>Host address (IPv4). TYPE = 1.</summary>
    A = 1,

    /// <summary>Authoritative nameserver delegation. TYPE = 2.</summary>
    NS = 2,

    /// <summary>Canonical name alias. TYPE = 5.</summary>
    CNAME = 5,

    /// <summary>Start of authority. TYPE = 6.</summary>
    SOA = 6,

    /// <summary>Domain pointer for reverse lookups. TYPE = 12.</summary>
    PTR = 12,

    /// <summary>Mail exchange. TYPE = 15.</summary>
    MX = 15,

    /// <summary>Text strings. TYPE = 16.</summary>
    TXT = 16,

    /// <summary>Host address (IPv6). TYPE = 28.</summary>
    AAAA = 28,

    /// <summary>Service location. TYPE = 33.</summary>
    SRV = 33,

    /// <summary>Opt pseudo-record for EDNS extension mechanism. TYPE = 41.</summary>
    OPT = 41,

    /// <summary>Delegation signer. TYPE = 43.</summary>
    DS = 43,

    /// <summary>DNSSEC signature over an RRset. TYPE = 46.</summary>
    RRSIG = 46,

    /// <summary>Next secure record. TYPE = 47.</summary>
    NSEC = 47,

    /// <summary>Public key for DNSSEC validation. TYPE = 48.</summary>
    DNSKEY = 48,

    /// <summary>HTTPS service binding for SVC / query steering. TYPE = 65.</summary>
    HTTPS = 65,

    /// <summary>
    /// Request for all records at a name (deprecated ANY; often not implemented by resolvers).
    /// TYPE = 255.
    /// </summary>
    ANY = 255
}

/// <summary>
/// Response codes carried in the low four bits of the second header word when serialized
/// (RFC 1035 §4.1.1). Stored here as a full byte for API convenience.
/// </summary>
public enum DnsResponseCode : byte
{
    /// <summary>No error (RCODE = 0).</summary>
    NoError = 0,

    /// <summary>Format error (RCODE = 1).</summary>
    FormErr = 1,

    /// <summary>Server error (RCODE = 2).</summary>
    ServFail = 2,

    /// <summary>Name error (no such domain) (RCODE = 3).</summary>
    NxDomain = 3,

    /// <summary>Not implemented (RCODE = 4).</summary>
    NotImp = 4,

    /// <summary>Refused (RCODE = 5).</summary>
    Refused = 5
}
