using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;
using GarleDex.Core.Models;

namespace GarleDex.Infrastructure.Windows;

/// <summary>
/// One adapter's DNS change. A family is only touched when its Set flag is on; Dhcp hands the
/// family back to DHCP, otherwise Servers are set in order. With TolerateIpv6Failure an IPv6 error
/// does not fail the batch (adapters without IPv6 reject the command).
/// </summary>
public sealed record AdapterDnsTarget(
    string AdapterName,
    bool SetIpv4,
    bool Ipv4Dhcp,
    IReadOnlyList<string> Ipv4Servers,
    bool SetIpv6,
    bool Ipv6Dhcp,
    IReadOnlyList<string> Ipv6Servers,
    bool TolerateIpv6Failure);

/// <summary>Reads and writes the DNS servers of Windows network adapters.</summary>
public interface IAdapterDnsConfigurator
{
    /// <summary>The statically configured servers per family; an empty list means DHCP.</summary>
    (bool WasIpv4Dhcp, IReadOnlyList<string> Ipv4Servers, bool WasIpv6Dhcp, IReadOnlyList<string> Ipv6Servers) ReadStaticConfiguration(NetworkAdapterInfo adapter);

    /// <summary>Applies all targets in one elevated step; the error is null on success.</summary>
    Task<(bool Success, string? Error)> ApplyBatchAsync(IReadOnlyList<AdapterDnsTarget> targets, CancellationToken cancellationToken = default);

    void FlushResolverCache();
}

/// <summary>
/// Reads the static servers from the TCP/IP interface keys and applies changes with a netsh script.
/// A process without administrator rights runs netsh through the UAC prompt.
/// </summary>
public sealed class NetshAdapterDnsConfigurator : IAdapterDnsConfigurator
{
    public const string UacCancelledMessage = "Administrator permission prompt (UAC) was cancelled.";
    private const string NotSupportedMessage = "Adapter DNS configuration is only supported on Windows.";
    private const int ErrorCancelled = 1223;

    public (bool WasIpv4Dhcp, IReadOnlyList<string> Ipv4Servers, bool WasIpv6Dhcp, IReadOnlyList<string> Ipv6Servers) ReadStaticConfiguration(NetworkAdapterInfo adapter)
    {
        if (!OperatingSystem.IsWindows())
            return (true, Array.Empty<string>(), true, Array.Empty<string>());

        var v4 = ReadNameServer(@"SYSTEM\CurrentControlSet\Services\Tcpip\Parameters\Interfaces\" + adapter.Id);
        var v6 = ReadNameServer(@"SYSTEM\CurrentControlSet\Services\Tcpip6\Parameters\Interfaces\" + adapter.Id);
        return (v4.Count == 0, v4, v6.Count == 0, v6);
    }

    private static IReadOnlyList<string> ReadNameServer(string subKey)
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<string>();
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(subKey);
            // NameServer holds only static servers, separated by commas or spaces; DHCP-provided
            // ones live in DhcpNameServer.
            return (key?.GetValue("NameServer") as string ?? "")
                .Split([',', ' '], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return Array.Empty<string>();
        }
    }

    public async Task<(bool Success, string? Error)> ApplyBatchAsync(IReadOnlyList<AdapterDnsTarget> targets, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            return (false, NotSupportedMessage);

        var required = new StringBuilder();
        var tolerated = new StringBuilder();
        foreach (var t in targets)
        {
            if (t.SetIpv4) AppendFamily(required, "ipv4", t.AdapterName, t.Ipv4Dhcp, t.Ipv4Servers);
            if (t.SetIpv6) AppendFamily(t.TolerateIpv6Failure ? tolerated : required, "ipv6", t.AdapterName, t.Ipv6Dhcp, t.Ipv6Servers);
        }

        var (ok, error) = await RunScriptAsync(required.ToString(), cancellationToken).ConfigureAwait(false);
        if (!ok) return (false, error);
        // Tolerated commands run on their own so their failure cannot stop the required ones.
        await RunScriptAsync(tolerated.ToString(), cancellationToken).ConfigureAwait(false);
        return (true, null);
    }

    private static void AppendFamily(StringBuilder script, string family, string adapter, bool dhcp, IReadOnlyList<string> servers)
    {
        if (dhcp || servers.Count == 0)
        {
            script.AppendLine($"interface {family} set dnsservers name=\"{adapter}\" source=dhcp");
            return;
        }

        script.AppendLine($"interface {family} set dnsservers name=\"{adapter}\" source=static address={servers[0]} register=primary validate=no");
        for (var i = 1; i < servers.Count; i++)
            script.AppendLine($"interface {family} add dnsservers name=\"{adapter}\" address={servers[i]} index={i + 1} validate=no");
    }

    private static async Task<(bool Success, string? Error)> RunScriptAsync(string script, CancellationToken ct)
    {
        if (script.Length == 0) return (true, null);
        var path = Path.Combine(Path.GetTempPath(), $"garledex-dns-{Guid.NewGuid():N}.txt");
        await File.WriteAllTextAsync(path, script, ct).ConfigureAwait(false);
        try
        {
            var netsh = Path.Combine(Environment.SystemDirectory, "netsh.exe");
            var elevated = IsElevated();
            // An elevated process captures netsh's output for the error text; otherwise the UAC
            // prompt needs shell execution, which cannot redirect output.
            var info = new ProcessStartInfo(netsh, $"-f \"{path}\"")
            {
                UseShellExecute = !elevated,
                Verb = elevated ? "" : "runas",
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                RedirectStandardOutput = elevated,
                RedirectStandardError = elevated,
            };
            using var process = Process.Start(info) ?? throw new InvalidOperationException("netsh did not start.");
            var output = elevated ? await process.StandardOutput.ReadToEndAsync(ct).ConfigureAwait(false) : "";
            await process.WaitForExitAsync(ct).ConfigureAwait(false);
            return process.ExitCode == 0
                ? (true, null)
                : (false, string.IsNullOrWhiteSpace(output) ? $"netsh exited with code {process.ExitCode}." : output.Trim());
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == ErrorCancelled)
        {
            return (false, UacCancelledMessage);
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            return (false, ex.Message);
        }
        finally
        {
            try { File.Delete(path); } catch (IOException) { }
        }
    }

    private static bool IsElevated()
    {
        if (!OperatingSystem.IsWindows()) return false;
        using var identity = WindowsIdentity.GetCurrent();
        return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    public void FlushResolverCache()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            DnsFlushResolverCache();
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            // Without dnsapi the cache simply ages out.
        }
    }

    [DllImport("dnsapi.dll", EntryPoint = "DnsFlushResolverCache")]
    private static extern bool DnsFlushResolverCache();
}
