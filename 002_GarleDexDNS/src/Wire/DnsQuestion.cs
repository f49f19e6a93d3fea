namespace GarleDex.DNS.Wire;

/// <summary>
/// One question: its name without a trailing dot, its record type and its class.
/// </summary>
public sealed record DnsQuestion(string Name, DnsRecordType Type, ushort Class);
