using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace GarleDex.Core.Security;

/// <summary>
/// Computes complement IP ranges for DNS Leak Firewall and Emergency Lockdown rules.
/// </summary>
public static partial class IpRangeComplement
{
    /// <summary>
    /// 2^32 - 1, the highest IPv4 value; ulong arithmetic leaves room for End + 1 without wrapping.
    /// </summary>
    private const ulong MaxIpv4 = 4294967295UL;
    private static readonly UInt128 GlobalUnicastV6Start = ParseV6UInt128("2000::");
    private static readonly UInt128 GlobalUnicastV6End = ParseV6UInt128("3fff:ffff:ffff:ffff:ffff:ffff:ffff:ffff");

    /// <summary>
    /// Builds IPv4 blocked ranges for DNS Leak prevention given authorized resolver IPs.
    /// </summary>
    public static string BuildDnsLeakBlockRangesV4(IEnumerable<string>? allowedResolverIps)
    {
        var excluded = new List<CidrNetwork>();
        AddDefaultsV4(excluded);

        if (allowedResolverIps is not null)
        {
            foreach (var ip in allowedResolverIps)
            {
                if (CidrNetwork.TryParse(ip, out var net, out _) &&
                    net.AddressFamily == AddressFamily.InterNetwork)
                {
                    excluded.Add(net);
                }
            }
        }

        return ComputeIpv4Complement(excluded);
    }

    /// <summary>
    /// Builds IPv6 blocked ranges for DNS Leak prevention given authorized resolver IPs.
    /// </summary>
    public static string BuildDnsLeakBlockRangesV6(IEnumerable<string>? allowedResolverIps)
    {
        // No IPv4-style defaults are added because the IPv6 complement only spans 2000::/3, which
        // already leaves out loopback, link-local and multicast.
        var excluded = new List<CidrNetwork>();

        if (allowedResolverIps is not null)
        {
            foreach (var ip in allowedResolverIps)
            {
                if (CidrNetwork.TryParse(ip, out var net, out _) &&
                    net.AddressFamily == AddressFamily.InterNetworkV6)
                {
                    excluded.Add(net);
                }
            }
        }

        // Exclusions outside 2000::/3 are passed along; this method does not trim them to that
        // span.
        return ComputeIpv6Complement(excluded, GlobalUnicastV6Start, GlobalUnicastV6End);
    }

    /// <summary>
    /// Builds IPv4 block ranges for Emergency Lockdown, blocking public traffic but keeping LAN gateways reachable.
    /// </summary>
    public static string BuildLockdownBlockRangesV4()
    {
        var excluded = new List<CidrNetwork>();
        AddDefaultsV4(excluded);

        // Keep RFC 1918 LAN ranges open to access local gateways and printers
        foreach (var lan in new[] { "10.0.0.0/8", "172.16.0.0/12", "192.168.0.0/16" })
        {
            if (CidrNetwork.TryParse(lan, out var net, out _))
                excluded.Add(net);
        }

        return ComputeIpv4Complement(excluded);
    }

    /// <summary>
    /// Builds IPv6 block range for Emergency Lockdown, blocking the global unicast space.
    /// </summary>
    public static string BuildLockdownBlockRangesV6()
    {
        // Simple, highly compatible IPv6 global unicast range block
        return $"{ToIpv6(GlobalUnicastV6Start)}-{ToIpv6(GlobalUnicastV6End)}";
    }

