/*
 * Tests run the JSON settings store and the settings service against a temporary data directory.
 * They check that saves go through the service and read back through a fresh store, that hand
 * edits are picked up on reload, that a flush waits for a deferred save already under way, and
 * that unreadable files are recovered from the backup or replaced by defaults. A wrapper store
 * holds each save open so the test controls when the write proceeds.
 */
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging.Abstractions;
using GarleDex.Core.Configuration;
using GarleDex.Core.Services;
using GarleDex.Infrastructure.Storage;

namespace GarleDex.Tests.Infrastructure;

public sealed class SettingsStoreTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own directory, which Dispose
    /// removes recursively.
    /// </summary>
    private readonly AppPaths _paths = new(Directory.CreateTempSubdirectory("garledex-settings-").FullName);
    private JsonSettingsStore Store() => new(_paths, NullLogger<JsonSettingsStore>.Instance);

    public void Dispose() => Directory.Delete(_paths.DataDirectory, recursive: true);

    [Fact]
    public async Task Settings_service_saves_through_the_store_and_reloads_an_edited_file()
    {
        var store = Store();
        using var service = new SettingsService(store, NullLogger<SettingsService>.Instance, store.Load());
        await service.UpdateAsync(s => s.Dns.ListenPort = 5454);
        // A separate store reads the file from disk, so this proves the value was written rather
        // than held in memory.
        Assert.Equal(5454, Store().Load().Settings.Dns.ListenPort);
        Assert.True(File.Exists(_paths.SettingsFile + ".bak"));

        var json = JsonNode.Parse(File.ReadAllText(_paths.SettingsFile))!;
        json["Dns"]!["ListenPort"] = 5455;
        File.WriteAllText(_paths.SettingsFile, json.ToJsonString());
        Assert.True(await service.ReloadFromDiskAsync());
        Assert.Equal(5455, service.Current.Dns.ListenPort);
    }

    [Fact]
    public async Task Flush_waits_for_a_deferred_save_that_a_timer_tick_has_already_started()
    {
        var store = new HeldStore(Store());
        using var service = new SettingsService(store, NullLogger<SettingsService>.Instance, store.Load());
        service.UpdateDeferred(s => s.Dns.ListenPort = 5456);
        // Waits until the deferred save is inside SaveAsync; the five-second limit turns a missing
        // tick into a failure instead of a hang.
        await store.Entered.Task.WaitAsync(TimeSpan.FromSeconds(5));

        var flush = service.FlushAsync();
        // The flush must stay pending while the held save is blocked on Release.
        Assert.False(flush.IsCompleted);
        store.Release.SetResult();
        await flush;
        Assert.Equal(5456, Store().Load().Settings.Dns.ListenPort);
    }

    [Fact]
    public async Task Corrupt_file_is_restored_from_the_backup_and_kept_aside()
    {
        var store = Store();
        var settings = new AppSettings();
        settings.Dns.ListenPort = 5454;
        await store.SaveAsync(settings);
        // Truncated JSON leaves the main file unparseable; the assertions expect 5454 to come back
        // from the backup.
        File.WriteAllText(_paths.SettingsFile, "{ \"Dns\": ");

        var result = store.Load();
        Assert.Equal(SettingsLoadOutcome.RestoredFromBackup, result.Outcome);
        Assert.Equal(5454, result.Settings.Dns.ListenPort);
        Assert.Single(Directory.GetFiles(_paths.DataDirectory, "settings.corrupt-*.json"));
    }

    [Fact]
    public void Corrupt_file_without_backup_gives_defaults_and_is_moved_aside()
    {
        // An array is valid JSON but not a settings object, so it counts as corrupt; with no
        // backup, Load gives defaults, where the port is 53.
        File.WriteAllText(_paths.SettingsFile, "[1, 2]");

        var result = Store().Load();
        Assert.Equal(SettingsLoadOutcome.Defaulted, result.Outcome);
        Assert.Equal(53, result.Settings.Dns.ListenPort);
        Assert.False(File.Exists(_paths.SettingsFile));
        Assert.Single(Directory.GetFiles(_paths.DataDirectory, "settings.corrupt-*.json"));
    }

    private sealed class HeldStore(JsonSettingsStore inner) : ISettingsStore
    {
        /// <summary>
        /// Asynchronous continuations keep the awaiting save from running inline inside SetResult
        /// on the test's thread.
        /// </summary>
        public TaskCompletionSource Entered { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        public TaskCompletionSource Release { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public SettingsLoadResult Load() => inner.Load();

        public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
        {
            // TrySetResult lets later saves pass this line without throwing.
            Entered.TrySetResult();
            await Release.Task;
            await inner.SaveAsync(settings, cancellationToken);
        }
    }
}
