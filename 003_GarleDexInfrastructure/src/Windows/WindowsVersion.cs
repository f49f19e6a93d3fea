using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace GarleDex.Infrastructure.Windows;

/// <summary>
/// The operating system as shown to the user, e.g. "Windows 11 Pro 24H2 (build 26100.2605)".
/// </summary>
public static class WindowsVersion
{
    private static readonly Lazy<string> Name = new(Read);

    public static string DisplayName => Name.Value;

    private static string Read()
    {
        if (!OperatingSystem.IsWindows())
            return RuntimeInformation.OSDescription;

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            var product = key?.GetValue("ProductName") as string ?? "Windows";
            var release = key?.GetValue("DisplayVersion") as string;
            var build = Environment.OSVersion.Version.Build;
            // Windows 11 still reports "Windows 10" as its product name; build 22000 is the first
            // Windows 11 build.
            if (build >= 22000)
                product = product.Replace("Windows 10", "Windows 11", StringComparison.Ordinal);
            var ubr = key?.GetValue("UBR") is int revision ? "." + revision : "";
            return $"{product}{(string.IsNullOrWhiteSpace(release) ? "" : " " + release)} (build {build}{ubr})";
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return RuntimeInformation.OSDescription;
        }
    }
}
