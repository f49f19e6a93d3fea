namespace GarleDex.DNS.Wire;

/// <summary>
/// One parsed record, with its data rendered as text by FormatRData.
/// </summary>
public sealed record DnsResourceRecord(
    string Name,
    DnsRecordType Type,
    ushort Class,
    uint Ttl,
    string DataSummary);
