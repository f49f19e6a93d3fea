using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using GarleDex.Core.Models;

namespace GarleDex.DNS.Proxy;

/// <summary>
/// Probes whether the proxy's listen endpoint is free, suggests alternatives when it is not, and
/// on Windows can stop the service holding port 53 (often ICS, "SharedAccess").
/// </summary>
public static class PortConflictDetector
{
    /// <summary>
    /// True only when both a UDP and a TCP socket can bind the endpoint; each probe is released at
    /// once.
    /// </summary>
    public static bool CanBindUdpAndTcp(IPAddress address, int port) =>
        CanBind(address, port, SocketType.Dgram, ProtocolType.Udp) &&
        CanBind(address, port, SocketType.Stream, ProtocolType.Tcp);

    /// <summary>
    /// Null when the endpoint is free. Otherwise names what is taken and suggests a free port and,
    /// for port 53, a free loopback address.
    /// </summary>
    public static PortConflictInfo? CheckConflict(IPAddress address, int port)
    {
        var udpFree = CanBind(address, port, SocketType.Dgram, ProtocolType.Udp);
        var tcpFree = CanBind(address, port, SocketType.Stream, ProtocolType.Tcp);
        if (udpFree && tcpFree)
            return null;

        var endpoint = $"{address}:{port}";
        var protocol = !udpFree && !tcpFree ? "UDP/TCP" : !udpFree ? "UDP" : "TCP";
        // Suggests the first free port of 5300-5399 other than the one asked for.
        var suggestedPort = Enumerable.Range(5300, 100).FirstOrDefault(p => p != port && CanBindUdpAndTcp(address, p));
        var suggestedIp = port == 53 && address.AddressFamily == AddressFamily.InterNetwork
            ? FindAvailableLoopbackForPort53(address)
            : null;
        var (pid, processName, serviceName) = FindOwner(port);
        return new PortConflictInfo(
            true,
            endpoint,
            protocol,
            suggestedPort,
            $"{endpoint} ({protocol}) is already in use{(processName is null ? "" : $" by {processName}")}.",
            processName,
            pid,
            suggestedIp,
            serviceName);
    }

    /// <summary>
    /// Returns the first of 127.0.0.2-127.0.0.32 (skipping the busy address) where UDP and TCP 53
    /// are both free, or null.
    /// </summary>
    public static string? FindAvailableLoopbackForPort53(IPAddress busyAddress)
    {
        for (var last = 2; last <= 32; last++)
        {
            var candidate = new IPAddress(new byte[] { 127, 0, 0, (byte)last });
            if (!candidate.Equals(busyAddress) && CanBindUdpAndTcp(candidate, 53))
                return candidate.ToString();
        }

        return null;
    }

    /// <summary>
    /// Stops a Windows service through the service control manager (sc.exe) and waits for it to
    /// report STOPPED.
    /// </summary>
    public static async Task<(bool ok, string message)> StopConflictingServiceAsync(string? svcName)
    {
        if (!OperatingSystem.IsWindows())
            return (false, "Stopping a Windows service is only supported on Windows.");
        if (string.IsNullOrWhiteSpace(svcName))
            return (false, "No conflicting service was identified.");

        var (_, stopOutput) = await RunAsync("sc.exe", $"stop \"{svcName}\"").ConfigureAwait(false);
        for (var attempt = 0; attempt < 20; attempt++)
        {
            var (_, query) = await RunAsync("sc.exe", $"query \"{svcName}\"").ConfigureAwait(false);
            if (query.Contains("STOPPED", StringComparison.OrdinalIgnoreCase))
                return (true, $"Service '{svcName}' stopped.");
            await Task.Delay(500).ConfigureAwait(false);
        }

        return (false, $"Service '{svcName}' did not stop: {stopOutput.Trim()}");
    }

    private static bool CanBind(IPAddress address, int port, SocketType type, ProtocolType protocol)
    {
        try
        {
            using var socket = new Socket(address.AddressFamily, type, protocol);
            // Without exclusive use, Windows lets a bind share a port that another socket holds.
            if (OperatingSystem.IsWindows())
                socket.ExclusiveAddressUse = true;
            socket.Bind(new IPEndPoint(address, port));
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>
    /// Windows only: the owning process from "netstat -ano" and, for service hosts, the service
    /// from "tasklist /svc". Elsewhere the owner stays unknown.
    /// </summary>
    private static (int? Pid, string? ProcessName, string? ServiceName) FindOwner(int port)
    {
        if (!OperatingSystem.IsWindows())
            return (null, null, null);

        try
        {
            var (_, netstat) = RunAsync("netstat.exe", "-ano").GetAwaiter().GetResult();
            var pid = netstat.Split('\n')
                .Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Where(cols => cols.Length >= 4 && cols[1].EndsWith($":{port}", StringComparison.Ordinal))
                .Select(cols => int.TryParse(cols[^1], out var p) ? p : 0)
                .FirstOrDefault(p => p > 0);
            if (pid == 0)
                return (null, null, null);

            var processName = Process.GetProcessById(pid).ProcessName;
            var (_, tasklist) = RunAsync("tasklist.exe", $"/svc /fo csv /nh /fi \"PID eq {pid}\"").GetAwaiter().GetResult();
            // CSV row: "svchost.exe","1234","SharedAccess"; "N/A" when the process hosts no service.
            var columns = tasklist.Trim().Split("\",\"");
            var service = columns.Length >= 3 ? columns[2].Trim('"', '\r', '\n').Split(',')[0] : null;
            return (pid, processName, service is null or "N/A" ? null : service);
        }
        catch (Exception ex) when (ex is InvalidOperationException or ArgumentException or System.ComponentModel.Win32Exception)
        {
            return (null, null, null);
        }
    }

    private static async Task<(int ExitCode, string Output)> RunAsync(string fileName, string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo(fileName, arguments)
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        })!;
        var output = await process.StandardOutput.ReadToEndAsync().ConfigureAwait(false);
        await process.WaitForExitAsync().ConfigureAwait(false);
        return (process.ExitCode, output);
    }
}
