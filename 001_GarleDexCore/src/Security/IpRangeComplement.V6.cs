using System.Buffers.Binary;
using System.Net.Sockets;

namespace GarleDex.Core.Security;

public static partial class IpRangeComplement
{
    /// <summary>
    /// The IPv6 counterpart of ComputeIpv4Complement, within start..end: the gaps that the
    /// excluded networks leave, as a comma-separated list of addresses or start-end ranges.
    /// </summary>
    public static string ComputeIpv6Complement(IEnumerable<CidrNetwork> excludedRanges, UInt128 start, UInt128 end)
    {
        ArgumentNullException.ThrowIfNull(excludedRanges);

        var ranges = new List<(UInt128 Start, UInt128 End)>();
        Span<byte> buf = stackalloc byte[16];
        foreach (var range in excludedRanges)
        {
            if (range.AddressFamily != AddressFamily.InterNetworkV6 || range.NetworkAddress is null)
                continue;
            range.NetworkAddress.TryWriteBytes(buf, out _);
            var first = BinaryPrimitives.ReadUInt128BigEndian(buf);
            var hostMask = range.PrefixLength == 0 ? UInt128.MaxValue : (UInt128.One << (128 - range.PrefixLength)) - UInt128.One;
            ranges.Add((first, first | hostMask));
        }

        ranges.Sort(static (a, b) => a.Start != b.Start ? a.Start.CompareTo(b.Start) : a.End.CompareTo(b.End));

        var complement = new List<string>();
        var cursor = start;
        foreach (var (rangeStart, rangeEnd) in ranges)
        {
            if (rangeEnd < cursor)
                continue;
            if (rangeStart > end)
                break;
            if (rangeStart > cursor)
                complement.Add(FormatV6Range(cursor, rangeStart - UInt128.One));
            if (rangeEnd >= end)
                return string.Join(',', complement);
            cursor = rangeEnd + UInt128.One;
        }

        complement.Add(FormatV6Range(cursor, end));
        return string.Join(',', complement);
    }
}
