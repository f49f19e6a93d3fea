using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using GarleDex.Core.Models;

namespace GarleDex.Network.Bypass;

/// <summary>
/// Parser SNI + record TLS segmenter. Reads the full first ClientHello record.
/// </summary>
public static class TlsClientHelloFragmenter
{
    /// <summary>TLS record header + max record payload of 16 KB.</summary>
    public const int MaxClientHelloRecordBytes = 16 * 1024 + 5;

    public static bool IsTlsClientHelloHeader(ReadOnlySpan<byte> header)
    {
        // This needs at least 6 bytes: content type 0x16 (handshake), version major 3 with minor
        // 0–4, and handshake type 1 (ClientHello) at byte 5.
        return header.Length >= 6
            && header[0] == 0x16
            && header[1] == 0x03
            && header[2] <= 0x04
            && header[5] == 0x01;
    }

    public static bool TryFindSniHostSpan(ReadOnlySpan<byte> clientHelloRecord, out int hostStart, out int hostLength)
    {
        hostStart = 0;
        hostLength = 0;
        if (!IsTlsClientHelloHeader(clientHelloRecord)) return false;

        var recordLength = BinaryPrimitives.ReadUInt16BigEndian(clientHelloRecord.Slice(3, 2));
        // The end is clamped to the bytes actually present, so a truncated record fails the bounds
        // checks instead of reading past the span.
        var end = Math.Min(clientHelloRecord.Length, 5 + recordLength);
        // Offset 9 is the 5-byte record header plus the 4-byte handshake header; 34 is the 2-byte
        // client version plus the 32-byte random.
        var offset = 9;
        if (offset + 34 > end) return false;
        offset += 34;

        if (offset + 1 > end) return false;
        var sessionLen = clientHelloRecord[offset++];
        offset += sessionLen;
        if (offset + 2 > end) return false;
        var cipherLen = BinaryPrimitives.ReadUInt16BigEndian(clientHelloRecord.Slice(offset, 2));
        offset += 2 + cipherLen;
        if (offset + 1 > end) return false;
        var compLen = clientHelloRecord[offset++];
        offset += compLen;
        if (offset + 2 > end) return false;
        var extensionsLen = BinaryPrimitives.ReadUInt16BigEndian(clientHelloRecord.Slice(offset, 2));
        offset += 2;
        var extensionsEnd = Math.Min(end, offset + extensionsLen);

        while (offset + 4 <= extensionsEnd)
        {
            var extType = BinaryPrimitives.ReadUInt16BigEndian(clientHelloRecord.Slice(offset, 2));
            var extLen = BinaryPrimitives.ReadUInt16BigEndian(clientHelloRecord.Slice(offset + 2, 2));
            offset += 4;
            var extEnd = offset + extLen;
            // An extension that overruns the extensions block makes the whole parse fail rather
            // than yield a partial result.
            if (extEnd > extensionsEnd) return false;

            // Extension type 0 is server_name. Only the first non-empty host_name entry (name type
            // 0) is returned.
            if (extType == 0x0000 && offset + 2 <= extEnd)
            {
                var listLen = BinaryPrimitives.ReadUInt16BigEndian(clientHelloRecord.Slice(offset, 2));
                var listPos = offset + 2;
                var listEnd = Math.Min(extEnd, listPos + listLen);
                while (listPos + 3 <= listEnd)
                {
                    var nameType = clientHelloRecord[listPos];
                    var nameLen = BinaryPrimitives.ReadUInt16BigEndian(clientHelloRecord.Slice(listPos + 1, 2));
                    listPos += 3;
                    if (listPos + nameLen > listEnd) return false;
                    if (nameType == 0x00 && nameLen > 0)
                    {
                        // hostStart is relative to the record start, header included; callers
                        // subtract 5 to index the handshake payload.
                        hostStart = listPos;
                        hostLength = nameLen;
                        return true;
                    }

                    listPos += nameLen;
                }
            }

            offset = extEnd;
        }

        return false;
    }

