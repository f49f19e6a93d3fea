/*
 * Builds a point-in-time picture of the machine's network adapters, picks a primary adapter and a
 * coarse connectivity level, and relays operating-system network change notifications to
 * subscribers. GetSnapshot enumerates interfaces, maps each through Map and Classify, and asks the
 * OS which local address it would use to reach two fixed remote endpoints, one IPv4 and one IPv6.
 * It then hands these results to SelectPrimary and ClassifyConnectivity. The result is cached for
 * 2.5 seconds and cleared whenever an OS change event arrives. OS events are subscribed only while
 * NetworkChanged has a handler, and a one-shot timer collapses a burst of them into one raise 750
 * ms after the last.
 */
using Microsoft.Extensions.Logging;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.Network.Monitoring;

public sealed class NetworkInfoService : INetworkInfoService, IDisposable
{
    /// <summary>
    /// The cache age is the difference between Environment.TickCount64 values in milliseconds. A
    /// snapshot built at tick 10000 is reused through tick 12499 and rebuilt from tick 12500.
    /// </summary>
    private const long SnapshotCacheTtlMs = 2500;

    private static readonly TimeSpan DebounceDelay = TimeSpan.FromMilliseconds(750);

    /// <summary>
    /// These endpoints are only used as connect targets for UDP sockets. Connecting a datagram
    /// socket sends no packet; it only makes the OS choose a route and a local source address.
    /// </summary>
    private static readonly IPEndPoint RouteProbeV4 = new(IPAddress.Parse("1.1.1.1"), 53);
    private static readonly IPEndPoint RouteProbeV6 = new(IPAddress.Parse("2606:4700:4700::1111"), 53);

    private readonly ILogger<NetworkInfoService> _logger;
    /// <summary>
    /// The timer is created stopped. Each OS change resets it to a single 750 ms due time, so
    /// events arriving within that window push the raise back. The callback runs on a thread-pool
    /// thread.
    /// </summary>
    private readonly Timer _debounce;
    private readonly object _sync = new();
    /// <summary>
    /// Whether this delegate is null decides whether the OS events are hooked.
    /// </summary>
    private EventHandler? _networkChanged;
    private bool _hooked;
    private NetworkSnapshot? _cachedSnapshot;
    private long _cachedSnapshotTick;

    public NetworkInfoService(ILogger<NetworkInfoService> logger)
    {
        _logger = logger;
        _debounce = new Timer(_ => _networkChanged?.Invoke(this, EventArgs.Empty), null,
            Timeout.Infinite, Timeout.Infinite);
    }

    public event EventHandler? NetworkChanged
    {
        add
        {
            lock (_sync)
            {
                _networkChanged += value;
                // The OS handlers are attached only on the transition to a first subscriber.
                // _hooked keeps later subscriptions from attaching them twice, which would double
                // every notification.
                if (!_hooked && _networkChanged is not null)
                {
                    NetworkChange.NetworkAddressChanged += OnOsNetworkChanged;
                    NetworkChange.NetworkAvailabilityChanged += OnOsAvailabilityChanged;
                    _hooked = true;
                }
            }
        }
        remove
        {
            lock (_sync)
            {
                _networkChanged -= value;
                // Detaches from the OS once the last handler is gone. Removing a handler that was
                // never added leaves the delegate and the hook unchanged.
                if (_hooked && _networkChanged is null)
                    Unhook();
            }
        }
    }

