/*
 * Finds the newest release of the configured repository through the GitHub releases API, downloads
 * its package while hashing it, and starts either the installer or a script that copies new files
 * in after this process exits. CheckForUpdatesAsync runs CheckCoreAsync, which reduces the release
 * list to one UpdateReleaseInfo through ParseRelease, and then publishes the result to
 * LatestResult, the deferred settings and UpdateCheckCompleted. DownloadAndPrepareAsync takes a
 * release from such a result and returns a PreparedUpdatePackage, which LaunchPreparedUpdate then
 * consumes through its package path, kind and staging folder. Every request is built by
 * CreateRequest, and the HttpClient is disposed only when this service created it.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Net;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.Core.Services;

namespace GarleDex.Infrastructure.Updates;

/// <summary>
/// Checks the releases of the repository named in UpdateSettings, downloads the chosen package
/// into UpdatesDirectory with its SHA-256 checked against the release's checksum file, and starts
/// the installer (or, for the portable build, a script that copies the new files in after exit).
/// </summary>
public sealed class GitHubUpdateService : IUpdateService, IDisposable
{
    /// <summary>
    /// Used when no address is passed. The constructor adds a trailing slash to any address so that
    /// relative release paths are appended to it rather than replacing its last segment.
    /// </summary>
    public const string DefaultApiBaseAddress = "https://api.github.com/";

    private readonly ILogger<GitHubUpdateService> _logger;
    private readonly IAppPaths _paths;
    private readonly ISettingsService _settings;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the client itself. Dispose checks it so that an
    /// injected client stays usable by its owner.
    /// </summary>
    private readonly bool _ownsHttp;
    private readonly Uri _apiBase;

    public GitHubUpdateService(
        ILogger<GitHubUpdateService> logger,
        IAppPaths paths,
        ISettingsService settings,
        HttpClient? httpClient = null,
        string apiBaseAddress = DefaultApiBaseAddress)
    {
        _logger = logger;
        _paths = paths;
        _settings = settings;
        _ownsHttp = httpClient is null;
        // Only a client created here gets the ten-minute timeout; an injected client keeps its own
        // settings.
        _http = httpClient ?? new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        _apiBase = new Uri(apiBaseAddress.EndsWith('/') ? apiBaseAddress : apiBaseAddress + "/");
        // Comes from the informational version of the entry assembly, or of this library's
        // assembly when there is no entry assembly. NormalizeVersion receives null if the
        // attribute is missing.
        CurrentVersion = AppVersionComparer.NormalizeVersion(
            (Assembly.GetEntryAssembly() ?? typeof(GitHubUpdateService).Assembly)
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion);
    }

    public string CurrentVersion { get; }

    /// <summary>Null until the first check completes; callers test for that.</summary>
    public UpdateCheckResult LatestResult { get; private set; } = null!;

    public event EventHandler<UpdateCheckResult>? UpdateCheckCompleted;

    /// <summary>
    /// Stores the result before recording its time and raising the event, so handlers already see
    /// LatestResult set. If the caller cancels, the exception propagates and LatestResult and the
    /// settings stay unchanged.
    /// </summary>
    public async Task<UpdateCheckResult> CheckForUpdatesAsync(bool includePrereleases = false, CancellationToken cancellationToken = default)
    {
        var result = await CheckCoreAsync(includePrereleases, cancellationToken).ConfigureAwait(false);
        LatestResult = result;
        // The stored time is the moment the check began, captured in CheckCoreAsync, not the
        // moment it finished.
        _settings.UpdateDeferred(s => s.Updates.LastCheckedUtc = result.CheckedAtUtc);
        UpdateCheckCompleted?.Invoke(this, result);
        return result;
    }

    private async Task<UpdateCheckResult> CheckCoreAsync(bool includePrereleases, CancellationToken ct)
    {
        // Taken once so that every result of this check carries the same timestamp.
        var now = DateTimeOffset.UtcNow;
        var updates = _settings.Current.Updates;
        // A blank owner means no release channel is set.
        if (string.IsNullOrWhiteSpace(updates.RepositoryOwner))
            return new UpdateCheckResult(UpdateCheckStatus.NoReleasesPublished, CurrentVersion, null, now);

        try
        {
            // Owner and name are escaped separately, so a slash inside either cannot change the
            // path. Only one page of at most 30 releases is requested.
            using var request = CreateRequest(new Uri(_apiBase,
                $"repos/{Uri.EscapeDataString(updates.RepositoryOwner)}/{Uri.EscapeDataString(updates.RepositoryName)}/releases?per_page=30"));
            using var response = await _http.SendAsync(request, ct).ConfigureAwait(false);
            // A 403 or 429 counts as rate limiting only when X-RateLimit-Remaining is exactly "0".
            // Any other 403 or 429 falls through to the generic HTTP error below.
            if (response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.TooManyRequests &&
                response.Headers.TryGetValues("X-RateLimit-Remaining", out var remaining) && remaining.FirstOrDefault() == "0")
                return new UpdateCheckResult(UpdateCheckStatus.RateLimited, CurrentVersion, null, now);
            // A 404 is reported as no releases rather than as an error.
            if (response.StatusCode == HttpStatusCode.NotFound)
                return new UpdateCheckResult(UpdateCheckStatus.NoReleasesPublished, CurrentVersion, null, now);
            if (!response.IsSuccessStatusCode)
                return new UpdateCheckResult(UpdateCheckStatus.Error, CurrentVersion, null, now, $"Release check failed: HTTP {(int)response.StatusCode}.");

            await using var body = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var doc = await JsonDocument.ParseAsync(body, cancellationToken: ct).ConfigureAwait(false);
            // Drafts are always dropped, and prereleases are dropped unless requested. The
            // remaining releases are folded down to the highest normalized version, and on a tie
            // the earlier one is kept. A missing draft or prerelease property throws
            // KeyNotFoundException, and a root that is not an array throws
            // InvalidOperationException; the catch below turns both into an Error result.
            var latest = doc.RootElement.EnumerateArray()
                .Where(r => !r.GetProperty("draft").GetBoolean() && (includePrereleases || !r.GetProperty("prerelease").GetBoolean()))
                .Select(ParseRelease)
                .Aggregate((UpdateReleaseInfo?)null, (best, r) => best is null || AppVersionComparer.Compare(r.Version, best.Version) > 0 ? r : best);
            if (latest is null)
                return new UpdateCheckResult(UpdateCheckStatus.NoReleasesPublished, CurrentVersion, null, now);

            // UpToDate still carries the latest release, so callers can show it even when it is
            // not newer.
            return AppVersionComparer.IsNewer(latest.Version, CurrentVersion)
                ? new UpdateCheckResult(UpdateCheckStatus.UpdateAvailable, CurrentVersion, latest, now)
                : new UpdateCheckResult(UpdateCheckStatus.UpToDate, CurrentVersion, latest, now);
        }
        catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException or KeyNotFoundException
                                       || (ex is TaskCanceledException && !ct.IsCancellationRequested))
        {
            // Reached on network, JSON and shape errors and on timeouts. A TaskCanceledException
            // caused by the caller's own token is excluded by the filter and propagates instead.
            _logger.LogWarning(ex, "Update check failed.");
            return new UpdateCheckResult(UpdateCheckStatus.Error, CurrentVersion, null, now, ex.Message);
        }
    }

    /// <summary>
    /// Takes the first asset whose name contains "sha256" or "checksum", ignoring case, as the
    /// checksum list. The package is the first asset ending in the preferred extension, or else the
    /// first ending in the other one. When neither exists, the release's asset is null, and
    /// DownloadAndPrepareAsync rejects it.
    /// </summary>
    private UpdateReleaseInfo ParseRelease(JsonElement r)
    {
        var tag = r.GetProperty("tag_name").GetString() ?? "";
        var assets = r.TryGetProperty("assets", out var list) ? list.EnumerateArray().ToList() : [];
        string? checksums = assets
            .Where(a => Name(a).Contains("sha256", StringComparison.OrdinalIgnoreCase) || Name(a).Contains("checksum", StringComparison.OrdinalIgnoreCase))
            .Select(a => a.GetProperty("browser_download_url").GetString())
            .FirstOrDefault();
        // The portable build updates from the zip, an installed one from the installer.
        var preferred = _paths.IsPortableMode ? new[] { ".zip", ".exe" } : new[] { ".exe", ".zip" };
        // FirstOrDefault over JsonElements yields a default element with ValueKind Undefined when
        // nothing matches, so the ValueKind test selects the first extension that actually found
        // an asset. Example: a portable build whose release has only setup.exe gets setup.exe as
        // an InstallerExe.
        var package = preferred
            .Select(ext => assets.FirstOrDefault(a => Name(a).EndsWith(ext, StringComparison.OrdinalIgnoreCase)))
            .FirstOrDefault(a => a.ValueKind == JsonValueKind.Object);
        // The kind follows the chosen file's extension, not the running mode. A missing size
        // becomes 0.
        var asset = package.ValueKind != JsonValueKind.Object ? null : new UpdateAssetInfo(
            Name(package),
            package.GetProperty("browser_download_url").GetString() ?? "",
            package.TryGetProperty("size", out var size) ? size.GetInt64() : 0,
            Name(package).EndsWith(".zip", StringComparison.OrdinalIgnoreCase) ? UpdatePackageKind.PortableZip : UpdatePackageKind.InstallerExe,
            checksums);
        // A missing or unparsable published_at becomes DateTimeOffset.MinValue. The normalized tag
        // is the version that checks and staging folders use.
        return new UpdateReleaseInfo(
            tag,
            AppVersionComparer.NormalizeVersion(tag),
            r.TryGetProperty("name", out var name) ? name.GetString() : null,
            r.TryGetProperty("body", out var body) ? body.GetString() : null,
            r.TryGetProperty("published_at", out var published) && published.TryGetDateTimeOffset(out var at) ? at : DateTimeOffset.MinValue,
            r.TryGetProperty("html_url", out var html) ? html.GetString() ?? "" : "",
            r.GetProperty("prerelease").GetBoolean(),
            asset);

        static string Name(JsonElement a) => a.GetProperty("name").GetString() ?? "";
    }

    /// <summary>
    /// Recreates the staging folder, fetches the checksum list before the package, streams the
    /// package to disk while hashing it and reporting progress, and deletes the file when the
    /// hashes differ. Without a checksum URL the package is accepted unverified, and the returned
    /// record says so.
    /// </summary>
    public async Task<PreparedUpdatePackage> DownloadAndPrepareAsync(UpdateReleaseInfo release, IProgress<UpdateDownloadProgress>? progress = null, CancellationToken cancellationToken = default)
    {
        var asset = release.PreferredAsset ?? throw new InvalidDataException("The release has no downloadable package.");
        // Characters that are invalid in file names are removed from the version; for example
        // "1.2:3" becomes folder "1.23". An existing folder for the same version is deleted
        // together with everything in it.
        var staging = Path.Combine(_paths.UpdatesDirectory, string.Concat(release.Version.Split(Path.GetInvalidFileNameChars())));
        if (Directory.Exists(staging)) Directory.Delete(staging, recursive: true);
        Directory.CreateDirectory(staging);
        // Only the file name is used, so a crafted asset name cannot leave the staging folder.
        var packagePath = Path.Combine(staging, Path.GetFileName(asset.FileName));

        string? expected = null;
        if (asset.ChecksumsUrl is not null)
        {
            using var request = CreateRequest(new Uri(asset.ChecksumsUrl));
            using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            // If the checksum download fails, an HttpRequestException is thrown before the package
            // is fetched.
            response.EnsureSuccessStatusCode();
            // Example: "AB12  *setup.exe" splits into "AB12" and "*setup.exe". The star is trimmed
            // and the name is compared ignoring case. A line holding only a hash matches any
            // asset, and the first matching line wins.
            var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Lines read "<hex>  <file name>" (sha256sum format); a one-line file may hold the hash alone.
            expected = text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(l => l.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                .Where(p => p.Length == 1 || p[1].TrimStart('*').Equals(asset.FileName, StringComparison.OrdinalIgnoreCase))
                .Select(p => p[0].ToUpperInvariant())
                .FirstOrDefault()
                ?? throw new InvalidDataException($"The checksum file does not list {asset.FileName}.");
        }

        string actual;
        // ResponseHeadersRead lets the body stream through the loop below instead of being
        // buffered in memory first.
        using (var request = CreateRequest(new Uri(asset.DownloadUrl)))
        using (var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            // Without a Content-Length header, the size from the release listing is used. That
            // size is 0 when it was missing, which turns off the percentage, the remaining time
            // and the final report based on done == total.
            var total = response.Content.Headers.ContentLength ?? asset.SizeBytes;
            await using var source = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var target = new FileStream(packagePath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, useAsync: true);
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            var buffer = new byte[81920];
            var clock = Stopwatch.StartNew();
            long done = 0, lastBytes = 0;
            var lastReport = TimeSpan.Zero;
            int read;
            while ((read = await source.ReadAsync(buffer, cancellationToken).ConfigureAwait(false)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
                // Hashing each chunk as it is written means the file does not have to be read
                // again afterwards.
                hash.AppendData(buffer, 0, read);
                done += read;
                // Reports at most four times a second, plus once at the end.
                var elapsed = clock.Elapsed;
                if (progress is not null && (elapsed - lastReport >= TimeSpan.FromMilliseconds(250) || done == total))
                {
                    // Speeds are in bytes per second, and the 0.001 floor avoids dividing by zero.
                    // Example: 1,000,000 bytes since a report 0.25 s ago give 4,000,000 B/s
                    // instant. 3,000,000 bytes after 1.5 s give 2,000,000 B/s average, and with a
                    // total of 9,000,000 the remaining 6,000,000 bytes give 3 s left.
                    var instant = (done - lastBytes) / Math.Max((elapsed - lastReport).TotalSeconds, 0.001);
                    var average = done / Math.Max(elapsed.TotalSeconds, 0.001);
                    progress.Report(new UpdateDownloadProgress(done, total, total > 0 ? done * 100.0 / total : 0, instant, average,
                        total > 0 && average > 0 ? TimeSpan.FromSeconds((total - done) / average) : null));
                    lastReport = elapsed;
                    lastBytes = done;
                }
            }
            // Upper-case hex, like the upper-cased expected value, although the comparison below
            // ignores case anyway.
            actual = Convert.ToHexString(hash.GetHashAndReset());
        }

        if (expected is not null && !string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
        {
            // A package that does not match its published hash is never kept.
            File.Delete(packagePath);
            throw new InvalidDataException($"Checksum mismatch for {asset.FileName}: expected {expected}, got {actual}.");
        }

        _logger.LogInformation("Update {Version} downloaded to {Path} (checksum {State}).", release.Version, packagePath, expected is null ? "not published" : "verified");
        // The verified flag is true only when a checksum was published and matched, since a
        // mismatch has already thrown.
        return new PreparedUpdatePackage(release.Version, packagePath, asset.Kind, staging, expected is not null, expected, actual);
    }

    /// <summary>
    /// Returns true once the installer or the script has started, not when installation finishes.
    /// Caught errors come back through errorMessage rather than as exceptions. The script waits for
    /// this process to exit, so a portable update is applied only after the application ends.
    /// </summary>
    public bool LaunchPreparedUpdate(PreparedUpdatePackage package, out string? errorMessage)
    {
        errorMessage = null;
        if (!OperatingSystem.IsWindows())
        {
            errorMessage = "Installing updates is only supported on Windows.";
            return false;
        }

        if (!File.Exists(package.PackagePath))
        {
            errorMessage = "The downloaded update package is missing.";
            return false;
        }

        try
        {
            // The installer is started through the shell, so an elevation request in its manifest
            // can raise the UAC prompt.
            if (package.Kind == UpdatePackageKind.InstallerExe)
            {
                Process.Start(new ProcessStartInfo(package.PackagePath) { UseShellExecute = true });
                return true;
            }

            // The running files cannot be replaced, so a script waits for this process to exit,
            // copies the extracted files over the install folder and starts the app again.
            var extracted = Path.Combine(package.StagingDirectory, "extracted");
            // Removing an earlier extraction keeps ExtractToDirectory from failing on files that
            // already exist.
            if (Directory.Exists(extracted)) Directory.Delete(extracted, recursive: true);
            ZipFile.ExtractToDirectory(package.PackagePath, extracted);
            // The trailing separator is trimmed because a quoted path ending in a backslash would
            // escape the closing quote on the robocopy command line.
            var appDir = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            var exe = Environment.ProcessPath ?? Path.Combine(appDir, "GarleDex.exe");
            var pid = Environment.ProcessId.ToString(CultureInfo.InvariantCulture);
            var script = Path.Combine(package.StagingDirectory, "apply-update.cmd");
            // The script checks once a second whether tasklist still lists this PID. Then robocopy
            // copies the extracted tree, including subfolders, retrying locked files three times
            // one second apart, and start relaunches the executable.
            File.WriteAllText(script, string.Join("\r\n",
                "@echo off",
                ":wait",
                $"tasklist /FI \"PID eq {pid}\" | find \"{pid}\" >nul && (timeout /t 1 /nobreak >nul & goto wait)",
                $"robocopy \"{extracted}\" \"{appDir}\" /E /R:3 /W:1 >nul",
                $"start \"\" \"{exe}\"",
                ""));
            // The script runs hidden and without shell execution, so it runs with this process's
            // rights and no elevation is requested.
            Process.Start(new ProcessStartInfo("cmd.exe", $"/c \"{script}\"") { UseShellExecute = false, CreateNoWindow = true });
            return true;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            _logger.LogError(ex, "Launching the update failed.");
            errorMessage = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Every request, including asset and checksum downloads, carries a product token with the
    /// current version and asks for the GitHub JSON media type.
    /// </summary>
    private HttpRequestMessage CreateRequest(Uri uri)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, uri);
        // GitHub rejects requests without a User-Agent.
        request.Headers.UserAgent.Add(new ProductInfoHeaderValue("GarleDex", CurrentVersion));
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/vnd.github+json"));
        return request;
    }

    public void Dispose()
    {
        if (_ownsHttp) _http.Dispose();
    }
}
