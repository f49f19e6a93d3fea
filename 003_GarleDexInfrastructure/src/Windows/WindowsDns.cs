using Microsoft.Win32;

namespace GarleDex.Infrastructure.Windows;

/// <summary>
/// The backup journal that GarleDex.AdapterHelper.exe keeps while it holds the adapters: the
/// multi-string value HKLM\SOFTWARE\Fendatia\GarleDex\AdapterDnsBackupV1, one line per adapter and
/// family, "{adapter-guid}|4|servers" or "{adapter-guid}|6|servers" with comma-separated original
/// servers (none means DHCP).
/// </summary>
public sealed class WindowsDns
{
    public sealed record Record(Guid Adapter, bool V6, string Original);

    public IReadOnlyList<Record> Load()
    {
        if (!OperatingSystem.IsWindows()) return Array.Empty<Record>();
        try
        {
            if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Fendatia\GarleDex", "AdapterDnsBackupV1", null) is not string[] lines)
                return Array.Empty<Record>();
            var records = new List<Record>();
            foreach (var line in lines)
            {
                var parts = line.Split('|');
                // Malformed lines are skipped rather than failing the whole journal.
                if (parts.Length == 3 && Guid.TryParse(parts[0], out var adapter) && parts[1] is "4" or "6")
                    records.Add(new Record(adapter, parts[1] == "6", parts[2]));
            }
            return records;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            return Array.Empty<Record>();
        }
    }
}
