namespace GarleDex.Core.Configuration;

/// <summary>
/// Where GarleDex keeps its files: a data folder given by GARLEDEX_DATA_DIR (portable mode), or
/// GarleDex under the machine-wide application data folder.
/// </summary>
public sealed class AppPaths : IAppPaths
{
    public AppPaths(string? dataDirectoryOverride)
    {
        IsPortableMode = !string.IsNullOrWhiteSpace(dataDirectoryOverride);
        DataDirectory = IsPortableMode
            ? Path.GetFullPath(dataDirectoryOverride!)
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "GarleDex");
        LogsDirectory = Path.Combine(DataDirectory, "logs");
        SettingsFile = Path.Combine(DataDirectory, "settings.json");
        DnsBackupFile = Path.Combine(DataDirectory, "dns-backup.json");
        EngineDirectory = Path.Combine(DataDirectory, "engine");
        UpdatesDirectory = Path.Combine(DataDirectory, "updates");
    }

    public string DataDirectory { get; }
    public string LogsDirectory { get; }
    public string SettingsFile { get; }
    public string DnsBackupFile { get; }
    public string EngineDirectory { get; }
    public string UpdatesDirectory { get; }
    public bool IsPortableMode { get; }

    public void EnsureCreated()
    {
        Directory.CreateDirectory(DataDirectory);
        Directory.CreateDirectory(LogsDirectory);
        Directory.CreateDirectory(EngineDirectory);
        Directory.CreateDirectory(UpdatesDirectory);
    }
}
