using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;

namespace GarleDex.Infrastructure.Storage;

/// <summary>
/// Persists settings as a single JSON document in the data directory. On any failure to read the document, it
/// falls back to the last-known-good backup; on total failure it yields defaults rather than crashing the engine.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private const int MaxIoAttempts = 4;

    private readonly string _path;
    private readonly string _backupPath;
    private readonly SettingsMigrator _migrator;
    private readonly ILogger<JsonSettingsStore> _logger;

    public JsonSettingsStore(IAppPaths paths, ILogger<JsonSettingsStore> logger, SettingsMigrator? migrator = null)
    {
        _path = paths.SettingsFile;
        _backupPath = _path + ".bak";
        _migrator = migrator ?? new SettingsMigrator();
        _logger = logger;
    }

    /// <inheritdoc />
    public SettingsLoadResult Load()
    {
        if (!File.Exists(_path))
        {
            // First run: nothing persisted yet — not an error.
            return new SettingsLoadResult(new AppSettings(), SettingsLoadOutcome.NotFound);
        }

        // The outcome can also be MigratedInMemory or RefusedNewerDocument; a migrated document is
        // not written back here.
        if (TryRead(_path, out AppSettings? settings, out SettingsLoadOutcome outcome, out string? error, out bool isTransientIoError))
        {
            return new SettingsLoadResult(settings, outcome);
        }

        _logger.LogWarning("Settings file unreadable ({Error}); trying backup.", error);
        if (File.Exists(_backupPath) &&
            TryRead(_backupPath, out settings, out SettingsLoadOutcome backupOutcome, out string? backupError, out _))
        {
            // A lock is not corruption, so the main file is left in place when the read failed
            // only because it was held by another process.
            if (!isTransientIoError)
            {
                PreserveCorrupt();
            }
            return new SettingsLoadResult(settings, SettingsLoadOutcome.RestoredFromBackup, error);
        }

        // Locked with no usable backup: defaults are returned for this run while the file on disk
        // stays untouched for a later attempt.
        if (isTransientIoError)
        {
            return new SettingsLoadResult(new AppSettings(), SettingsLoadOutcome.Defaulted, error);
        }

        string? corruptCopy = PreserveCorrupt();
        // Reached only when the main file is corrupt and the backup is missing or also unreadable;
        // the corrupt file is moved aside so the next save starts clean, and the message names the
        // copy, or ends empty when the move failed.
        return new SettingsLoadResult(new AppSettings(), SettingsLoadOutcome.Defaulted, error + "; preserved as " + corruptCopy);
    }

    /// <inheritdoc />
    public async Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default)
    {
        // A fixed temp name means two concurrent saves share this file; FileShare.None makes the
        // second one fail rather than interleave.
        string tempPath = _path + ".tmp";

        await using (var stream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None))
        {
            await JsonSerializer.SerializeAsync(stream, settings, SettingsJson.Options, cancellationToken).ConfigureAwait(false);
            await stream.FlushAsync(cancellationToken).ConfigureAwait(false);
        }

        // Crash-safe swap: the new file is only promoted once fully written, then mirrored
        // as the last-known-good backup.
        File.Move(tempPath, _path, overwrite: true);
        // The backup is copied from the promoted file, so it is only ever a complete document; if
        // the process dies between the move and the copy, the backup stays one save behind.
        File.Copy(_path, _backupPath, overwrite: true);
    }

    private bool TryRead(string path, out AppSettings? settings, out SettingsLoadOutcome outcome, out string? error, out bool isTransientIoError)
    {
        settings = null;
        outcome = SettingsLoadOutcome.LoadedClean;
        error = null;
        isTransientIoError = false;

        try
        {
            string? json = null;
            // Four attempts with waits of 25, 50 and 75 ms, about 150 ms in all; the last
            // IOException is not caught by the filter and falls to the outer handler instead.
            for (int attempt = 1; attempt <= MaxIoAttempts; attempt++)
            {
                try
                {
                    // Read and Delete sharing let a concurrent save replace the file while it is
                    // open for reading.
                    using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    using var reader = new StreamReader(stream, Encoding.UTF8);
                    json = reader.ReadToEnd();
                    break;
                }
                catch (IOException) when (attempt < MaxIoAttempts)
                {
                    // Another process may be replacing the file (atomic save) — brief delay, then retry.
                    Thread.Sleep(25 * attempt);
                }
            }

            // Null after the loop means no attempt finished reading.
            if (json is null)
            {
                isTransientIoError = true;
                error = "Settings file was locked by another process.";
                return false;
            }

            // Hand-edited files may carry comments and trailing commas; both are accepted instead
            // of being treated as corruption.
            var options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            if (JsonNode.Parse(json, documentOptions: options) is not JsonObject root)
            {
                error = "Root element is not a JSON object.";
                return false;
            }

            // A newer document is still deserialized as is, so any fields this build does not know
            // about are not applied.
            if (SettingsMigrator.ReadVersion(root) > _migrator.TargetVersion)
            {
                // Written by a newer version: skip migration and flag the outcome.
                outcome = SettingsLoadOutcome.RefusedNewerDocument;
            }
            else if (_migrator.Migrate(root))
            {
                outcome = SettingsLoadOutcome.MigratedInMemory;
            }

            settings = root.Deserialize<AppSettings>(SettingsJson.Options);
            if (settings is null)
            {
                error = "Document deserialized to null.";
                return false;
            }

            settings.Normalize();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Locked briefly by another process (e.g. an AV scanner or a racing editor) — signal the
            // caller to back off rather than move aside a file that may still be fine.
            isTransientIoError = true;
            error = ex.Message;
            return false;
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
        {
            error = ex.Message;
            return false;
        }
    }

    private string? PreserveCorrupt()
    {
        // Renamed (never deleted) so the user can inspect or report what went wrong.
        try
        {
            // Second-resolution UTC stamp; two failures within the same second overwrite the same
            // copy.
            string name = $"{Path.GetFileNameWithoutExtension(_path)}.corrupt-{DateTime.UtcNow:yyyyMMddHHmmss}.json";
            string destination = Path.Combine(Path.GetDirectoryName(_path)!, name);
            File.Move(_path, destination, overwrite: true);
            return destination;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Could not preserve corrupt settings file.");
            return null;
        }
    }
}
