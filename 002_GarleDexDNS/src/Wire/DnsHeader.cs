/*
 * Holds the six 16-bit fields of a DNS message header in wire order. The properties read single
 * flag bits from Flags, and the response code from its low four bits.
 */
namespace GarleDex.DNS.Wire;

public readonly record struct DnsHeader(
    ushort Id,
    ushort Flags,
    ushort QuestionCount,
    ushort AnswerCount,
    ushort AuthorityCount,
    ushort AdditionalCount)
{
    public bool IsResponse => (Flags & 0x8000) != 0;
    public bool IsTruncated => (Flags & 0x0200) != 0;
    public bool RecursionDesired => (Flags & 0x0100) != 0;
    public bool RecursionAvailable => (Flags & 0x0080) != 0;
    public bool IsAuthenticData => (Flags & 0x0020) != 0;
    public DnsResponseCode ResponseCode => (DnsResponseCode)(Flags & 0x0F);
}
