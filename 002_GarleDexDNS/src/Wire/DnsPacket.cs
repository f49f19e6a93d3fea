/*
 * Reads and writes DNS messages in wire format. TryParse turns a buffer into a header, questions
 * and answers: it reads every name with TryReadDomainName and uses FormatRData to render each
 * answer's data as text. The authority and additional sections are never read. The Create methods
 * build bytes directly; CreateAnswerResponse starts from the header and question echoed by
 * CreateErrorResponse, then appends one record. RewriteAnswerTtls and the transaction-id helpers
 * edit an existing buffer in place without building any objects.
 */
using System.Buffers.Binary;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace GarleDex.DNS.Wire;

public sealed class DnsPacket
{
    public const int HeaderSize = 12;
    /// <summary>
    /// Caps the compression pointers followed for one name. It is also reused to limit how much
    /// list capacity the question count can preallocate.
    /// </summary>
    private const int MaxCompressionJumps = 16;

    public required DnsHeader Header { get; init; }
    public required IReadOnlyList<DnsQuestion> Questions { get; init; }
    public required IReadOnlyList<DnsResourceRecord> Answers { get; init; }

    public string? PrimaryQuestionName =>
        Questions.Count > 0 ? Questions[0].Name : null;

    /// <summary>
    /// Falls back to A when there are no questions, so callers always get a type.
    /// </summary>
    public DnsRecordType PrimaryQuestionType =>
        Questions.Count > 0 ? Questions[0].Type : DnsRecordType.A;

    /// <summary>
    /// This is null when there are no answers, and otherwise the smallest TTL. For answer TTLs of
    /// 300 and 60, it gives 60.
    /// </summary>
    public uint? MinAnswerTtl =>
        Answers.Count > 0 ? Answers.Min(a => a.Ttl) : null;

    public static ushort GenerateTransactionId()
    {
        // Fills two bytes from the cryptographic random generator and reads them big-endian,
        // giving a value from 0 to 65535.
        Span<byte> randomBytes = stackalloc byte[2];
        RandomNumberGenerator.Fill(randomBytes);
        return BinaryPrimitives.ReadUInt16BigEndian(randomBytes);
    }

    public static bool TryReadTransactionId(ReadOnlySpan<byte> wire, out ushort id)
    {
        // The id is the first two bytes of the message, so anything shorter has none to read.
        if (wire.Length < 2)
        {
            id = 0;
            return false;
        }

        id = BinaryPrimitives.ReadUInt16BigEndian(wire);
        return true;
    }

    public static void WriteTransactionId(Span<byte> wire, ushort id)
    {
        // Buffers shorter than two bytes are left untouched, with no error.
        if (wire.Length >= 2)
            BinaryPrimitives.WriteUInt16BigEndian(wire, id);
    }

