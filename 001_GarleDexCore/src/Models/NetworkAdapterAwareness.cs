/*
 * Models network adapters as immutable records. Each adapter gets a coarse kind, its identity,
 * status, link speed and address lists, plus derived checks for being up, having a usable gateway
 * and having a global IPv6 address. A snapshot bundles all adapters with an optional primary one,
 * a connectivity value and the capture time. The derived checks are recomputed from the stored
 * lists on each access.
 */
using System.Net.NetworkInformation;

namespace GarleDex.Core.Models;

/// <summary>
/// Classified kind of a network adapter.
/// </summary>
public enum AdapterKind
{
    Ethernet,
    Wifi,
    Cellular,
    VirtualPrivate,
    Loopback,
    Other
}

/// <summary>
/// Describes a single network adapter.
/// </summary>
public sealed record NetworkAdapterInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required string Description { get; init; }
    public required AdapterKind Kind { get; init; }
    public required OperationalStatus Status { get; init; }

    /// <summary>Link speed in bits per second, or -1 if unknown.</summary>
    public long SpeedBitsPerSecond { get; init; } = -1;

    /// <summary>
    /// Address lists default to a shared empty array, so an adapter built without them reports no
    /// gateways and no global IPv6 instead of failing on null.
    /// </summary>
    public IReadOnlyList<System.Net.IPAddress> IPv4Addresses { get; init; } = Array.Empty<System.Net.IPAddress>();
    public IReadOnlyList<System.Net.IPAddress> IPv6Addresses { get; init; } = Array.Empty<System.Net.IPAddress>();
    public IReadOnlyList<System.Net.IPAddress> Gateways { get; init; } = Array.Empty<System.Net.IPAddress>();
    public IReadOnlyList<System.Net.IPAddress> DnsServers { get; init; } = Array.Empty<System.Net.IPAddress>();

    public bool IsUp => Status == OperationalStatus.Up;
    public bool HasIPv4Gateway => Gateways.Any(g => g.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork && !g.Equals(System.Net.IPAddress.Any));
    public bool HasIPv6Gateway => Gateways.Any(g => g.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6 && !g.Equals(System.Net.IPAddress.IPv6Any));
    /// <summary>
    /// An address counts only if it is not link-local, site-local or loopback: fe80::1 and ::1 are
    /// excluded, while 2001:db8::1 counts.
    /// </summary>
    public bool HasGlobalIPv6 => IPv6Addresses.Any(a => !a.IsIPv6LinkLocal && !a.IsIPv6SiteLocal && !System.Net.IPAddress.IsLoopback(a));
}

/// <summary>
/// Snapshot of all network adapters with primary selection.
/// </summary>
public sealed record NetworkSnapshot(
    IReadOnlyList<NetworkAdapterInfo> Adapters,
    NetworkAdapterInfo? PrimaryAdapter,
    LocalConnectivity Connectivity,
    DateTimeOffset CapturedAt);
