using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Win32;
using GarleDex.Core.Interfaces;

namespace GarleDex.Infrastructure.Windows;

/// <summary>
/// Keeps one machine-wide RunOnce entry per held state ("dns", ...). If the program dies while the
/// state is held, Windows runs the entry at the next logon: it starts the background service, whose
/// startup restores the original settings from the backup (RecoverAfterCrashIfNeededAsync).
/// Writing HKLM needs administrator rights; without them the entry is skipped with a warning.
/// </summary>
public sealed class RegistryBootRecoveryRegistrar : IBootRecoveryRegistrar
{
    private const string RunOnceSubKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string ValuePrefix = "GarleDexRecovery_";
    /// <summary>Must match GarleDex.Service.Program.WindowsServiceName.</summary>
    private const string ServiceName = "GarleDexService";

    private readonly ILogger<RegistryBootRecoveryRegistrar> _logger;

    public RegistryBootRecoveryRegistrar(ILogger<RegistryBootRecoveryRegistrar>? logger = null)
    {
        _logger = logger ?? NullLogger<RegistryBootRecoveryRegistrar>.Instance;
    }

    public void Arm(string key)
    {
        var command = $"\"{Path.Combine(Environment.SystemDirectory, "sc.exe")}\" start {ServiceName}";
        Edit(k => k.SetValue(ValuePrefix + key, command, RegistryValueKind.String), "arm", key);
    }

    public void Disarm(string key) =>
        Edit(k => k.DeleteValue(ValuePrefix + key, throwOnMissingValue: false), "disarm", key);

    public void ClearAll() => Edit(k =>
    {
        foreach (var name in k.GetValueNames().Where(n => n.StartsWith(ValuePrefix, StringComparison.Ordinal)))
            k.DeleteValue(name, throwOnMissingValue: false);
    }, "clear", "*");

    private void Edit(Action<RegistryKey> change, string action, string key)
    {
        if (!OperatingSystem.IsWindows())
        {
            _logger.LogDebug("Boot recovery {Action} {Key} skipped: RunOnce recovery is only supported on Windows.", action, key);
            return;
        }

        try
        {
            using var runOnce = Registry.LocalMachine.CreateSubKey(RunOnceSubKey, writable: true);
            change(runOnce);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            _logger.LogWarning(ex, "Could not {Action} boot recovery entry {Key}.", action, key);
        }
    }
}
