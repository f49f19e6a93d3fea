using Microsoft.Win32;

namespace GarleDex.Infrastructure.Windows;

/// <summary>
/// Reads the Windows accent color. DWM stores it as ABGR in HKCU\Software\Microsoft\Windows\DWM\AccentColor.
/// Returns null when the value is missing, not a DWORD, or cannot be read.
/// </summary>
public static class SystemAccent
{
    public static string? TryRead()
    {
        if (!OperatingSystem.IsWindows())
            return null;
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\DWM");
            // The value must be a DWORD; any other kind is ignored and null is returned.
            if (key?.GetValue("AccentColor") is int abgr)
            {
                // The registry returns a signed int, so the bits are reinterpreted as unsigned
                // before shifting.
                return FromAbgr(unchecked((uint)abgr));
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            // Fall through to theme default.
        }
        return null;
    }

    public static string FromAbgr(uint abgr)
    {
        // The low byte is red and the alpha byte is dropped. For example, 0xFF0078D7 gives r=D7,
        // g=78, b=00, which is "#D77800".
        uint r = abgr & 0xFFu;
        uint g = (abgr >> 8) & 0xFFu;
        uint b = (abgr >> 16) & 0xFFu;
        return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"#{r:X2}{g:X2}{b:X2}");
    }
}
