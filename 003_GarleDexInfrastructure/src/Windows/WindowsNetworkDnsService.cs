/*
 * Switches a Windows network adapter's DNS to a local proxy address and later puts the original
 * settings back, keeping the original settings in a JSON backup file on disk. Applying reads the
 * adapter's current servers and cleans them, then writes the backup and reads it back to verify it
 * before anything changes. It then arms boot recovery, applies the change through the
 * configurator, flushes the resolver cache and runs the caller's connectivity probe, rolling back
 * from the backup if any step fails. Restoring reapplies the backup, or resets the adapter to DHCP
 * when no usable backup exists. A one-slot semaphore serializes apply and restore, and a small
 * cache keyed on the backup file's metadata avoids parsing the file on every HasActiveBackup call.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.Infrastructure.Storage;

namespace GarleDex.Infrastructure.Windows;

public sealed class WindowsNetworkDnsService : IWindowsDnsManager, IDisposable
{
    private const string NotSupportedMessage = "Adapter DNS configuration is only supported on Windows.";
    private readonly IAppPaths _paths;
    private readonly INetworkInfoService _networkInfo;
    private readonly IAdapterDnsConfigurator _configurator;
    private readonly ILogger<WindowsNetworkDnsService> _logger;
    /// <summary>
    /// Optional; every use goes through a null-conditional call, so without a registrar no
    /// boot-time recovery is armed or disarmed.
    /// </summary>
    private readonly IBootRecoveryRegistrar? _bootRecovery;
    /// <summary>
    /// Used only while restoring, to decide whether a backed-up loopback server still answers on
    /// port 53; tests can inject a replacement.
    /// </summary>
    private readonly Func<IPAddress, bool> _loopbackDnsAliveProbe;
    /// <summary>
    /// Lets only one apply or restore run at a time. HasActiveBackup and ReadBackup do not take it,
    /// so they can run alongside either one.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Guards the five cache fields below. They hold the last HasActiveBackup answer together with
    /// the file existence, last-write ticks and length it was computed for.
    /// </summary>
    private readonly object _backupCacheLock = new();
    private bool _backupCacheInitialized;
    private bool _cachedHasFile;
    private long _cachedWriteTicks;
    private long _cachedFileLength;
    private bool _cachedIsActiveBackup;

    public WindowsNetworkDnsService(
        IAppPaths paths,
        INetworkInfoService networkInfo,
        ILogger<WindowsNetworkDnsService> logger,
        IAdapterDnsConfigurator? configurator = null,
        IBootRecoveryRegistrar? bootRecovery = null,
        Func<IPAddress, bool>? loopbackDnsAliveProbe = null)
    {
        _paths = paths;
        _networkInfo = networkInfo;
        _logger = logger;
        _configurator = configurator ?? new NetshAdapterDnsConfigurator();
        _bootRecovery = bootRecovery;
        _loopbackDnsAliveProbe = loopbackDnsAliveProbe ?? DefaultProbeLoopbackDnsAlive;
    }

    /// <summary>
    /// Returns the cached answer while the file's existence, last-write time and length all match
    /// the last check, and otherwise parses the file again. For example, two calls with no write
    /// between them parse the file once.
    /// </summary>
    public bool HasActiveBackup()
    {
        var path = _paths.DnsBackupFile;
        var exists = File.Exists(path);
        long writeTicks = 0;
        long length = 0;
        if (exists)
        {
            try
            {
                var info = new FileInfo(path);
                writeTicks = info.LastWriteTimeUtc.Ticks;
                length = info.Length;
            }
            catch (IOException)
            {
                // If the metadata cannot be read, the file is treated as absent, so the answer is
                // false and that answer is cached.
                exists = false;
            }
            catch (UnauthorizedAccessException)
            {
                exists = false;
            }
        }

        // The lock covers only the comparison and the store. Parsing runs outside it, so two
        // concurrent callers may both parse, and the last one to store wins.
        lock (_backupCacheLock)
        {
            if (_backupCacheInitialized &&
                _cachedHasFile == exists &&
                _cachedWriteTicks == writeTicks &&
                _cachedFileLength == length)
            {
                return _cachedIsActiveBackup;
            }
        }

        // ReadBackup returns null for a file that fails its integrity check, so a tampered or
        // partly written file counts as no active backup.
        var isActive = exists && ReadBackup() is { IsActive: true };

        lock (_backupCacheLock)
        {
            _backupCacheInitialized = true;
            _cachedHasFile = exists;
            _cachedWriteTicks = writeTicks;
            _cachedFileLength = length;
            _cachedIsActiveBackup = isActive;
        }

        return isActive;
    }

    /// <summary>
    /// Returns null when the file is missing, unreadable, not valid JSON, deserializes to null or
    /// fails VerifyIntegrity. Any other exception type propagates to the caller.
    /// </summary>
    public AdapterDnsBackupDocument? ReadBackup()
    {
        if (!File.Exists(_paths.DnsBackupFile))
            return null;

        try
        {
            var json = File.ReadAllText(_paths.DnsBackupFile, Encoding.UTF8);
            var doc = JsonSerializer.Deserialize<AdapterDnsBackupDocument>(json, SettingsJson.Options);
            return doc is not null && doc.VerifyIntegrity() ? doc : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not read DNS backup file.");
            return null;
        }
    }

    /// <summary>
    /// Requires a non-blank IPv4 proxy address and a probe delegate. The backup must be safely on
    /// disk and verified before the adapter is touched, and any failure after that point rolls back
    /// from the backup.
    /// </summary>
    public async Task<WindowsDnsOperationResult> ApplyLocalProxyDnsAsync(
        string? targetAdapterId,
        string ipv4Dns,
        string? ipv6Dns,
        Func<CancellationToken, Task<bool>> connectivityProbe,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ipv4Dns);
        ArgumentNullException.ThrowIfNull(connectivityProbe);
        if (!OperatingSystem.IsWindows())
            return new WindowsDnsOperationResult(false, NotSupportedMessage);

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var snapshot = _networkInfo.GetSnapshot();
            var adapter = SelectTargetAdapter(snapshot, targetAdapterId);
            if (adapter is null)
                return new WindowsDnsOperationResult(false, "No active network adapter found to configure.");

            // ReadBackup already verified integrity, so the second VerifyIntegrity call only
            // repeats that check.
            var existingBackup = ReadBackup();
            bool hadExistingActiveBackup =
                existingBackup is not null && existingBackup.IsActive && existingBackup.VerifyIntegrity();

            // With an active backup already present, only an adapter not yet recorded is added. An
            // adapter that is already recorded keeps the servers captured the first time, instead
            // of the proxy values it may carry now.
            if (hadExistingActiveBackup)
            {
                var doc = existingBackup!;
                bool alreadyBacked = doc.Adapters.Any(a =>
                    string.Equals(a.AdapterId, adapter.Id, StringComparison.OrdinalIgnoreCase));

                if (!alreadyBacked)
                {
                    var (wasV4Dhcp, v4Servers, wasV6Dhcp, v6Servers) =
                        _configurator.ReadStaticConfiguration(adapter);

                    // Drops the proxy address and other self-loopback entries, so a later restore
                    // cannot point the adapter back at the proxy.
                    var (safeWasV4Dhcp, safeV4Servers) =
                        SanitizeBackupServers(wasV4Dhcp, v4Servers, ipv4Dns, adapter.Name);
                    var (safeWasV6Dhcp, safeV6Servers) =
                        SanitizeBackupServers(wasV6Dhcp, v6Servers, ipv6Dns, adapter.Name);

                    var mergedAdapters = doc.Adapters.ToList();
                    mergedAdapters.Add(new AdapterDnsBackupEntry
                    {
                        AdapterId = adapter.Id,
                        AdapterName = adapter.Name,
                        WasIpv4Dhcp = safeWasV4Dhcp,
                        Ipv4DnsServers = safeV4Servers,
                        WasIpv6Dhcp = safeWasV6Dhcp,
                        Ipv6DnsServers = safeV6Servers
                    });

                    // The record copy keeps CreatedAt and IsActive from the existing document;
                    // only the adapter list and its hash change.
                    var updated = doc with
                    {
                        Adapters = mergedAdapters,
                        IntegrityHash = AdapterDnsBackupDocument.ComputeHash(mergedAdapters)
                    };
                    await WriteBackupAsync(updated, cancellationToken).ConfigureAwait(false);
                }
            }
            else
            {
                var (wasV4Dhcp, v4Servers, wasV6Dhcp, v6Servers) =
                    _configurator.ReadStaticConfiguration(adapter);

                var (safeWasV4Dhcp, safeV4Servers) =
                    SanitizeBackupServers(wasV4Dhcp, v4Servers, ipv4Dns, adapter.Name);
                var (safeWasV6Dhcp, safeV6Servers) =
                    SanitizeBackupServers(wasV6Dhcp, v6Servers, ipv6Dns, adapter.Name);

                var doc = new AdapterDnsBackupDocument
                {
                    // Set just below, once the adapter list exists.
                    IntegrityHash = string.Empty,
                    CreatedAt = DateTimeOffset.UtcNow,
                    IsActive = true,
                    Adapters =
                    [
                        new AdapterDnsBackupEntry
                        {
                            AdapterId = adapter.Id,
                            AdapterName = adapter.Name,
                            WasIpv4Dhcp = safeWasV4Dhcp,
                            Ipv4DnsServers = safeV4Servers,
                            WasIpv6Dhcp = safeWasV6Dhcp,
                            Ipv6DnsServers = safeV6Servers
                        }
                    ]
                };
                doc = doc with { IntegrityHash = AdapterDnsBackupDocument.ComputeHash(doc.Adapters) };
                await WriteBackupAsync(doc, cancellationToken).ConfigureAwait(false);
            }

            // Reading back from disk proves the written file parses and verifies. Otherwise the
            // change aborts with the adapter still untouched.
            var verified = ReadBackup();
            if (verified is null || !verified.VerifyIntegrity())
                return new WindowsDnsOperationResult(false, "Aborted adapter DNS change: backup integrity verification failed.");

            // Arm boot-time recovery BEFORE modifying adapter DNS: if netsh takes
            // long enough that Windows starts shutting down (or the machine loses power),
            // the RunOnce step added here will restore DNS on the next boot.
            _bootRecovery?.Arm("dns");

            var target = verified.Adapters.FirstOrDefault(a => a.AdapterId == adapter.Id);
            // True when the backup holds a static ::1 server for this adapter, which forces the
            // IPv6 side to be rewritten even without an upstream IPv6 address.
            bool needsV6Clear = target is not null
                                && !target.WasIpv6Dhcp
                                && target.Ipv6DnsServers.Any(s => string.Equals(s, "::1", StringComparison.OrdinalIgnoreCase));
            bool hasUpstreamV6 = !string.IsNullOrWhiteSpace(ipv6Dns);
            bool adapterHadV6 = adapter.IPv6Addresses.Count > 0 ||
                                adapter.DnsServers.Any(d => d.AddressFamily == AddressFamily.InterNetworkV6);

            // IPv4 is always set statically to the proxy address. The IPv6 side is touched only
            // when an upstream IPv6 address is given or ::1 must be cleared, and it uses DHCP when
            // no upstream is given. For example, a null ipv6Dns with a static ::1 in the backup
            // gives true, true, an empty list and true for the last four arguments.
            var applyTarget = new AdapterDnsTarget(
                adapter.Name,
                true,
                false,
                [ipv4Dns],
                hasUpstreamV6 || needsV6Clear,
                !hasUpstreamV6,
                hasUpstreamV6 ? [ipv6Dns!] : Array.Empty<string>(),
                !hasUpstreamV6 || !adapterHadV6);

            var (applySucceeded, applyError) = await _configurator.ApplyBatchAsync([applyTarget], cancellationToken).ConfigureAwait(false);
            if (!applySucceeded)
            {
                // On a fresh backup, a cancelled elevation prompt means no adapter was changed.
                // The backup is therefore just marked inactive and recovery disarmed, instead of
                // running a rollback.
                if (!hadExistingActiveBackup &&
                    string.Equals(applyError, NetshAdapterDnsConfigurator.UacCancelledMessage, StringComparison.Ordinal))
                {
                    await WriteBackupAsync(verified with { IsActive = false }, cancellationToken).ConfigureAwait(false);
                    _bootRecovery?.Disarm("dns");
                    return new WindowsDnsOperationResult(false, applyError);
                }

                // RolledBack is true only when the restore itself succeeded. Otherwise both error
                // messages are joined.
                var rollbackError = await RollbackFromDocumentAsync(verified, cancellationToken).ConfigureAwait(false);
                return new WindowsDnsOperationResult(
                    false,
                    rollbackError is null ? applyError : $"{applyError} Restoring original adapter DNS also failed: {rollbackError}",
                    RolledBack: rollbackError is null);
            }

            _configurator.FlushResolverCache();

            bool connected = false;
            // An exception from the probe counts the same as a false result and triggers rollback.
            try
            {
                connected = await connectivityProbe(cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "DNS connectivity verification probe threw an exception.");
            }

            if (!connected)
            {
                _logger.LogWarning(
                    "DNS connectivity verification failed after applying proxy DNS; rolling back adapter {Adapter}.",
                    adapter.Name);
                // Rolls back every adapter in the backup, not only the one just changed.
                var rollbackError = await RollbackFromDocumentAsync(verified, cancellationToken).ConfigureAwait(false);
                return new WindowsDnsOperationResult(
                    false,
                    rollbackError is null
                        ? "DNS connectivity check failed after applying settings; original adapter DNS was automatically restored."
                        : $"DNS connectivity check failed after applying settings. Restoring original adapter DNS also failed: {rollbackError}",
                    RolledBack: rollbackError is null);
            }

            _logger.LogInformation("Configured adapter '{Adapter}' to use local proxy DNS {Ipv4}", adapter.Name, ipv4Dns);
            return new WindowsDnsOperationResult(true);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Uses any backup that passes verification and lists at least one adapter, whether or not it
    /// is marked active. Without such a backup, it resets the selected adapter's IPv4 and IPv6 DNS
    /// to DHCP.
    /// </summary>
    public async Task<WindowsDnsOperationResult> RestoreOriginalDnsAsync(string? targetAdapterId = null, CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
            return new WindowsDnsOperationResult(false, NotSupportedMessage);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            var doc = ReadBackup();
            if (doc is not null && doc.Adapters.Count > 0)
            {
                var restoreError = await RollbackFromDocumentAsync(doc, cancellationToken).ConfigureAwait(false);
                return restoreError is null
                    ? new WindowsDnsOperationResult(true)
                    : new WindowsDnsOperationResult(false, restoreError);
            }

            var snapshot = _networkInfo.GetSnapshot();
            var adapter = SelectTargetAdapter(snapshot, targetAdapterId);
            if (adapter is null)
                return new WindowsDnsOperationResult(false, "No active network adapter found to restore.");

            var resetTarget = new AdapterDnsTarget(
                adapter.Name,
                true,
                true,
                Array.Empty<string>(),
                true,
                true,
                Array.Empty<string>(),
                true);

            var (applied, error) = await _configurator.ApplyBatchAsync([resetTarget], cancellationToken).ConfigureAwait(false);
            _configurator.FlushResolverCache();

            if (applied)
            {
                // Recovery is disarmed only when the DHCP reset succeeded; on failure it stays
                // armed.
                _bootRecovery?.Disarm("dns");
                _logger.LogInformation("Emergency DNS restore reset adapter '{Adapter}' to DHCP.", adapter.Name);
            }

            return new WindowsDnsOperationResult(applied, error);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Acts only when the proxy is not running and an active backup exists. The restore result is
    /// not checked here.
    /// </summary>
    public async Task RecoverAfterCrashIfNeededAsync(bool proxyIsRunning, CancellationToken cancellationToken = default)
    {
        if (proxyIsRunning || !HasActiveBackup())
            return;

        _logger.LogWarning("Detected active adapter DNS backup from an unexpected shutdown; restoring original DNS settings.");
        await RestoreOriginalDnsAsync(cancellationToken: cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// An explicit id is matched without regard to case. An unknown or blank id falls back to the
    /// primary adapter, then to the first adapter that is up, and returns null when there is none.
    /// </summary>
    private static NetworkAdapterInfo? SelectTargetAdapter(NetworkSnapshot snapshot, string? targetAdapterId)
    {
        if (!string.IsNullOrWhiteSpace(targetAdapterId))
        {
            var explicitTarget = snapshot.Adapters.FirstOrDefault(a =>
                string.Equals(a.Id, targetAdapterId, StringComparison.OrdinalIgnoreCase));

            if (explicitTarget is not null)
                return explicitTarget;
        }

        return snapshot.PrimaryAdapter ?? snapshot.Adapters.FirstOrDefault(a => a.IsUp);
    }

    /// <summary>
    /// Builds one target per backup entry and applies them all in one batch. Returns null on
    /// success, after marking the backup inactive and disarming recovery, and otherwise returns an
    /// error message.
    /// </summary>
    private async Task<string?> RollbackFromDocumentAsync(
        AdapterDnsBackupDocument doc,
        CancellationToken ct)
    {
        var spec = new List<AdapterDnsTarget>(doc.Adapters.Count);
        foreach (var entry in doc.Adapters)
        {
            var (useDhcpIpv4, ipv4Servers) = ResolveSafeRestoreServers(entry.WasIpv4Dhcp, entry.Ipv4DnsServers, entry.AdapterName);
            var (useDhcpIpv6, ipv6Servers) = ResolveSafeRestoreServers(entry.WasIpv6Dhcp, entry.Ipv6DnsServers, entry.AdapterName);

            // The IPv6 DHCP flag is passed as both the sixth and the eighth argument.
            spec.Add(new AdapterDnsTarget(
                entry.AdapterName,
                true,
                useDhcpIpv4,
                ipv4Servers,
                true,
                useDhcpIpv6,
                ipv6Servers,
                useDhcpIpv6));
        }

        var (applied, error) = await _configurator.ApplyBatchAsync(spec, ct).ConfigureAwait(false);
        _configurator.FlushResolverCache();

        if (applied)
        {
            await WriteBackupAsync(doc with { IsActive = false }, ct).ConfigureAwait(false);
            _bootRecovery?.Disarm("dns");
            return null;
        }

        // Keep the backup active and leave the boot-recovery RunOnce step armed so
        // DNS is fixed on the next boot even if the immediate restore failed.
        _bootRecovery?.Arm("dns");

        var reason = error ?? "unknown error";
        // Shutdown is detected only from the error text and affects only the log level; the
        // returned error is the same either way.
        var shutdownInProgress =
            reason.Contains("system shutdown is in progress", StringComparison.OrdinalIgnoreCase) ||
            reason.Contains("1115", StringComparison.Ordinal);

        if (shutdownInProgress)
        {
            _logger.LogWarning(
                "Skipping immediate adapter DNS restore because Windows shutdown is in progress ({Error}); RunOnce recovery remains armed.",
                reason);
        }
        else
        {
            _logger.LogError(
                "Failed to restore original adapter DNS settings ({Error}); keeping active backup and RunOnce recovery armed.",
                reason);
        }

        return error ?? "Failed to restore original adapter DNS settings.";
    }

    private (bool wasDhcp, IReadOnlyList<string> servers) SanitizeBackupServers(
        bool wasDhcp, IReadOnlyList<string> servers, string appliedProxyDns, string adapterName)
    {
        if (wasDhcp || servers.Count == 0)
            return (true, Array.Empty<string>());

        var safe = new List<string>(servers.Count);
        foreach (var raw in servers)
        {
            var str = raw.Trim();
            if (!IPAddress.TryParse(str, out var ip)) continue;
            if (IsSelfLoopbackDns(ip, appliedProxyDns))
            {
                _logger.LogWarning(
                    "Ignored self-loopback DNS {Server} when backing up adapter '{Adapter}'.", str, adapterName);
                continue;
            }
            safe.Add(ip.ToString());
        }

        // If every entry was filtered out, the adapter is recorded as DHCP, so a restore never
        // applies an empty static list.
        return safe.Count == 0 ? (true, new List<string>()) : (false, safe);
    }

    private (bool wasDhcp, IReadOnlyList<string> servers) ResolveSafeRestoreServers(
        bool wasDhcp, IReadOnlyList<string> backedUpServers, string adapterName)
    {
        if (wasDhcp || backedUpServers.Count == 0)
            return (true, Array.Empty<string>());

        var safe = new List<string>(backedUpServers.Count);
        foreach (var raw in backedUpServers)
        {
            var str = raw.Trim();
            if (!IPAddress.TryParse(str, out var ip)) continue;

            if (IsSelfLoopbackDns(ip, appliedProxyDns: null))
            {
                _logger.LogWarning(
                    "Skipping self-loopback DNS {Server} during restore of adapter '{Adapter}'.", str, adapterName);
                continue;
            }

            if (IPAddress.IsLoopback(ip) && !_loopbackDnsAliveProbe(ip))
            {
                _logger.LogWarning(
                    "Skipping dead loopback DNS {Server} during restore of adapter '{Adapter}' because nothing is listening on port 53.",
                    str, adapterName);
                continue;
            }

            safe.Add(ip.ToString());
        }

        // If nothing usable remains, DHCP is restored rather than leaving the adapter with no DNS
        // servers.
        if (safe.Count == 0)
        {
            _logger.LogWarning(
                "All backed-up DNS servers for adapter '{Adapter}' were unavailable loopback addresses; falling back to DHCP.",
                adapterName);
            return (true, Array.Empty<string>());
        }

        return (false, safe);
    }

    private static bool IsSelfLoopbackDns(IPAddress ip, string? appliedProxyDns)
    {
        if (!string.IsNullOrWhiteSpace(appliedProxyDns) &&
            IPAddress.TryParse(appliedProxyDns.Trim(), out var applied) &&
            ip.Equals(applied))
        {
            return true;
        }

        if (ip.AddressFamily == AddressFamily.InterNetwork)
        {
            var bytes = ip.GetAddressBytes();
            return bytes[0] == 127 && !(bytes[1] == 0 && bytes[2] == 0 && bytes[3] == 1);
        }

        return false;
    }

    /// <summary>
    /// Sends a fixed UDP query to port 53 with 250 ms timeouts, and treats any reply of 12 or more
    /// bytes as alive without checking its contents. If that fails, it tries a TCP connection to
    /// port 53 within 200 ms. Only SocketException is caught.
    /// </summary>
    private static bool DefaultProbeLoopbackDnsAlive(IPAddress address)
    {
        var query = new byte[]
        {
            0x12, 0x34, 0x00, 0x00, 0x00, 0x01,
            0x00, 0x00, 0x00, 0x00, 0x00, 0x00,
            0x00,
            0x00, 0x02, 0x00, 0x01
        };

        try
        {
            using var udp = new UdpClient(address.AddressFamily);
            udp.Client.SendTimeout = 250;
            udp.Client.ReceiveTimeout = 250;
            udp.Connect(address, 53);
            udp.Send(query, query.Length);
            IPEndPoint? remote = null;
            // A receive timeout surfaces as a SocketException, which moves on to the TCP attempt.
            var reply = udp.Receive(ref remote);
            if (reply.Length >= 12)
                return true;
        }
        catch (SocketException)
        {
        }

        try
        {
            using var tcp = new TcpClient(address.AddressFamily);
            var asyncResult = tcp.BeginConnect(address, 53, null, null);
            using var wait = asyncResult.AsyncWaitHandle;
            // If the wait times out, the client is disposed with the connect still pending, and
            // the result is false.
            if (wait.WaitOne(200))
            {
                tcp.EndConnect(asyncResult);
                return tcp.Connected;
            }
        }
        catch (SocketException)
        {
        }

        return false;
    }

    /// <summary>
    /// Writes the JSON to a uniquely named temporary file beside the backup with write-through and
    /// flushes it. It then moves that file over the backup in one step, so the backup is never
    /// written in place.
    /// </summary>
    private async Task WriteBackupAsync(AdapterDnsBackupDocument doc, CancellationToken ct)
    {
        Directory.CreateDirectory(_paths.DataDirectory);
        var json = JsonSerializer.Serialize(doc, SettingsJson.Options);

        var tempPath = $"{_paths.DnsBackupFile}.{Guid.NewGuid():N}.tmp";
        try
        {
            await using (var fs = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None,
                bufferSize: 4096, options: FileOptions.WriteThrough | FileOptions.Asynchronous))
            await using (var writer = new StreamWriter(fs, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)))
            {
                await writer.WriteAsync(json.AsMemory(), ct).ConfigureAwait(false);
                await writer.FlushAsync(ct).ConfigureAwait(false);
                await fs.FlushAsync(ct).ConfigureAwait(false);
            }

            File.Move(tempPath, _paths.DnsBackupFile, overwrite: true);

            lock (_backupCacheLock)
            {
                // Forces the next HasActiveBackup call to parse the file again, even if the new
                // file's write time and length happen to match the cached ones.
                _backupCacheInitialized = false;
            }

            // Runs after the move so that the ACL applies to the final file path.
            SharedDataAclHelper.TryApplyAdminOnlyWriteFileAcl(_paths.DnsBackupFile, _logger);
        }
        finally
        {
            // A temporary file remains only if the write or the move failed. Cleanup errors are
            // swallowed so they cannot hide that original exception.
            try
            {
                if (File.Exists(tempPath))
                    File.Delete(tempPath);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Disposes only the semaphore; the service holds no other disposable resources.
    /// </summary>
    public void Dispose()
    {
        _gate.Dispose();
    }
}
