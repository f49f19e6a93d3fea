using System.Buffers.Binary;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace GarleDex.Core.Security;

public readonly partial record struct CidrNetwork
{
    /// <summary>
    /// Parses "address" or "address/prefix"; host bits are masked off, so "10.1.2.3/8" gives
    /// 10.0.0.0/8. A bare address is a single host.
    /// </summary>
    public static bool TryParse(string? text, out CidrNetwork network, out string? error)
    {
        network = default;
        if (string.IsNullOrWhiteSpace(text))
        {
            error = "Target is empty.";
            return false;
        }

        var trimmed = text.Trim();
        var slash = trimmed.IndexOf('/');
        var addressText = slash < 0 ? trimmed : trimmed[..slash];
        if (!IPAddress.TryParse(addressText, out var address)
            || address.AddressFamily is not (AddressFamily.InterNetwork or AddressFamily.InterNetworkV6))
        {
            error = $"'{addressText}' is not a valid IP address.";
            return false;
        }

        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        var maxPrefix = address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128;
        var prefix = maxPrefix;
        if (slash >= 0 && (!int.TryParse(trimmed[(slash + 1)..], NumberStyles.None, CultureInfo.InvariantCulture, out prefix)
            || prefix > maxPrefix))
        {
            error = $"Prefix length must be a number from 0 to {maxPrefix}.";
            return false;
        }

        network = Create(address, prefix);
        error = null;
        return true;
    }

    /// <summary>
    /// A single-host network (/32 or /128) for the address.
    /// </summary>
    public static CidrNetwork FromAddress(IPAddress address)
    {
        ArgumentNullException.ThrowIfNull(address);
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        return Create(address, address.AddressFamily == AddressFamily.InterNetwork ? 32 : 128);
    }

    /// <summary>
    /// True when the address is of this network's family and inside it; an IPv4-mapped IPv6
    /// address is checked as IPv4.
    /// </summary>
    public bool Contains(IPAddress address)
    {
        if (NetworkAddress is null || address is null)
            return false;
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (address.AddressFamily != AddressFamily)
            return false;
        return AddressFamily == AddressFamily.InterNetwork
            ? (ToUInt32(address) & _v4Mask) == _v4Address
            : (ToUInt128(address) & _v6Mask) == _v6Address;
    }

    /// <summary>
    /// Loopback, unspecified, private (RFC 1918), CGNAT, link-local, unique-local and multicast
    /// addresses count as LAN or local.
    /// </summary>
    public static bool IsLanOrLocal(IPAddress address)
    {
        if (address.IsIPv4MappedToIPv6)
            address = address.MapToIPv4();
        if (IPAddress.IsLoopback(address) || address.Equals(IPAddress.Any) || address.Equals(IPAddress.IPv6Any))
            return true;
        if (address.AddressFamily == AddressFamily.InterNetworkV6)
            return address.IsIPv6LinkLocal || address.IsIPv6SiteLocal || address.IsIPv6UniqueLocal || address.IsIPv6Multicast;
        var b = address.GetAddressBytes();
        return b[0] == 10
            || (b[0] == 172 && b[1] >= 16 && b[1] <= 31)
            || (b[0] == 192 && b[1] == 168)
            || (b[0] == 169 && b[1] == 254)
            || (b[0] == 100 && b[1] >= 64 && b[1] <= 127)
            || b[0] >= 224;
    }

    private static CidrNetwork Create(IPAddress address, int prefix)
    {
        if (address.AddressFamily == AddressFamily.InterNetwork)
        {
            var mask = prefix == 0 ? 0u : uint.MaxValue << (32 - prefix);
            var value = ToUInt32(address) & mask;
            Span<byte> buf = stackalloc byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(buf, value);
            return new CidrNetwork(new IPAddress(buf), prefix, value, mask, default, default);
        }

        var mask6 = prefix == 0 ? UInt128.Zero : UInt128.MaxValue << (128 - prefix);
        var value6 = ToUInt128(address) & mask6;
        Span<byte> buf6 = stackalloc byte[16];
        BinaryPrimitives.WriteUInt128BigEndian(buf6, value6);
        return new CidrNetwork(new IPAddress(buf6), prefix, 0, 0, value6, mask6);
    }

    private static uint ToUInt32(IPAddress address)
    {
        Span<byte> buf = stackalloc byte[4];
        address.TryWriteBytes(buf, out _);
        return BinaryPrimitives.ReadUInt32BigEndian(buf);
    }

    private static UInt128 ToUInt128(IPAddress address)
    {
        Span<byte> buf = stackalloc byte[16];
        address.TryWriteBytes(buf, out _);
        return BinaryPrimitives.ReadUInt128BigEndian(buf);
    }
}