    public static IReadOnlyList<byte[]> BuildFragmentedTlsRecords(
        ReadOnlySpan<byte> clientHelloRecord,
        TlsFragmentationStrategy strategy,
        int fragmentSizeBytes)
    {
        if (!IsTlsClientHelloHeader(clientHelloRecord))
            return [clientHelloRecord.ToArray()];

        var totalRecordLength = BinaryPrimitives.ReadUInt16BigEndian(clientHelloRecord.Slice(3, 2));
        // The length is clamped to the bytes present. Any bytes beyond the declared record are
        // left out of the output.
        var handshakeLength = Math.Min(totalRecordLength, clientHelloRecord.Length - 5);
        if (handshakeLength <= 8)
            return [clientHelloRecord.Slice(0, 5 + handshakeLength).ToArray()];

        var major = clientHelloRecord[1];
        var minor = clientHelloRecord[2];
        var handshake = clientHelloRecord.Slice(5, handshakeLength);

        // Prefer a cut strictly inside the SNI value.
        int? sniSplitIndex = null;
        if (TryFindSniHostSpan(clientHelloRecord.Slice(0, 5 + handshakeLength), out var hs, out var hl)
            && hl >= 2)
        {
            // This is an index into the handshake payload. For example, a host at record offset
            // 120 with length 11 gives 115 + 5 = 120. With hl >= 2 the cut always falls strictly
            // inside the name.
            sniSplitIndex = hs - 5 + Math.Max(1, hl / 2);
        }

        // SniMidpointSplit: two records, split inside the SNI value.
        if (strategy == TlsFragmentationStrategy.SniMidpointSplit && sniSplitIndex is { } mid && mid > 0 && mid < handshakeLength)
        {
            return
            [
                WrapRecord(major, minor, handshake.Slice(0, mid)),
                WrapRecord(major, minor, handshake.Slice(mid, handshake.Length - mid))
            ];
        }

        // The aggressive strategy uses fixed 16-byte records. Otherwise the size is clamped to
        // 8–256.
        var maxFragment = strategy == TlsFragmentationStrategy.AggressiveSmallRecords
            ? 16
            : Math.Clamp(fragmentSizeBytes, 8, 256);

        var records = new List<byte[]>(handshakeLength / maxFragment + 2);
        for (var cursor = 0; cursor < handshakeLength;)
        {
            var take = Math.Min(maxFragment, handshakeLength - cursor);
            // The chunk is shortened only when the split point falls strictly inside it, so a
            // record boundary lands exactly on the SNI split. For example, with size 16 and split
            // 120, cursor 112 takes 8 bytes and the next record starts at 120.
            if (sniSplitIndex is { } splitAt &&
                cursor < splitAt &&
                cursor + take >= splitAt &&
                splitAt - cursor < take)
            {
                take = splitAt - cursor;
            }

            records.Add(WrapRecord(major, minor, handshake.Slice(cursor, take)));
            cursor += take;
        }

        return records;
    }

