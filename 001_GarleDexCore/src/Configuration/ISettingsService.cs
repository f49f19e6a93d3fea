namespace GarleDex.Core.Configuration;

/// <summary>
/// The live settings: every change goes through a copy that is normalized, saved and then swapped
/// in, after which Changed is raised.
/// </summary>
public interface ISettingsService
{
    AppSettings Current { get; }

    SettingsLoadOutcome LoadOutcome { get; }

    event EventHandler<AppSettings>? Changed;

    event EventHandler<Exception>? SaveFailed;

    Task UpdateAsync(Action<AppSettings> mutate, CancellationToken cancellationToken = default);

    void UpdateDeferred(Action<AppSettings> mutate);

    Task FlushAsync(CancellationToken cancellationToken = default);

    Task<bool> ReloadFromDiskAsync(CancellationToken cancellationToken = default);
}

public interface ISettingsStore
{
    SettingsLoadResult Load();

    Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default);
}

public interface IAppPaths
{
    string DataDirectory { get; }
    string LogsDirectory { get; }
    string SettingsFile { get; }
    string DnsBackupFile { get; }
    string EngineDirectory { get; }
    string UpdatesDirectory { get; }
    bool IsPortableMode { get; }

    void EnsureCreated();
}