    public NetworkSnapshot GetSnapshot()
    {
        var cached = Volatile.Read(ref _cachedSnapshot);
        // The tick is written before the snapshot, so a reader that sees the new snapshot also
        // sees its matching tick.
        if (cached is not null && Environment.TickCount64 - Volatile.Read(ref _cachedSnapshotTick) < SnapshotCacheTtlMs)
            return cached;

        var adapters = new List<NetworkAdapterInfo>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Loopback and system tunnel interfaces are excluded here, so they never count toward
            // the primary choice or the connectivity level.
            if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback
                || IsSystemPseudoTunnel(nic))
                continue;
            try
            {
                adapters.Add(Map(nic));
            }
            catch (NetworkInformationException ex)
            {
                // An adapter whose properties cannot be read is left out instead of failing the
                // whole snapshot.
                _logger.LogDebug(ex, "Skipping adapter {Name}", nic.Name);
            }
        }

        // A probe yields null when its address family has no usable route. Nulls are dropped, and
        // the IPv4 result, if present, is tried first.
        IPAddress?[] probes = { ProbeRouteSource(RouteProbeV4), ProbeRouteSource(RouteProbeV6) };
        var primary = SelectPrimary(adapters, probes.Where(a => a is not null).Cast<IPAddress>().ToList());
        var snapshot = new NetworkSnapshot(adapters, primary, ClassifyConnectivity(adapters), DateTimeOffset.Now);

        Volatile.Write(ref _cachedSnapshotTick, Environment.TickCount64);
        Volatile.Write(ref _cachedSnapshot, snapshot);
        return snapshot;
    }

    internal static bool IsSystemPseudoTunnel(NetworkInterface nic)
    {
        if (nic.NetworkInterfaceType != NetworkInterfaceType.Tunnel)
            return false;
        var d = nic.Description ?? string.Empty;
        var n = nic.Name ?? string.Empty;
        // Only Tunnel-type interfaces can reach these case-insensitive substring checks on
        // description and name.
        return d.Contains("Teredo", StringComparison.OrdinalIgnoreCase)
               || d.Contains("isatap", StringComparison.OrdinalIgnoreCase)
               || d.Contains("6to4", StringComparison.OrdinalIgnoreCase)
               || d.Contains("IPHTTPS", StringComparison.OrdinalIgnoreCase)
               || d.Contains("Pseudo-Interface", StringComparison.OrdinalIgnoreCase)
               || n.Contains("Teredo", StringComparison.OrdinalIgnoreCase)
               || n.Contains("isatap", StringComparison.OrdinalIgnoreCase);
    }

    internal static NetworkAdapterInfo? SelectPrimary(IReadOnlyList<NetworkAdapterInfo> adapters,
        IReadOnlyList<IPAddress> routedSources)
    {
        // The first preference is the up adapter that owns the source address the OS chose for a
        // probe.
        foreach (var source in routedSources)
        {
            var match = adapters.FirstOrDefault(a =>
                a.IsUp && a.IPv4Addresses.Concat(a.IPv6Addresses).Contains(source));
            if (match is not null)
                return match;
        }

        // The fallback ranks up adapters in three steps: first those with any gateway (true sorts
        // first when descending), then non-VPN before VPN, then the highest speed. An unknown
        // speed of -1 sorts last. For example, an up Wi-Fi adapter with a gateway at 300 Mbps
        // beats a gateway-less Ethernet adapter at 1 Gbps. Returns null when no adapter is up.
        return adapters.Where(a => a.IsUp).OrderByDescending(a => a.HasIPv4Gateway || a.HasIPv6Gateway)
            .ThenBy(a => a.Kind == AdapterKind.VirtualPrivate)
            .ThenByDescending(a => a.SpeedBitsPerSecond)
            .FirstOrDefault();
    }

    internal static LocalConnectivity ClassifyConnectivity(IReadOnlyList<NetworkAdapterInfo> adapters)
    {
        var up = adapters.Where(a => a.IsUp).ToList();
        if (up.Count == 0) return LocalConnectivity.Offline;
        // Up adapters without any gateway give LocalOnly, while a single up adapter with an IPv4
        // or IPv6 gateway is enough for GatewayAvailable.
        if (!up.Any(a => a.HasIPv4Gateway || a.HasIPv6Gateway)) return LocalConnectivity.LocalOnly;
        return LocalConnectivity.GatewayAvailable;
    }

    internal static AdapterKind Classify(NetworkInterfaceType type, string description)
    {
        // Description matches win over the interface type. An Ethernet-type adapter described as a
        // Hyper-V virtual adapter is classed VirtualPrivate.
        if (description.Contains("Virtual", StringComparison.OrdinalIgnoreCase)
            || description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)
            || description.Contains("VMware", StringComparison.OrdinalIgnoreCase)
            || description.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase)
            || description.Contains("TAP-", StringComparison.OrdinalIgnoreCase)
            || description.Contains("WireGuard", StringComparison.OrdinalIgnoreCase))
            return AdapterKind.VirtualPrivate;

        return type switch
        {
            NetworkInterfaceType.Tunnel => AdapterKind.VirtualPrivate,
            NetworkInterfaceType.Ethernet or NetworkInterfaceType.Ethernet3Megabit
                or NetworkInterfaceType.FastEthernetT or NetworkInterfaceType.FastEthernetFx
                or NetworkInterfaceType.GigabitEthernet => AdapterKind.Ethernet,
            NetworkInterfaceType.Wireless80211 => AdapterKind.Wifi,
            NetworkInterfaceType.Wman or NetworkInterfaceType.Wwanpp or NetworkInterfaceType.Wwanpp2 => AdapterKind.Cellular,
            _ => AdapterKind.Other
        };
    }

    private static NetworkAdapterInfo Map(NetworkInterface nic)
    {
        var props = nic.GetIPProperties();
        var unicast = props.UnicastAddresses.Select(u => u.Address).ToList();

        long speed;
        // A speed of -1 marks a platform that cannot report it.
        try { speed = nic.Speed; }
        catch (PlatformNotSupportedException) { speed = -1; }

        return new NetworkAdapterInfo
        {
            Id = nic.Id,
            Name = nic.Name,
            Description = nic.Description,
            Kind = Classify(nic.NetworkInterfaceType, nic.Description),
            Status = nic.OperationalStatus,
            SpeedBitsPerSecond = speed,
            IPv4Addresses = unicast.Where(a => a.AddressFamily == AddressFamily.InterNetwork).ToList(),
            IPv6Addresses = unicast.Where(a => a.AddressFamily == AddressFamily.InterNetworkV6).ToList(),
            Gateways = props.GatewayAddresses.Select(g => g.Address).ToList(),
            DnsServers = props.DnsAddresses.ToList()
        };
    }

    private static IPAddress? ProbeRouteSource(IPEndPoint target)
    {
        try
        {
            // The socket is disposed on every path. A SocketException, such as an unreachable
            // network or an unsupported family, turns into null.
            using var socket = new Socket(target.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect(target);
            return (socket.LocalEndPoint as IPEndPoint)?.Address;
        }
        catch (SocketException)
        {
            return null;
        }
    }

    private void OnOsNetworkChanged(object? sender, EventArgs e)
    {
        // The cache is cleared at once, so a GetSnapshot call made before the debounced event
        // fires still rebuilds. ObjectDisposedException covers events that arrive after Dispose.
        Volatile.Write(ref _cachedSnapshot, null);
        try { _debounce.Change(DebounceDelay, Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { }
    }

    private void OnOsAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        Volatile.Write(ref _cachedSnapshot, null);
        try { _debounce.Change(DebounceDelay, Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Both callers hold _sync, which keeps _hooked consistent with the actual OS subscriptions.
    /// </summary>
    private void Unhook()
    {
        NetworkChange.NetworkAddressChanged -= OnOsNetworkChanged;
        NetworkChange.NetworkAvailabilityChanged -= OnOsAvailabilityChanged;
        _hooked = false;
    }

    public void Dispose()
    {
        lock (_sync)
        {
            if (_hooked)
                Unhook();
            // Dropping all subscribers means a timer callback that reads the field after this
            // point raises nothing.
            _networkChanged = null;
        }
        _debounce.Dispose();
    }
}
