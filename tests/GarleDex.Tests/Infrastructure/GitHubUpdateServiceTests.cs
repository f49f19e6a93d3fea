/*
 * Runs GitHubUpdateService against an HttpListener on loopback that serves whatever bodies the
 * test has put into _routes, keyed by URL path, and returns 404 for anything else. The constructor
 * starts the server and a settings store on a temporary data directory, and points the service's
 * API base address at the server. Tests call Releases (and add download routes) before calling the
 * service, so a check reads the releases JSON and a download fetches the installer and its
 * SHA256SUMS file from the same server. Dispose closes the listener, which ends the serve loop,
 * and deletes the temporary directory.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging.Abstractions;
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;
using GarleDex.Core.Services;
using GarleDex.Infrastructure.Storage;
using GarleDex.Infrastructure.Updates;

namespace GarleDex.Tests.Infrastructure;

/// <summary>Runs the update service against a loopback HTTP server that plays the releases API.</summary>
public sealed class GitHubUpdateServiceTests : IDisposable
{
    /// <summary>
    /// Served as the installer. Its length is written as the asset size and its SHA-256 goes into
    /// the checksum file.
    /// </summary>
    private static readonly byte[] Package = Encoding.ASCII.GetBytes("installer bytes");
    private readonly AppPaths _paths = new(Directory.CreateTempSubdirectory("garledex-update-").FullName);
    /// <summary>
    /// Written by test methods and read by the serve loop running on another task.
    /// </summary>
    private readonly Dictionary<string, byte[]> _routes = new();
    private readonly HttpListener _listener = new();
    private readonly string _base;
    private readonly SettingsService _settings;
    private readonly GitHubUpdateService _updates;

    public GitHubUpdateServiceTests()
    {
        // Binding to port 0 lets the OS pick a free port. The probe is then stopped and that port
        // is handed to HttpListener, which needs a fixed prefix.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _base = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _listener.Prefixes.Add(_base);
        _listener.Start();
        // The serve loop runs in the background until the listener is closed.
        _ = Task.Run(ServeAsync);

        _paths.EnsureCreated();
        var initial = new AppSettings();
        // Owner "owner" makes the service request /repos/owner/GarleDex/releases, the path
        // Releases fills.
        initial.Updates.RepositoryOwner = "owner";
        var store = new JsonSettingsStore(_paths, NullLogger<JsonSettingsStore>.Instance);
        _settings = new SettingsService(store, NullLogger<SettingsService>.Instance, new SettingsLoadResult(initial, SettingsLoadOutcome.LoadedClean));
        _updates = new GitHubUpdateService(NullLogger<GitHubUpdateService>.Instance, _paths, _settings, apiBaseAddress: _base);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // Once Dispose closes the listener, GetContextAsync throws and the loop returns.
            try { context = await _listener.GetContextAsync(); } catch (Exception) { return; }
            var found = _routes.TryGetValue(context.Request.Url!.AbsolutePath, out var body);
            context.Response.StatusCode = found ? 200 : 404;
            if (found) await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        }
    }

    /// <summary>
    /// Builds the releases JSON array. Each release has an installer asset and a SHA256SUMS.txt
    /// asset whose download URLs point back to this server under /dl/. With no arguments the body
    /// is "[]".
    /// </summary>
    private void Releases(params (string Tag, bool Pre)[] releases) =>
        _routes["/repos/owner/GarleDex/releases"] = Encoding.UTF8.GetBytes("[" + string.Join(",", releases.Select(r =>
            $$"""{"tag_name":"{{r.Tag}}","prerelease":{{(r.Pre ? "true" : "false")}},"draft":false,"published_at":"2026-01-02T00:00:00Z","html_url":"{{_base}}r","assets":[""" +
            $$"""{"name":"GarleDex-Setup.exe","browser_download_url":"{{_base}}dl/GarleDex-Setup.exe","size":{{Package.Length}}},""" +
            $$"""{"name":"SHA256SUMS.txt","browser_download_url":"{{_base}}dl/SHA256SUMS.txt","size":80}]}"""))+ "]");

    public void Dispose()
    {
        // The listener is closed first so the serve loop stops before the services and directory
        // are disposed.
        _listener.Close();
        _updates.Dispose();
        _settings.Dispose();
        Directory.Delete(_paths.DataDirectory, recursive: true);
    }

    [Fact]
    public async Task Newer_stable_release_is_reported_with_its_installer()
    {
        // Only 999.1.0 is both stable and newer than the running version: the beta is a prerelease
        // and v0.1.0 is older. The reported Version drops the "v" prefix.
        Releases(("v999.1.0", false), ("v999.2.0-beta.1", true), ("v0.1.0", false));
        UpdateCheckResult? raised = null;
        _updates.UpdateCheckCompleted += (_, r) => raised = r;

        var result = await _updates.CheckForUpdatesAsync();

        Assert.Equal(UpdateCheckStatus.UpdateAvailable, result.Status);
        Assert.Equal("999.1.0", result.Release!.Version);
        Assert.Equal(UpdatePackageKind.InstallerExe, result.Release.PreferredAsset!.Kind);
        // The UpdateCheckCompleted event carries the same result object the call returned.
        Assert.Same(result, raised);
        // Allowing prereleases makes the newer beta the chosen release.
        Assert.Equal("999.2.0-beta.1", (await _updates.CheckForUpdatesAsync(includePrereleases: true)).Release!.Version);
    }

    [Fact]
    public async Task No_newer_release_reports_up_to_date_and_no_release_reports_none_published()
    {
        // An older release gives UpToDate, while an empty array gives NoReleasesPublished instead.
        Releases(("v0.0.1", false));
        Assert.Equal(UpdateCheckStatus.UpToDate, (await _updates.CheckForUpdatesAsync()).Status);
        Releases();
        Assert.Equal(UpdateCheckStatus.NoReleasesPublished, (await _updates.CheckForUpdatesAsync()).Status);
    }

    [Fact]
    public async Task Download_is_kept_only_when_its_hash_matches_the_published_one()
    {
        Releases(("v999.1.0", false));
        _routes["/dl/GarleDex-Setup.exe"] = Package;
        // The checksum line is "HASH  filename", with the uppercase hex Convert.ToHexString
        // produces.
        _routes["/dl/SHA256SUMS.txt"] = Encoding.ASCII.GetBytes($"{Convert.ToHexString(SHA256.HashData(Package))}  GarleDex-Setup.exe\n");
        var release = (await _updates.CheckForUpdatesAsync()).Release!;

        var prepared = await _updates.DownloadAndPrepareAsync(release);
        Assert.True(prepared.ChecksumVerified);
        // The verified package is written under the updates directory with the served bytes
        // intact.
        Assert.StartsWith(_paths.UpdatesDirectory, prepared.PackagePath);
        Assert.Equal(Package, File.ReadAllBytes(prepared.PackagePath));

        // The checksum no longer matches the package's hash, so preparing must throw
        // InvalidDataException and must not leave the downloaded file behind.
        _routes["/dl/SHA256SUMS.txt"] = Encoding.ASCII.GetBytes($"{new string('0', 64)}  GarleDex-Setup.exe\n");
        await Assert.ThrowsAsync<InvalidDataException>(() => _updates.DownloadAndPrepareAsync(release));
        Assert.False(File.Exists(prepared.PackagePath));
    }
}