    /// <summary>
    /// Builds a header-only response, or one with the first question echoed, carrying the request's
    /// id and the given rcode. It returns an empty array when the request is shorter than the
    /// 12-byte header.
    /// </summary>
    public static byte[] CreateErrorResponse(ReadOnlySpan<byte> requestWire, DnsResponseCode rcode)
    {
        if (requestWire.Length < HeaderSize)
            return [];

        var id = BinaryPrimitives.ReadUInt16BigEndian(requestWire[..2]);
        var requestFlags = BinaryPrimitives.ReadUInt16BigEndian(requestWire[2..4]);
        // Copies the request's recursion-desired bit and sets QR and RA. For a request whose flags
        // are 0x0100 and an rcode of 3, the flags become 0x8000|0x0100|0x0080|3 = 0x8183.
        var rd = (ushort)(requestFlags & 0x0100);
        ushort flags = (ushort)(0x8000 | rd | 0x0080 | ((byte)rcode & 0x0F));
        var qdCount = BinaryPrimitives.ReadUInt16BigEndian(requestWire[4..6]);

        var offset = HeaderSize;
        var includeQuestion = false;

        // Echoes the question only when the first name parses and its 4 bytes of type and class
        // fit. Otherwise the response has no question and QDCOUNT is 0.
        if (qdCount > 0 && TryReadDomainName(requestWire, ref offset, out _) && offset + 4 <= requestWire.Length)
        {
            offset += 4;
            includeQuestion = true;
        }

        // The new array is zero-filled, so ANCOUNT, NSCOUNT and ARCOUNT stay 0.
        var response = new byte[includeQuestion ? offset : HeaderSize];
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(0, 2), id);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(2, 2), flags);
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(4, 2), includeQuestion ? (ushort)1 : (ushort)0);

        if (includeQuestion)
            requestWire[HeaderSize..offset].CopyTo(response.AsSpan(HeaderSize));

        return response;
    }

    /// <summary>
    /// Builds a single-question query (class IN) with a fresh random transaction id.
    /// </summary>
    public static byte[] CreateQuery(string domain, DnsRecordType type, bool recursionDesired = true)
    {
        // The header is zeroed before the id, the flags (only RD when requested) and QDCOUNT = 1
        // are written. The type is then written, followed by class 1 (IN).
        using var stream = new MemoryStream();
        Span<byte> header = stackalloc byte[HeaderSize];
        BinaryPrimitives.WriteUInt16BigEndian(header, GenerateTransactionId());
        BinaryPrimitives.WriteUInt16BigEndian(header[2..], recursionDesired ? (ushort)0x0100 : (ushort)0);
        BinaryPrimitives.WriteUInt16BigEndian(header[4..], 1);
        stream.Write(header);
        WriteDomainName(stream, domain);
        Span<byte> typeAndClass = stackalloc byte[4];
        BinaryPrimitives.WriteUInt16BigEndian(typeAndClass, (ushort)type);
        BinaryPrimitives.WriteUInt16BigEndian(typeAndClass[2..], 1);
        stream.Write(typeAndClass);
        return stream.ToArray();
    }

    /// <summary>
    /// Answers the request's first question with one locally made record: value is the address
    /// text for A/AAAA and the target name for CNAME. Returns an empty array when the request has
    /// no question to echo.
    /// </summary>
    public static byte[] CreateAnswerResponse(ReadOnlySpan<byte> requestWire, DnsRecordType type, string value, uint ttlSeconds)
    {
        // Reuses the echoed header and question; a length of only 12 bytes means no question could
        // be echoed.
        var head = CreateErrorResponse(requestWire, DnsResponseCode.NoError);
        if (head.Length <= HeaderSize)
            return [];

        using var stream = new MemoryStream();
        stream.Write(head);
        byte[] rdata;
        if (type == DnsRecordType.CNAME)
        {
            using var nameStream = new MemoryStream();
            WriteDomainName(nameStream, value);
            rdata = nameStream.ToArray();
        }
        else
        {
            // Any type other than CNAME is treated as address text here. IPAddress.Parse throws on
            // text it cannot read.
            rdata = IPAddress.Parse(value).GetAddressBytes();
        }

        // The owner name is a compression pointer to the echoed question name at offset 12.
        Span<byte> fixedPart = stackalloc byte[12];
        BinaryPrimitives.WriteUInt16BigEndian(fixedPart, 0xC00C);
        BinaryPrimitives.WriteUInt16BigEndian(fixedPart[2..], (ushort)type);
        // The record's class is set to 1 (IN).
        BinaryPrimitives.WriteUInt16BigEndian(fixedPart[4..], 1);
        BinaryPrimitives.WriteUInt32BigEndian(fixedPart[6..], ttlSeconds);
        BinaryPrimitives.WriteUInt16BigEndian(fixedPart[10..], (ushort)rdata.Length);
        stream.Write(fixedPart);
        stream.Write(rdata);

        var response = stream.ToArray();
        // ANCOUNT is patched to 1 only after the record is appended, because the echoed header
        // left it at 0.
        BinaryPrimitives.WriteUInt16BigEndian(response.AsSpan(6, 2), 1);
        return response;
    }

    /// <summary>
    /// Lowers each answer's TTL to at most newTtlSeconds and never raises one. For a cap of 300, a
    /// TTL of 3600 becomes 300 and a TTL of 60 stays 60. Malformed input stops the walk silently,
    /// leaving earlier edits in place.
    /// </summary>
    public static void RewriteAnswerTtls(Span<byte> wire, uint newTtlSeconds)
    {
        if (wire.Length < HeaderSize)
            return;

        // A read-only view is needed because TryReadDomainName takes a ReadOnlySpan, while writes
        // still go through wire.
        ReadOnlySpan<byte> span = wire;
        var qdCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(4, 2));
        var anCount = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(6, 2));
        var offset = HeaderSize;

        for (var q = 0; q < qdCount; q++)
        {
            // Skips each question's name plus its 4 bytes of type and class, to reach the answer
            // section.
            if (!TryReadDomainName(span, ref offset, out _) || offset + 4 > wire.Length)
                return;
            offset += 4;
        }

        for (var i = 0; i < anCount; i++)
        {
            // Each record's name is followed by 10 fixed bytes: type (2), class (2), TTL (4) and
            // RDLENGTH (2).
            if (!TryReadDomainName(span, ref offset, out _) || offset + 10 > wire.Length)
                return;

            var type = (DnsRecordType)BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset, 2));
            var rdLength = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(offset + 8, 2));
            if (offset + 10 + rdLength > wire.Length)
                return;

            // An OPT record's TTL field does not hold a TTL, so it is left as is.
            if (type != DnsRecordType.OPT)
            {
                var ttl = BinaryPrimitives.ReadUInt32BigEndian(span.Slice(offset + 4, 4));
                BinaryPrimitives.WriteUInt32BigEndian(
                    wire.Slice(offset + 4, 4),
                    Math.Min(ttl, newTtlSeconds));
            }

            offset += 10 + rdLength;
        }
    }

    public static bool TryParse(ReadOnlySpan<byte> buffer, out DnsPacket? packet)
    {
        packet = null;

        if (buffer.Length < HeaderSize)
            return false;

        var header = new DnsHeader(
            BinaryPrimitives.ReadUInt16BigEndian(buffer[..2]),
            BinaryPrimitives.ReadUInt16BigEndian(buffer[2..4]),
            BinaryPrimitives.ReadUInt16BigEndian(buffer[4..6]),
            BinaryPrimitives.ReadUInt16BigEndian(buffer[6..8]),
            BinaryPrimitives.ReadUInt16BigEndian(buffer[8..10]),
            BinaryPrimitives.ReadUInt16BigEndian(buffer[10..12]));

        // Rejects a message whose counts are above these limits before any parsing, so counts
        // can't drive long loops.
        if (header.QuestionCount > 64 || header.AnswerCount > 256)
            return false;

        var offset = HeaderSize;
        var questions = new List<DnsQuestion>(Math.Min((int)header.QuestionCount, MaxCompressionJumps));

        for (var i = 0; i < header.QuestionCount; i++)
        {
            if (!TryReadDomainName(buffer, ref offset, out var name) || offset + 4 > buffer.Length)
                return false;

            var type = (DnsRecordType)BinaryPrimitives.ReadUInt16BigEndian(buffer[offset..(offset + 2)]);
            var cls = BinaryPrimitives.ReadUInt16BigEndian(buffer[(offset + 2)..(offset + 4)]);
            offset += 4;
            questions.Add(new DnsQuestion(name, type, cls));
        }

        // The initial capacity is capped at 32, whatever AnswerCount claims.
        var answers = new List<DnsResourceRecord>(Math.Min((int)header.AnswerCount, 32));

        for (var i = 0; i < header.AnswerCount; i++)
        {
            if (!TryReadResourceRecord(buffer, ref offset, out var record))
                return false;

            // A successful TryReadResourceRecord always sets record, so the null-forgiving
            // operator holds.
            answers.Add(record!);
        }

        packet = new DnsPacket
        {
            Header = header,
            Questions = questions,
            Answers = answers
        };

        return true;
    }

    /// <summary>
    /// Reads the owner name, then the 10 fixed bytes, then the data. The offset ends just past the
    /// data, so records can be read one after another.
    /// </summary>
    private static bool TryReadResourceRecord(
        ReadOnlySpan<byte> buffer,
        ref int offset,
        out DnsResourceRecord? record)
    {
        record = null;

        if (!TryReadDomainName(buffer, ref offset, out var name) || offset + 10 > buffer.Length)
            return false;

        var type = (DnsRecordType)BinaryPrimitives.ReadUInt16BigEndian(buffer[offset..(offset + 2)]);
        var cls = BinaryPrimitives.ReadUInt16BigEndian(buffer[(offset + 2)..(offset + 4)]);
        var ttl = BinaryPrimitives.ReadUInt32BigEndian(buffer[(offset + 4)..(offset + 8)]);
        var rdLength = BinaryPrimitives.ReadUInt16BigEndian(buffer[(offset + 8)..(offset + 10)]);
        offset += 10;

        if (offset + rdLength > buffer.Length)
            return false;

        var dataSummary = FormatRData(buffer, type, offset, rdLength);
        offset += rdLength;
        record = new DnsResourceRecord(name, type, cls, ttl, dataSummary);
        return true;
    }

    /// <summary>
    /// The full packet is passed, not just the data, so names inside it can follow compression
    /// pointers to earlier parts of the message. Wrong sizes and unlisted types fall to the default
    /// case, which shows only the byte count.
    /// </summary>
    private static string FormatRData(ReadOnlySpan<byte> packet, DnsRecordType type, int offset, int length)
    {
        var rdata = packet.Slice(offset, length);

        switch (type)
        {
            case DnsRecordType.A when length == 4:
            case DnsRecordType.AAAA when length == 16:
                return new IPAddress(rdata).ToString();

            case DnsRecordType.NS:
            case DnsRecordType.CNAME:
            case DnsRecordType.PTR:
            {
                // A copy of the offset is used so the name read does not move the caller's offset,
                // which already skips by rdLength.
                var domainOffset = offset;
                return TryReadDomainName(packet, ref domainOffset, out var domain)
                    ? domain
                    : $"({length} bytes)";
            }

            case DnsRecordType.MX when length >= 3:
            {
                var preference = BinaryPrimitives.ReadUInt16BigEndian(rdata[..2]);
                var exchangeOffset = offset + 2;
                return TryReadDomainName(packet, ref exchangeOffset, out var exchange)
                    ? $"{preference} {exchange}"
                    : $"({length} bytes)";
            }

            // TXT data is a run of length-prefixed strings joined with spaces. For bytes 03 'a'
            // 'b' 'c' 02 'h' 'i' the result is "abc hi". A segment whose length runs past the data
            // ends the loop, keeping the segments read so far.
            case DnsRecordType.TXT when length >= 1:
            {
                var summaryBuilder = new StringBuilder();
                var cursor = 0;
                while (cursor < rdata.Length)
                {
                    byte segmentLength = rdata[cursor++];
                    if (cursor + segmentLength > rdata.Length)
                        break;

                    if (summaryBuilder.Length > 0)
                        summaryBuilder.Append(' ');

                    summaryBuilder.Append(Encoding.UTF8.GetString(rdata.Slice(cursor, segmentLength)));
                    cursor += segmentLength;
                }

                return summaryBuilder.ToString();
            }

            default:
                return $"({length} bytes)";
        }
    }

    private static void WriteDomainName(Stream stream, string domain)
    {
        var normalized = domain.Trim().TrimEnd('.');
        if (normalized.Length == 0)
        {
            stream.WriteByte(0);
            return;
        }

        foreach (var label in normalized.Split('.'))
        {
            // ASCII encoding turns each non-ASCII character into '?'. A label of 0 or over 63
            // bytes, such as the empty label in "a..b", throws.
            var bytes = Encoding.ASCII.GetBytes(label);
            if (bytes.Length > 63 || bytes.Length == 0)
                throw new ArgumentException($"Invalid DNS label '{label}'.", nameof(domain));

            stream.WriteByte((byte)bytes.Length);
            stream.Write(bytes);
        }

        stream.WriteByte(0);
    }

    /// <summary>
    /// Reads a possibly compressed name and returns it without a trailing dot; the root name gives
    /// "". With no pointer, offset moves past the final zero byte. Otherwise it moves past the
    /// first pointer only: for bytes C0 0C at 40, offset becomes 42 and reading goes on at 12.
    /// </summary>
    internal static bool TryReadDomainName(ReadOnlySpan<byte> buffer, ref int offset, out string name)
    {
        name = string.Empty;

        if (offset < 0 || offset >= buffer.Length)
            return false;

        var labels = new StringBuilder();
        var cursor = offset;
        var jumped = false;
        var jumps = 0;

        while (true)
        {
            if (cursor >= buffer.Length)
                return false;

            var length = buffer[cursor];

            if (length == 0)
            {
                // After a jump, offset already points past the first pointer and must not be moved
                // to the end of the pointed-to name.
                if (!jumped)
                    offset = cursor + 1;

                name = labels.ToString();
                return true;
            }

            if ((length & 0xC0) == 0xC0)
            {
                if (cursor + 1 >= buffer.Length)
                    return false;

                if (++jumps > MaxCompressionJumps)
                    return false;

                var pointer = ((length & 0x3F) << 8) | buffer[cursor + 1];
                // Each pointer must point strictly backward, and below the byte it sits at, so a
                // chain cannot loop. Together with the jump cap, this bounds the work.
                if (pointer < HeaderSize || pointer >= cursor || pointer >= buffer.Length)
                    return false;

                if (!jumped)
                {
                    offset = cursor + 2;
                    jumped = true;
                }

                cursor = pointer;
                continue;
            }

            // Labels whose top two bits are 01 or 10 are not accepted.
            if ((length & 0xC0) != 0)
                return false;

            if (cursor + 1 + length > buffer.Length)
                return false;

            if (labels.Length > 0)
                labels.Append('.');

            // Keeps the text form within 253 characters, counting the dots already added.
            if (labels.Length + length > 253)
                return false;

            labels.Append(Encoding.ASCII.GetString(buffer.Slice(cursor + 1, length)));
            cursor += 1 + length;
        }
    }
}
