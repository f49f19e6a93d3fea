/*
 * Frames JSON messages on a stream for IPC. Each message is a 4-byte little-endian length header
 * followed by UTF-8 JSON serialized with the shared settings options, so writer and reader must
 * agree on header size, byte order and options. A peer that closes before any header byte makes
 * the reader return default. A truncated header, a non-positive or oversized length, malformed
 * JSON, or a null payload all throw instead.
 */
using System.Buffers;
using System.Buffers.Binary;
using System.Text.Json;
using GarleDex.Core.Configuration;

namespace GarleDex.Core.Ipc;

public static class IpcFraming
{
    private const int MaxMessageBytes = IpcConstants.MaxMessageBytes;
    private const int HeaderLengthBytes = 4;

    public static async Task WriteMessageAsync<T>(Stream stream, T value, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(value, SettingsJson.Options);
        // An empty payload is refused here because the reader treats a length of zero as invalid
        // and would reject the frame.
        if (payload.Length == 0 || payload.Length > MaxMessageBytes)
        {
            throw new InvalidDataException($"IPC frame size {payload.Length} is out of bounds.");
        }

        byte[] header = new byte[HeaderLengthBytes];
        BinaryPrimitives.WriteInt32LittleEndian(header, payload.Length);
        // Header goes first so the reader knows how many payload bytes follow; the flush after
        // both writes pushes the whole frame out before the call returns.
        await stream.WriteAsync(header, cancellationToken).ConfigureAwait(false);
        await stream.WriteAsync(payload, cancellationToken).ConfigureAwait(false);
        await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Reads one JSON payload. Returns <c>default</c> if the peer closed before a frame header was received.
    /// </summary>
    public static Task<T?> ReadMessageAsync<T>(Stream stream, CancellationToken cancellationToken = default) =>
        ReadMessageAsync<T>(stream, MaxMessageBytes, cancellationToken);

    public static async Task<T?> ReadMessageAsync<T>(Stream stream, int maxMessageBytes, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(stream);

        byte[] header = new byte[HeaderLengthBytes];
        int headerRead = await ReadExactlyOrEofAsync(stream, header, cancellationToken).ConfigureAwait(false);
        if (headerRead == 0)
        {
            return default;
        }

        if (headerRead < HeaderLengthBytes)
        {
            throw new EndOfStreamException("Truncated IPC frame header.");
        }

        // The caller's cap is clamped to the range 1 to MaxMessageBytes. For example, passing 0
        // gives a cap of 1, and a larger value can never raise the limit past the global maximum.
        int cap = Math.Clamp(maxMessageBytes, 1, MaxMessageBytes);
        int length = BinaryPrimitives.ReadInt32LittleEndian(header);
        if (length <= 0 || length > cap)
        {
            throw new InvalidDataException($"Invalid IPC frame length {length}.");
        }

        // The rented buffer may be longer than length, so reading and parsing use only its first
        // length bytes. It is returned in finally even when reading or parsing throws.
        byte[] payload = ArrayPool<byte>.Shared.Rent(length);
        try
        {
            // ReadExactlyAsync throws EndOfStreamException if the stream ends partway through the
            // payload.
            await stream.ReadExactlyAsync(payload.AsMemory(0, length), cancellationToken).ConfigureAwait(false);
            try
            {
                T? result = JsonSerializer.Deserialize<T>(payload.AsSpan(0, length), SettingsJson.Options);
                if (result is null)
                {
                    throw new InvalidDataException("IPC frame deserialized to null.");
                }

                return result;
            }
            catch (JsonException ex)
            {
                // JSON errors are wrapped so malformed content surfaces as InvalidDataException,
                // the same type used for bad lengths and null results.
                throw new InvalidDataException("Malformed IPC frame JSON payload.", ex);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(payload);
        }
    }

    /// <summary>
    /// Unlike ReadExactlyAsync, this returns the count read so far at end of stream instead of
    /// throwing. The caller can then tell a clean close (0 bytes) from a partial header (1 to 3
    /// bytes).
    /// </summary>
    private static async Task<int> ReadExactlyOrEofAsync(Stream stream, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        int total = 0;
        while (total < buffer.Length)
        {
            int read = await stream
                .ReadAsync(buffer[total..], cancellationToken)
                .ConfigureAwait(false);
            if (read == 0)
            {
                return total;
            }

            total += read;
        }

        return total;
    }
}
