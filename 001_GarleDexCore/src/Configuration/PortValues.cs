using System.Globalization;

namespace GarleDex.Core.Configuration;

/// <summary>
/// Reads a port typed by the user; only whole numbers 1 through 65535 pass, the range
/// DnsSettings.Normalize keeps ListenPort in.
/// </summary>
public static class PortValues
{
    public static bool TryParsePort(string? text, out int port) =>
        int.TryParse(text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out port) && port is >= 1 and <= 65535;
}
