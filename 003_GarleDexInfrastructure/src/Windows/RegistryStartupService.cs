using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GarleDex.Core.Interfaces;

namespace GarleDex.Infrastructure.Windows;

/// <summary>
/// Manages the per-user "launch at logon" registration in HKCU\...\Run.
/// HKCU is writable for standard users, so this does not need administrator rights.
/// </summary>
public sealed class RegistryStartupService : IStartupService
{
    public const string DefaultRunSubKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public const string ValueName = "GarleDex";

    private readonly ILogger<RegistryStartupService> _logger;
    private readonly string _runSubKey;
    private readonly string _executablePath;

    /// <param name="runSubKeyOverride">Test hook: registry sub-key path under HKCU. Defaults to the standard Run key.</param>
    /// <param name="executablePathOverride">Test hook: path used in the registered command. Defaults to the running process path.</param>
    public RegistryStartupService(
        ILogger<RegistryStartupService> logger,
        string? runSubKeyOverride = null,
        string? executablePathOverride = null)
    {
        _logger = logger;
        _runSubKey = string.IsNullOrWhiteSpace(runSubKeyOverride) ? DefaultRunSubKey : runSubKeyOverride;
        // With no override, the running process path is used; if the runtime cannot report it, the
        // path falls back to GarleDex.exe in the app base directory.
        _executablePath = string.IsNullOrWhiteSpace(executablePathOverride)
            ? Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "GarleDex.exe")
            : executablePathOverride;
    }

    /// <summary>Builds the command-line stored in the Run value. Exposed for testing.</summary>
    public static string BuildCommandLine(string executablePath, bool startMinimized)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(executablePath);
        // The path is quoted so a location containing spaces is still read as one program path
        // when the command runs at logon.
        return startMinimized
            ? $"\"{executablePath}\" --autostart --minimized"
            : $"\"{executablePath}\" --autostart";
    }

    public bool IsRegistered()
    {
        if (!OperatingSystem.IsWindows())
            return false;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(_runSubKey, false);
            // A missing key, a missing value, a non-string value or a blank string all count as
            // not registered.
            return key?.GetValue(ValueName) is string value && !string.IsNullOrWhiteSpace(value);
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            _logger.LogWarning(ex, "Failed to read Windows startup registration.");
            return false;
        }
    }

    /// <summary>
    /// CreateSubKey opens the key if it exists and creates it otherwise; unlike the read path,
    /// failures here propagate to the caller.
    /// </summary>
    public void SetRegistration(bool enabled, bool startMinimized)
    {
        if (!OperatingSystem.IsWindows())
        {
            _logger.LogWarning("Windows startup registration is only supported on Windows.");
            return;
        }

        using RegistryKey key = Registry.CurrentUser.CreateSubKey(_runSubKey, writable: true)
            ?? throw new IOException($@"Unable to open registry key HKCU\{_runSubKey}.");

        if (enabled)
        {
            string command = BuildCommandLine(_executablePath, startMinimized);
            // Writing again overwrites the previous command, so toggling startMinimized only needs
            // another call with enabled true.
            key.SetValue(ValueName, command, RegistryValueKind.String);
            _logger.LogInformation("Registered Windows startup entry: {Command}", command);
        }
        else
        {
            // Disabling is idempotent: deleting an absent value does not throw.
            key.DeleteValue(ValueName, throwOnMissingValue: false);
            _logger.LogInformation("Removed Windows startup entry.");
        }
    }
}
