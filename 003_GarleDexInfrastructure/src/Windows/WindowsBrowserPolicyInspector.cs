/*
 * Reads browser DNS-over-HTTPS policy values from the registry and returns one readable line for
 * each policy that turns the feature on. The public method passes a single findings list to each
 * helper, which appends to it. Edge and Chrome share the Chromium check, and Firefox has its own.
 * Unreadable keys are skipped quietly, so an empty result can mean that nothing was set or that
 * nothing could be read.
 */
using Microsoft.Win32;
using System.Runtime.Versioning;
using GarleDex.Core.Interfaces;

namespace GarleDex.Infrastructure.Windows;

[SupportedOSPlatform("windows")]
public sealed class WindowsBrowserPolicyInspector : IBrowserPolicyInspector
{
    public IReadOnlyList<string> InspectConfiguredBrowserDohPolicies()
    {
        // Off Windows there are no browser policy keys to find.
        if (!OperatingSystem.IsWindows())
            return Array.Empty<string>();
        // The call order sets the order of the findings: Edge, then Chrome, then Firefox, with
        // HKLM before HKCU for each. A browser set in both hives gives two entries.
        var findings = new List<string>();
        InspectChromiumPolicy(Registry.LocalMachine, "HKLM", @"SOFTWARE\Policies\Microsoft\Edge", "Microsoft Edge", findings);
        InspectChromiumPolicy(Registry.CurrentUser, "HKCU", @"SOFTWARE\Policies\Microsoft\Edge", "Microsoft Edge", findings);
        InspectChromiumPolicy(Registry.LocalMachine, "HKLM", @"SOFTWARE\Policies\Google\Chrome", "Google Chrome", findings);
        InspectChromiumPolicy(Registry.CurrentUser, "HKCU", @"SOFTWARE\Policies\Google\Chrome", "Google Chrome", findings);
        InspectFirefoxPolicy(Registry.LocalMachine, "HKLM", findings);
        InspectFirefoxPolicy(Registry.CurrentUser, "HKCU", findings);
        return findings;
    }

    private static void InspectChromiumPolicy(RegistryKey hive, string hiveName, string subKeyPath, string browserName, List<string> findings)
    {
        try
        {
            using RegistryKey? key = hive.OpenSubKey(subKeyPath, writable: false);
            // A missing key, a non-string value, blank text or "off" in any case or padding (such
            // as " Off ") adds nothing. Any other mode, such as "automatic", is reported with its
            // untrimmed text.
            if (key?.GetValue("DnsOverHttpsMode") is string mode
                && !string.IsNullOrWhiteSpace(mode)
                && !string.Equals(mode.Trim(), "off", StringComparison.OrdinalIgnoreCase))
            {
                findings.Add($"{browserName} ({hiveName}): DnsOverHttpsMode={mode}");
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Policy key not readable — skip.
        }
    }

    private static void InspectFirefoxPolicy(RegistryKey hive, string hiveName, List<string> findings)
    {
        try
        {
            using RegistryKey? key = hive.OpenSubKey(@"SOFTWARE\Policies\Mozilla\Firefox\DNSOverHTTPS", writable: false);
            // Only an integer (DWORD) value counts: 1 is reported, while 0, a string value or an
            // absent key adds nothing.
            if (key?.GetValue("Enabled") is int enabled && enabled != 0)
            {
                findings.Add($"Mozilla Firefox ({hiveName}): DNSOverHTTPS.Enabled={enabled}");
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
        {
            // Policy key not readable — skip.
        }
    }
}
