using System.Buffers.Binary;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.Network.Monitoring;

/// <summary>
/// Reads the TCP and UDP tables with the owning process of each socket (iphlpapi on Windows).
/// Off Windows the platform gives the tables without owners, so ProcessId is 0 there.
/// UDP sockets have no remote end and show "*" : 0.
/// </summary>
public sealed class WindowsConnectionTableReader : IConnectionMonitorService
{
    private const int AfInet = 2;
    private const int AfInet6 = 23;
    private const int TcpTableOwnerPidAll = 5;
    private const int UdpTableOwnerPid = 1;
    private const string Wildcard = "*";

    private static readonly string[] TcpStates =
        ["Unknown", "Closed", "Listen", "SynSent", "SynReceived", "Established", "FinWait1", "FinWait2", "CloseWait", "Closing", "LastAck", "TimeWait", "DeleteTcb"];

    public IReadOnlyList<RawSocketConnection> CaptureSnapshot()
    {
        if (!OperatingSystem.IsWindows())
            return CaptureWithoutOwners();

        var processes = new Dictionary<int, (string Name, string? Path)>();
        var list = new List<RawSocketConnection>();
        ReadTable(AfInet, tcp: true, list, processes);
        ReadTable(AfInet6, tcp: true, list, processes);
        ReadTable(AfInet, tcp: false, list, processes);
        ReadTable(AfInet6, tcp: false, list, processes);
        return list;
    }

    private static List<RawSocketConnection> CaptureWithoutOwners()
    {
        var props = IPGlobalProperties.GetIPGlobalProperties();
        var list = new List<RawSocketConnection>();
        try
        {
            foreach (var c in props.GetActiveTcpConnections())
                list.Add(new RawSocketConnection(Family(c.LocalEndPoint, ConnectionProtocol.Tcp4, ConnectionProtocol.Tcp6),
                    c.LocalEndPoint.Address.ToString(), c.LocalEndPoint.Port, c.RemoteEndPoint.Address.ToString(), c.RemoteEndPoint.Port,
                    c.State.ToString(), 0, string.Empty));
            foreach (var l in props.GetActiveTcpListeners())
                list.Add(new RawSocketConnection(Family(l, ConnectionProtocol.Tcp4, ConnectionProtocol.Tcp6),
                    l.Address.ToString(), l.Port, Wildcard, 0, "Listen", 0, string.Empty));
            foreach (var u in props.GetActiveUdpListeners())
                list.Add(new RawSocketConnection(Family(u, ConnectionProtocol.Udp4, ConnectionProtocol.Udp6),
                    u.Address.ToString(), u.Port, Wildcard, 0, string.Empty, 0, string.Empty));
        }
        catch (NetworkInformationException)
        {
            // Tables that cannot be read leave the snapshot with what was read so far.
        }

        return list;
    }

    private static ConnectionProtocol Family(IPEndPoint endpoint, ConnectionProtocol v4, ConnectionProtocol v6) =>
        endpoint.AddressFamily == AddressFamily.InterNetworkV6 ? v6 : v4;

    private static void ReadTable(int family, bool tcp, List<RawSocketConnection> list, Dictionary<int, (string Name, string? Path)> processes)
    {
        var size = 0;
        var tableClass = tcp ? TcpTableOwnerPidAll : UdpTableOwnerPid;
        GetTable(tcp, IntPtr.Zero, ref size, family, tableClass);
        var buffer = Marshal.AllocHGlobal(size);
        try
        {
            if (GetTable(tcp, buffer, ref size, family, tableClass) != 0)
                return;

            var count = Marshal.ReadInt32(buffer);
            var v6 = family == AfInet6;
            // Row layouts of MIB_TCPROW_OWNER_PID / MIB_TCP6ROW_OWNER_PID / MIB_UDPROW_OWNER_PID /
            // MIB_UDP6ROW_OWNER_PID: addresses in network order, ports in the low 16 bits, big-endian.
            var rowSize = (tcp, v6) switch { (true, false) => 24, (true, true) => 56, (false, false) => 12, _ => 28 };
            var protocol = tcp ? (v6 ? ConnectionProtocol.Tcp6 : ConnectionProtocol.Tcp4) : (v6 ? ConnectionProtocol.Udp6 : ConnectionProtocol.Udp4);
            var row = new byte[rowSize];
            for (var i = 0; i < count; i++)
            {
                Marshal.Copy(buffer + 4 + i * rowSize, row, 0, rowSize);
                var span = row.AsSpan();
                string localIp, remoteIp = Wildcard, state = string.Empty;
                int localPort, remotePort = 0;
                if (!v6)
                {
                    var o = tcp ? 4 : 0;
                    if (tcp)
                        state = TcpStates[Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(span), 0, TcpStates.Length - 1)];
                    localIp = new IPAddress(span.Slice(o, 4)).ToString();
                    localPort = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(o + 4, 2));
                    if (tcp)
                    {
                        remoteIp = new IPAddress(span.Slice(12, 4)).ToString();
                        remotePort = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(16, 2));
                    }
                }
                else
                {
                    localIp = new IPAddress(span.Slice(0, 16).ToArray(), BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(16, 4))).ToString();
                    localPort = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(20, 2));
                    if (tcp)
                    {
                        remoteIp = new IPAddress(span.Slice(24, 16).ToArray(), BinaryPrimitives.ReadUInt32LittleEndian(span.Slice(40, 4))).ToString();
                        remotePort = BinaryPrimitives.ReadUInt16BigEndian(span.Slice(44, 2));
                        state = TcpStates[Math.Clamp(BinaryPrimitives.ReadInt32LittleEndian(span.Slice(48, 4)), 0, TcpStates.Length - 1)];
                    }
                }

                // The owning process id is the last field of every row layout.
                var pid = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(rowSize - 4, 4));
                var (name, path) = DescribeProcess(pid, processes);
                list.Add(new RawSocketConnection(protocol, localIp, localPort, remoteIp, remotePort, state, pid, name, path));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
    }

    private static (string Name, string? Path) DescribeProcess(int pid, Dictionary<int, (string Name, string? Path)> cache)
    {
        if (cache.TryGetValue(pid, out var known))
            return known;

        (string, string?) described = pid switch { 0 => ("System Idle", null), 4 => ("System", null), _ => (string.Empty, null) };
        if (pid > 4)
        {
            try
            {
                using var process = Process.GetProcessById(pid);
                string? path = null;
                // Protected processes refuse the module query; their name is still shown.
                try { path = process.MainModule?.FileName; }
                catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
                described = (process.ProcessName, path);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
            {
                // The process exited between the table read and this lookup.
            }
        }

        cache[pid] = described;
        return described;
    }

    private static uint GetTable(bool tcp, IntPtr buffer, ref int size, int family, int tableClass) =>
        tcp ? GetExtendedTcpTable(buffer, ref size, true, family, tableClass, 0) : GetExtendedUdpTable(buffer, ref size, true, family, tableClass, 0);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedTcpTable(IntPtr pTcpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);

    [DllImport("iphlpapi.dll", SetLastError = true)]
    private static extern uint GetExtendedUdpTable(IntPtr pUdpTable, ref int pdwSize, bool bOrder, int ulAf, int tableClass, uint reserved);
}
