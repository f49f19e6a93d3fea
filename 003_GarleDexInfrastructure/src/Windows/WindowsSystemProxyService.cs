/*
 * Switches the current user's WinINet proxy settings to a PAC URL or to a manual server, and later
 * puts the saved values back. Before the first change, ApplyAsync captures five Internet Settings
 * values into a hashed JSON backup marked active. Later changes keep that backup, and RestoreCore
 * writes its values back and then marks it inactive. One semaphore serializes apply and restore,
 * and each registry change is followed by WinINet notifications. A backup that cannot be read or
 * fails VerifyIntegrity is treated as absent.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.Infrastructure.Windows;

/// <summary>
/// Points the current user's Internet Settings at the bypass proxy (PAC or manual) and puts them
/// back. The first change saves the original values to a hashed backup file, which stays active
/// until a restore succeeds, so a crash is undone by the next RecoverAfterCrashIfNeededAsync.
/// </summary>
public sealed class WindowsSystemProxyService : IWindowsProxyManager
{
    private const string InternetSettingsSubKey = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
    private const string NotSupportedMessage = "Windows proxy settings are only supported on Windows.";
    /// <summary>
    /// Option codes that NotifySettingsChanged passes to InternetSetOption.
    /// </summary>
    private const int InternetOptionSettingsChanged = 39;
    private const int InternetOptionRefresh = 37;

    private readonly string _backupFile;
    private readonly ILogger<WindowsSystemProxyService> _logger;
    /// <summary>
    /// Allows one apply or restore at a time, so checking for an active backup and writing a new
    /// one cannot interleave between callers.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);

    public WindowsSystemProxyService(IAppPaths paths, ILogger<WindowsSystemProxyService> logger)
    {
        _backupFile = Path.Combine(paths.DataDirectory, "proxy-backup.json");
        _logger = logger;
    }

    /// <summary>
    /// Under LocalSystem, HKCU is the SYSTEM profile, not the signed-in user's, so only a user
    /// process may change the proxy.
    /// </summary>
    public bool CanModifyCurrentUserProxy
    {
        get
        {
            if (!OperatingSystem.IsWindows()) return false;
            using var identity = WindowsIdentity.GetCurrent();
            // IsSystem is true only for LocalSystem; other service accounts pass this check.
            return !identity.IsSystem;
        }
    }

    /// <summary>
    /// False when the file is missing, unreadable, fails its hash or has already been restored.
    /// </summary>
    public bool HasActiveBackup() => ReadBackup() is { IsActive: true };

    public WindowsProxyBackup? ReadBackup()
    {
        try
        {
            if (!File.Exists(_backupFile)) return null;
            var backup = JsonSerializer.Deserialize<WindowsProxyBackup>(File.ReadAllText(_backupFile), SettingsJson.Options);
            // A backup that fails its hash is ignored, as if none existed.
            return backup is not null && backup.VerifyIntegrity() ? backup : null;
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not read proxy backup file.");
            return null;
        }
    }

    /// <summary>
    /// The PAC takes effect through AutoConfigURL, and ProxyEnable is set to 0 so that any manual
    /// server stays off. ProxyServer and ProxyOverride are left unchanged.
    /// </summary>
    public Task<WindowsProxyOperationResult> ApplyPacProxyAsync(string pacUrl, CancellationToken cancellationToken = default) =>
        ApplyAsync(key =>
        {
            key.SetValue("AutoConfigURL", pacUrl, RegistryValueKind.String);
            key.SetValue("ProxyEnable", 0, RegistryValueKind.DWord);
        }, cancellationToken);

    /// <summary>
    /// AutoConfigURL is removed so that only the manual server applies. A null bypass list deletes
    /// any existing exception list rather than keeping it.
    /// </summary>
    public Task<WindowsProxyOperationResult> ApplyManualProxyAsync(string proxyServer, string? bypassList, CancellationToken cancellationToken = default) =>
        ApplyAsync(key =>
        {
            key.DeleteValue("AutoConfigURL", throwOnMissingValue: false);
            key.SetValue("ProxyServer", proxyServer, RegistryValueKind.String);
            if (bypassList is null) key.DeleteValue("ProxyOverride", throwOnMissingValue: false);
            else key.SetValue("ProxyOverride", bypassList, RegistryValueKind.String);
            key.SetValue("ProxyEnable", 1, RegistryValueKind.DWord);
        }, cancellationToken);

    /// <summary>
    /// The order is platform and account checks, then the gate, then the backup, then the change.
    /// If writing the backup fails, the change is never made and the outer catch returns the error.
    /// If the change fails after the backup exists, RestoreCore puts the saved values back, and
    /// RolledBack reports whether that worked.
    /// </summary>
    private async Task<WindowsProxyOperationResult> ApplyAsync(Action<RegistryKey> change, CancellationToken cancellationToken)
    {
        if (!OperatingSystem.IsWindows()) return new WindowsProxyOperationResult(false, NotSupportedMessage);
        if (!CanModifyCurrentUserProxy) return new WindowsProxyOperationResult(false, "The user proxy cannot be changed from the SYSTEM account.");

        // Cancellation while waiting throws before anything is touched, and the gate is not
        // released because it was never taken.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An active backup already holds the user's own values; the current ones may be ours.
            if (!HasActiveBackup())
                WriteBackup(Capture());

            try
            {
                using (var key = OpenSettings())
                    change(key);
                NotifySettingsChanged();
                return new WindowsProxyOperationResult(true);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                _logger.LogWarning(ex, "Applying the Windows proxy failed; restoring the original values.");
                // RestoreCore is called directly because this call already holds the gate;
                // RestoreOriginalProxyAsync would wait on it forever.
                var restored = RestoreCore();
                return new WindowsProxyOperationResult(false, ex.Message, RolledBack: restored.Success);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            return new WindowsProxyOperationResult(false, ex.Message);
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task<WindowsProxyOperationResult> RestoreOriginalProxyAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows()) return new WindowsProxyOperationResult(false, NotSupportedMessage);
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return RestoreCore();
        }
        finally
        {
            _gate.Release();
        }
    }

    public async Task RecoverAfterCrashIfNeededAsync(bool proxyIsRunning, CancellationToken cancellationToken = default)
    {
        // A running proxy owns the active backup, so nothing is restored.
        if (proxyIsRunning || !OperatingSystem.IsWindows() || !HasActiveBackup()) return;
        _logger.LogWarning("Found an active proxy backup from an unexpected shutdown; restoring the original proxy settings.");
        // Goes through the gate like any other caller, and RestoreCore checks the backup again
        // inside it.
        var result = await RestoreOriginalProxyAsync(cancellationToken).ConfigureAwait(false);
        if (!result.Success) _logger.LogError("Proxy crash recovery failed: {Error}", result.ErrorMessage);
    }

    [SupportedOSPlatform("windows")]
    private WindowsProxyOperationResult RestoreCore()
    {
        var backup = ReadBackup();
        // Nothing saved, or already restored: the settings are the user's own.
        if (backup is not { IsActive: true }) return new WindowsProxyOperationResult(true);
        try
        {
            // All five values are written back, and a null in the backup deletes the value, so a
            // setting that was absent before is absent again.
            using (var key = OpenSettings())
            {
                SetOrDelete(key, "ProxyEnable", backup.ProxyEnable);
                SetOrDelete(key, "ProxyServer", backup.ProxyServer);
                SetOrDelete(key, "ProxyOverride", backup.ProxyOverride);
                SetOrDelete(key, "AutoConfigURL", backup.AutoConfigUrl);
                SetOrDelete(key, "AutoDetect", backup.AutoDetect);
            }

            NotifySettingsChanged();
            // IsActive is outside the hash, so the inactive copy still verifies.
            WriteBackup(backup with { IsActive = false });
            return new WindowsProxyOperationResult(true);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            _logger.LogError(ex, "Restoring the original Windows proxy failed.");
            // The backup stays active, so a later restore or crash recovery can try again.
            return new WindowsProxyOperationResult(false, ex.Message);
        }
    }

    [SupportedOSPlatform("windows")]
    private static WindowsProxyBackup Capture()
    {
        // A value stored with an unexpected registry type is read as null here, so a later restore
        // deletes it.
        using var key = OpenSettings();
        var backup = new WindowsProxyBackup
        {
            ProxyEnable = key.GetValue("ProxyEnable") as int?,
            ProxyServer = key.GetValue("ProxyServer") as string,
            ProxyOverride = key.GetValue("ProxyOverride") as string,
            AutoConfigUrl = key.GetValue("AutoConfigURL") as string,
            AutoDetect = key.GetValue("AutoDetect") as int?,
            CreatedAtUtc = DateTimeOffset.UtcNow,
            Sha256 = "",
        };
        // The hash covers the captured values and is stored with them, and ReadBackup rejects any
        // file whose values no longer verify.
        return backup with { Sha256 = backup.ComputePayloadHash() };
    }

    private void WriteBackup(WindowsProxyBackup backup)
    {
        // Written to a temp file first, so a reader never sees half a backup.
        var temp = _backupFile + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(backup, SettingsJson.Options));
        // An IO failure here reaches ApplyAsync's outer catch or RestoreCore's catch.
        File.Move(temp, _backupFile, overwrite: true);
    }

    /// <summary>
    /// CreateSubKey opens the key for writing and creates it if it is missing. A null result
    /// becomes an IOException so that the callers' IO catch blocks handle it.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static RegistryKey OpenSettings() =>
        Registry.CurrentUser.CreateSubKey(InternetSettingsSubKey, writable: true)
        ?? throw new IOException($@"Unable to open registry key HKCU\{InternetSettingsSubKey}.");

    [SupportedOSPlatform("windows")]
    private static void SetOrDelete(RegistryKey key, string name, object? value)
    {
        // Only int values are written as DWORD and every other value as a string, matching the
        // types Capture reads.
        if (value is null) key.DeleteValue(name, throwOnMissingValue: false);
        else key.SetValue(name, value, value is int ? RegistryValueKind.DWord : RegistryValueKind.String);
    }

    /// <summary>WinINet caches the settings; these two calls make running programs re-read them.</summary>
    private static void NotifySettingsChanged()
    {
        // Return values are not checked; the registry change stays in place whether or not the
        // notification succeeds.
        InternetSetOption(IntPtr.Zero, InternetOptionSettingsChanged, IntPtr.Zero, 0);
        InternetSetOption(IntPtr.Zero, InternetOptionRefresh, IntPtr.Zero, 0);
    }

    [DllImport("wininet.dll", SetLastError = true)]
    private static extern bool InternetSetOption(IntPtr hInternet, int dwOption, IntPtr lpBuffer, int dwBufferLength);
}