    /// <summary>
    /// Calculates the mathematical complement (inverse) of a collection of IPv4 CIDR ranges within 0.0.0.0 to 255.255.255.255.
    /// </summary>
    public static string ComputeIpv4Complement(IEnumerable<CidrNetwork> excludedRanges)
    {
        ArgumentNullException.ThrowIfNull(excludedRanges);

        var ranges = new List<(ulong Start, ulong End)>();
        Span<byte> buf = stackalloc byte[4];

        foreach (var range in excludedRanges)
        {
            if (range.AddressFamily != AddressFamily.InterNetwork || range.NetworkAddress is null)
                continue;

            range.NetworkAddress.TryWriteBytes(buf, out _);
            var start = BinaryPrimitives.ReadUInt32BigEndian(buf);
            var prefix = range.PrefixLength;
            // A shift of 32 is avoided for /0, which would not give an empty mask; /0 maps to mask
            // 0, giving the whole space.
            var mask = prefix == 0 ? 0UL : (MaxIpv4 << (32 - prefix) & MaxIpv4);
            var end = start | (~mask & MaxIpv4);
            ranges.Add((start, end));
        }

        // With no usable IPv4 ranges to exclude, the entire address space is blocked.
        if (ranges.Count == 0)
            return $"0.0.0.0-255.255.255.255";

        // Sort by start address
        ranges.Sort(static (a, b) => a.Start != b.Start
            ? a.Start.CompareTo(b.Start)
            : a.End.CompareTo(b.End));

        // Merge overlapping/adjacent ranges
        var merged = new List<(ulong Start, ulong End)>(ranges.Count);
        foreach (var current in ranges)
        {
            if (merged.Count == 0)
            {
                merged.Add(current);
                continue;
            }

            var last = merged[^1];
            // Ranges that touch are merged as well, e.g. ending at .255 and starting at the next
            // .0; the guard keeps End + 1 from passing MaxIpv4.
            if (current.Start <= (last.End == MaxIpv4 ? MaxIpv4 : last.End + 1))
            {
                merged[^1] = (last.Start, Math.Max(last.End, current.End));
            }
            else
            {
                merged.Add(current);
            }
        }

        // Calculate complement gaps
        var complement = new List<string>(merged.Count + 1);
        ulong cursor = 0;
        bool reachedEnd = false;

        foreach (var (start, end) in merged)
        {
            if (start > cursor)
            {
                // Gaps are written as inclusive ranges that end one below the next excluded start.
                complement.Add(FormatV4Range(cursor, start - 1));
            }

            if (end >= MaxIpv4)
            {
                reachedEnd = true;
                break;
            }
            cursor = end + 1;
        }

        if (!reachedEnd && cursor <= MaxIpv4)
        {
            complement.Add(FormatV4Range(cursor, MaxIpv4));
        }

        // The result is a comma-separated list of single addresses or start-end ranges, and it is
        // empty when the exclusions cover everything.
        return string.Join(',', complement);
    }

    private static void AddDefaultsV4(List<CidrNetwork> excluded)
    {
        // Exclude essential/system default ranges from complement block to avoid system DoS
        foreach (var cidr in new[] { "0.0.0.0/8", "127.0.0.0/8", "169.254.0.0/16", "224.0.0.0/3" })
        {
            if (CidrNetwork.TryParse(cidr, out var net, out _))
                excluded.Add(net);
        }
    }

    private static string FormatV4Range(ulong start, ulong end)
    {
        return start == end
            ? ToIpv4(start).ToString()
            : $"{ToIpv4(start)}-{ToIpv4(end)}";
    }

    private static string FormatV6Range(UInt128 start, UInt128 end)
    {
        return start == end
            ? ToIpv6(start).ToString()
            : $"{ToIpv6(start)}-{ToIpv6(end)}";
    }

    private static IPAddress ToIpv4(ulong value)
    {
        Span<byte> buf = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(buf, (uint)value);
        return new IPAddress(buf);
    }

    private static IPAddress ToIpv6(UInt128 value)
    {
        Span<byte> buf = stackalloc byte[16];
        BinaryPrimitives.WriteUInt128BigEndian(buf, value);
        return new IPAddress(buf);
    }

    private static UInt128 ParseV6UInt128(string ipText)
    {
        var ip = IPAddress.Parse(ipText);
        Span<byte> buf = stackalloc byte[16];
        ip.TryWriteBytes(buf, out _);
        return BinaryPrimitives.ReadUInt128BigEndian(buf);
    }
}
