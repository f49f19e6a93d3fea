using System;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace GarleDex.Core.Security;

/// <summary>
/// Represents an IPv4 or IPv6 network in CIDR notation.
/// </summary>
public readonly partial record struct CidrNetwork
{
    private readonly uint _v4Address;
    private readonly uint _v4Mask;
    private readonly UInt128 _v6Address;
    private readonly UInt128 _v6Mask;

    /// <summary>
    /// Only one family's address and mask fields are used, according to the family of
    /// networkAddress.
    /// </summary>
    private CidrNetwork(IPAddress networkAddress, int prefixLength, uint v4Address, uint v4Mask, UInt128 v6Address, UInt128 v6Mask)
    {
        NetworkAddress = networkAddress;
        PrefixLength = prefixLength;
        _v4Address = v4Address;
        _v4Mask = v4Mask;
        _v6Address = v6Address;
        _v6Mask = v6Mask;
    }

    /// <summary>
    /// Gets the normalized network address (with host bits masked).
    /// </summary>
    public IPAddress NetworkAddress { get; }

    /// <summary>
    /// Gets the validated prefix length (0-32 for IPv4, 0-128 for IPv6).
    /// </summary>
    public int PrefixLength { get; }

    /// <summary>
    /// Gets the address family of this network.
    /// </summary>
    public AddressFamily AddressFamily =>
        NetworkAddress?.AddressFamily ?? AddressFamily.Unspecified;

    /// <summary>
    /// Gets a value indicating whether this network represents a single host (/32 or /128).
    /// </summary>
    public bool IsSingleHost =>
        (AddressFamily == AddressFamily.InterNetwork && PrefixLength == 32) ||
        (AddressFamily == AddressFamily.InterNetworkV6 && PrefixLength == 128);

    /// <summary>
    /// Gets the canonical text representation of this network.
    /// Single-host networks return just the IP address; ranges return "IP/prefix".
    /// </summary>
    public string CanonicalText
    {
        get
        {
            if (NetworkAddress == null)
                return string.Empty;

            if (IsSingleHost)
            {
                return NetworkAddress.ToString();
            }

            return string.Create(CultureInfo.InvariantCulture, $"{NetworkAddress}/{PrefixLength}");
        }
    }

    /// <summary>
    /// Gets the network expression to render into generated firewall rules.
    /// </summary>
    public string FirewallRemoteAddress => CanonicalText;

    /// <summary>
    /// Checks whether this network overlaps with another network.
    /// Cross-family is never an overlap.
    /// </summary>
    /// <param name="other">The network to check against.</param>
    /// <returns>True if the networks overlap; otherwise false.</returns>
    public bool Overlaps(CidrNetwork other)
    {
        if (NetworkAddress == null || other.NetworkAddress == null ||
            AddressFamily != other.AddressFamily)
        {
            return false;
        }

        // Check if one network contains the other's network address
        // (Since networks don't partially overlap, checking containment of one address is sufficient)
        if (PrefixLength <= other.PrefixLength)
        {
            return Contains(other.NetworkAddress);
        }
        else
        {
            return other.Contains(NetworkAddress);
        }
    }

    /// <summary>
    /// Checks whether a candidate is empty, the "*" wildcard, or a single LAN/local address.
    /// </summary>
    /// <param name="ipText">Candidate text.</param>
    /// <returns>True if the candidate is empty, "*", or a LAN/local address; otherwise false.</returns>
    public static bool IsLanOrLocalString(string ipText)
    {
        // Blank and "*" count as local, so they are treated the same as a LAN address.
        if (string.IsNullOrWhiteSpace(ipText) || ipText == "*")
        {
            return true;
        }

        // Only a single address is matched; CIDR text fails to parse and returns false.
        if (IPAddress.TryParse(ipText.Trim(), out var address))
        {
            return IsLanOrLocal(address);
        }

        return false;
    }

    public override string ToString() => CanonicalText;
}