    /// <summary>HTTP/1 Host header split in the middle of the host name (before any port).</summary>
    public static bool TrySplitHttpHostHeader(ReadOnlySpan<byte> httpRequest, out int splitOffset)
    {
        splitOffset = 0;
        if (httpRequest.Length < 16) return false;

        var headEnd = httpRequest.IndexOf("\r\n\r\n"u8);
        var headerLimit = headEnd >= 0 ? headEnd : httpRequest.Length;
        // The leading '\n' restricts matches to a header at line start, so the request line and
        // names like "x-forwarded-host" never match.
        ReadOnlySpan<byte> needleLower = "\nhost:"u8;
        for (var i = 0; i <= headerLimit - needleLower.Length; i++)
        {
            if (!MatchesAsciiCaseInsensitive(httpRequest.Slice(i, needleLower.Length), needleLower))
                continue;

            var valueStart = i + needleLower.Length;
            while (valueStart < headerLimit && (httpRequest[valueStart] is (byte)' ' or (byte)'\t')) valueStart++;
            var valueEnd = valueStart;
            // The value stops at the first colon, so the port is excluded from the split.
            while (valueEnd < headerLimit &&
                   httpRequest[valueEnd] is not (byte)'\r' and not (byte)'\n' and not (byte)':')
                valueEnd++;

            var hostLen = valueEnd - valueStart;
            // A value shorter than 2 bytes cannot be split inside, so the search continues with
            // later Host headers.
            if (hostLen < 2) continue;

            // This is an absolute offset into the request. For "Host: example.com" the cut falls 5
            // bytes into the 11-byte name.
            splitOffset = valueStart + Math.Max(1, hostLen / 2);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Читает полный первый TLS record ClientHello, чтобы keyshare TLS 1.3 не оказался в отдельной записи.
    /// </summary>
    public static async Task<InitialPayloadReadResult> ReadCompleteFirstPayloadAsync(
        Stream clientStream,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(clientStream);

        using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        // The timeout is clamped to 500–15000 ms.
        cts.CancelAfter(Math.Clamp(timeoutMs, 500, 15_000));

        var buffer = new byte[4096];
        var filled = 0;

        // Reading stops early once the prefix cannot be a ClientHello, so non-TLS traffic such as
        // HTTP is returned without waiting for 6 bytes.
        while (filled < 6)
        {
            int read;
            try
            {
                read = await clientStream.ReadAsync(buffer.AsMemory(filled), cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new InitialPayloadReadResult(buffer[..filled], [], false);
            }
            catch (IOException)
            {
                return new InitialPayloadReadResult(buffer[..filled], [], false);
            }

            if (read == 0)
                return new InitialPayloadReadResult(buffer[..filled], [], false);

            filled += read;
            if (!MightBeTlsRecordHeader(buffer.AsSpan(0, filled)))
                return new InitialPayloadReadResult(buffer[..filled], [], false);
        }

        if (!IsTlsClientHelloHeader(buffer.AsSpan(0, filled)))
            return new InitialPayloadReadResult(buffer[..filled], [], false);

        var recordPayloadLength = BinaryPrimitives.ReadUInt16BigEndian(buffer.AsSpan(3, 2));
        var targetBytes = 5 + recordPayloadLength;
        // A declared length above one 16 KB record is treated as incomplete rather than buffered.
        if (targetBytes > MaxClientHelloRecordBytes)
            return new InitialPayloadReadResult(buffer[..filled], [], false);

        if (targetBytes > buffer.Length)
            Array.Resize(ref buffer, targetBytes);

        while (filled < targetBytes)
        {
            int read;
            try
            {
                // When the 4096-byte buffer exceeds the record size, a read can pull bytes past
                // the record; they come back as trailing bytes.
                read = await clientStream.ReadAsync(
                    buffer.AsMemory(filled, buffer.Length - filled),
                    cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
            {
                return new InitialPayloadReadResult(buffer[..filled], [], false);
            }
            catch (IOException)
            {
                return new InitialPayloadReadResult(buffer[..filled], [], false);
            }

            if (read == 0)
                return new InitialPayloadReadResult(buffer[..filled], [], false);

            filled += read;
        }

        var firstRecord = buffer[..targetBytes];
        var trailing = filled > targetBytes ? buffer[targetBytes..filled] : [];
        return new InitialPayloadReadResult(firstRecord, trailing, true);
    }

    private static bool MightBeTlsRecordHeader(ReadOnlySpan<byte> bytes)
    {
        // Each byte is checked only once it has arrived. Bytes 3–4 are the length and are not
        // checked.
        if (bytes.Length >= 1 && bytes[0] != 0x16) return false;
        if (bytes.Length >= 2 && bytes[1] != 0x03) return false;
        if (bytes.Length >= 3 && bytes[2] > 0x04) return false;
        if (bytes.Length >= 6 && bytes[5] != 0x01) return false;
        return true;
    }

    private static byte[] WrapRecord(byte major, byte minor, ReadOnlySpan<byte> payload)
    {
        var record = new byte[5 + payload.Length];
        record[0] = 0x16;
        record[1] = major;
        record[2] = minor;
        // Payloads come from a record of at most 16 KB, so the length fits in the 16-bit field.
        BinaryPrimitives.WriteUInt16BigEndian(record.AsSpan(3, 2), (ushort)payload.Length);
        payload.CopyTo(record.AsSpan(5));
        return record;
    }

    private static bool MatchesAsciiCaseInsensitive(ReadOnlySpan<byte> slice, ReadOnlySpan<byte> lowerPattern)
    {
        if (slice.Length != lowerPattern.Length) return false;
        for (var i = 0; i < slice.Length; i++)
        {
            var b = slice[i];
            // Only ASCII letters are folded, so the pattern must already be lowercase.
            if (b is >= (byte)'A' and <= (byte)'Z') b += 32;
            if (b != lowerPattern[i]) return false;
        }

        return true;
    }
}

/// <summary>Первый TLS record ClientHello и возможный «хвост» уже прочитанных байтов.</summary>
public sealed record InitialPayloadReadResult(byte[] FirstPayload, byte[] TrailingBytes, bool IsCompleteTlsClientHello);
