/*
 * Looks up reverse DNS, organization and country for client IP addresses in the background and
 * keeps the results in a time-limited cache that is also saved to a JSON file. Callers check
 * TryGetCached first and call EnqueueLookup on a miss. Accepted addresses pass through a bounded
 * channel to a single worker, started by Resume, which spaces out lookups, queries DNS and then up
 * to three HTTP services in turn, stores the result and raises EnrichmentReady. The _inFlight set
 * is shared by the enqueue side, the channel's drop callback and the worker, so an address is
 * queued at most once at a time. Pause only stops new work, while Dispose completes the queue,
 * cancels the worker and forces a final save.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.Core.Security;

namespace GarleDex.Network.Monitoring;

/// <summary>
/// Resolves opt-in organization / ISP name + reverse DNS (PTR) for client source IPs.
/// - Everything OFF by default unless explicitly enabled via <see cref="Resume"/>; <see cref="Pause"/> turns it off again.
/// - LAN, link-local, loopback, RFC1918, and LocalOnly IPs are NEVER sent externally.
/// - Cache TTL is 7 days. Entries loaded from the cache file are validated.
/// - Failed lookups are cached in memory too, so the same IP is not queried again and again.
/// </summary>
public sealed class IpEnrichmentService : IIpEnrichmentService, IDisposable
{
    /// <summary>
    /// Entries older than this count as misses, are skipped on load and are left out of saves.
    /// </summary>
    private static readonly TimeSpan CacheTtl = TimeSpan.FromDays(7);
    /// <summary>
    /// Minimum gap between the starts of consecutive lookups in the worker; one lookup may issue up
    /// to three HTTP requests.
    /// </summary>
    private static readonly TimeSpan MinHttpInterval = TimeSpan.FromMilliseconds(400);
    /// <summary>
    /// Limits non-forced disk saves, so a burst of results writes the file at most once per
    /// interval.
    /// </summary>
    private static readonly TimeSpan DiskSaveInterval = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Cap applied when loading, when pruning before an insert, and when saving.
    /// </summary>
    private const int MaxCachedEntries = 4096;

    /// <summary>
    /// Keyed by the trimmed IP text and compared case-insensitively, so IPv6 hex digits match in
    /// either case.
    /// </summary>
    private readonly ConcurrentDictionary<string, IpEnrichmentInfo> _cache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Used as a concurrent set of addresses that are queued or being processed; the byte value is
    /// never read.
    /// </summary>
    private readonly ConcurrentDictionary<string, byte> _inFlight = new(StringComparer.OrdinalIgnoreCase);
    private readonly ILogger<IpEnrichmentService> _logger;
    private readonly CancellationTokenSource _disposeCts = new();
    private readonly string? _cacheFilePath;
    private readonly HttpClient _http;
    private readonly Channel<string> _queue;
    private readonly object _diskLock = new();
    private Task? _workerTask;
    private DateTimeOffset _lastSavedAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Set after each new result and cleared only by a successful save, which lets
    /// MaybeFlushDiskCache return early when nothing changed.
    /// </summary>
    private volatile bool _dirty;
    private volatile bool _isEnabled;
    /// <summary>
    /// Holds 0 while live and 1 after Dispose; it is an int so Interlocked.Exchange can make
    /// Dispose run its body once.
    /// </summary>
    private int _disposed;

    public event EventHandler<IpEnrichmentInfo>? EnrichmentReady;

    public IpEnrichmentService(ILogger<IpEnrichmentService> logger, IAppPaths? paths = null)
    {
        _logger = logger;
        // Without IAppPaths the path is null, and every load and save returns early, so the cache
        // lives in memory only.
        _cacheFilePath = paths is not null
            ? Path.Combine(paths.DataDirectory, "ip-org-cache.json")
            : null;

        // Holds at most 128 pending addresses; when it is full the oldest is dropped, and the
        // callback clears its in-flight mark so a later EnqueueLookup can queue it again.
        _queue = Channel.CreateBounded<string>(new BoundedChannelOptions(128)
        {
            FullMode = BoundedChannelFullMode.DropOldest,
            SingleReader = true
        }, droppedIp => _inFlight.TryRemove(droppedIp, out _));

        _http = new HttpClient(new SocketsHttpHandler
        {
            UseProxy = false,
            PooledConnectionLifetime = TimeSpan.FromMinutes(5)
        })
        {
            // A request that runs past three seconds surfaces as TaskCanceledException, which the
            // query helpers swallow.
            Timeout = TimeSpan.FromSeconds(3)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("GarleDex/1.8.7");

        // Runs synchronously, so construction waits for the cache file to be read.
        LoadDiskCache();
    }

    /// <summary>
    /// Returns true only for an entry within the TTL. An expired entry is removed as a side effect,
    /// so the next EnqueueLookup fetches it again.
    /// </summary>
    public bool TryGetCached(string ip, out IpEnrichmentInfo? info)
    {
        info = null;
        if (string.IsNullOrWhiteSpace(ip)) return false;

        if (_cache.TryGetValue(ip.Trim(), out IpEnrichmentInfo? cached)
            && DateTimeOffset.UtcNow - cached.CachedAtUtc <= CacheTtl)
        {
            info = cached;
            return true;
        }

        // Here cached is non-null only when the entry exists but has expired.
        if (cached is not null)
            _cache.TryRemove(ip.Trim(), out _);

        return false;
    }

    /// <summary>
    /// Quietly ignores the request while paused or disposed, for blank or unparsable text, for
    /// addresses the LAN/local check matches, and for addresses already fresh in the cache or
    /// already in flight; padded input is trimmed before any check.
    /// </summary>
    public void EnqueueLookup(string ip)
    {
        if (!_isEnabled || Volatile.Read(ref _disposed) != 0 || string.IsNullOrWhiteSpace(ip)) return;
        string trimmed = ip.Trim();

        if (CidrNetwork.IsLanOrLocalString(trimmed))
            return;

        if (!IPAddress.TryParse(trimmed, out _)) return;
        if (TryGetCached(trimmed, out _)) return;
        // This is where duplicates stop: a second call for the same address while the first is
        // queued or running returns here.
        if (!_inFlight.TryAdd(trimmed, 0)) return;

        // With DropOldest the write fails only once the channel is completed by Dispose, and then
        // the in-flight mark is removed so it does not linger.
        if (!_queue.Writer.TryWrite(trimmed))
            _inFlight.TryRemove(trimmed, out _);
    }

    /// <summary>
    /// The worker keeps running; queued items it reads while paused are discarded rather than kept
    /// for later.
    /// </summary>
    public void Pause()
    {
        _isEnabled = false;
    }

    public void Resume()
    {
        // Once disposed, the service cannot be enabled again.
        if (Volatile.Read(ref _disposed) != 0) return;
        _isEnabled = true;
        EnsureWorkerStarted();
    }

    /// <summary>
    /// The unlocked null check is a fast path, and the lock with ??= lets only one worker task be
    /// created even when Resume calls race; the task is never reset, so it is started at most once.
    /// </summary>
    private void EnsureWorkerStarted()
    {
        if (_workerTask is not null) return;
        lock (_queue)
        {
            _workerTask ??= Task.Run(() => ProcessQueueAsync(_disposeCts.Token));
        }
    }

    private async Task ProcessQueueAsync(CancellationToken cancellationToken)
    {
        var lastHttpAt = DateTimeOffset.MinValue;

        try
        {
            await foreach (string ip in _queue.Reader.ReadAllAsync(cancellationToken).ConfigureAwait(false))
            {
                try
                {
                    if (!_isEnabled) continue;

                    // Example: if the previous lookup started 150 ms ago, the worker waits 250 ms;
                    // lastHttpAt starts at MinValue, so the first item does not wait.
                    TimeSpan elapsed = DateTimeOffset.UtcNow - lastHttpAt;
                    if (elapsed < MinHttpInterval)
                        await Task.Delay(MinHttpInterval - elapsed, cancellationToken).ConfigureAwait(false);
                    lastHttpAt = DateTimeOffset.UtcNow;

                    IpEnrichmentInfo info = await FetchEnrichmentAsync(ip, cancellationToken).ConfigureAwait(false);

                    // The prune runs before the insert once the count reaches the cap.
                    if (_cache.Count >= MaxCachedEntries)
                        PruneOldest();
                    // A lookup that found nothing still stores an entry with null fields, so the
                    // address is not fetched again until the TTL passes; such entries stay in
                    // memory but are left out of the disk snapshot.
                    _cache[ip] = info;
                    _dirty = true;
                    MaybeFlushDiskCache(force: false);

                    // Raised on the worker thread; an exception from a handler is caught below,
                    // logged at debug level, and the loop goes on.
                    EnrichmentReady?.Invoke(this, info);
                }
                catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
                {
                    break;
                }
                catch (Exception ex)
                {
                    _logger.LogDebug(ex, "IP enrichment lookup failed cleanly for {Ip}.", ip);
                }
                finally
                {
                    // Runs in every case, so the address can be queued again later, for example
                    // after its entry expires.
                    _inFlight.TryRemove(ip, out _);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Tries reverse DNS first, then ipinfo.io; ipwho.is and ipapi.co are asked only while no
    /// organization has been found. Values found so far are passed along, so later sources fill in
    /// only what is missing, and the result is stamped with the current UTC time.
    /// </summary>
    private async Task<IpEnrichmentInfo> FetchEnrichmentAsync(string ip, CancellationToken cancellationToken)
    {
        string? reverseDns = null;
        string? org = null;
        string? country = null;

        try
        {
            using CancellationTokenSource dnsCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // DNS gets its own 1.5 s limit, linked to the dispose token, so a slow PTR lookup does
            // not hold the worker for long.
            dnsCts.CancelAfter(TimeSpan.FromMilliseconds(1500));

            if (IPAddress.TryParse(ip, out IPAddress? addr))
            {
                IPHostEntry entry = await Dns.GetHostEntryAsync(addr.ToString(), dnsCts.Token).ConfigureAwait(false);
                // A host name equal to the address text itself is not taken as a PTR result.
                if (!string.IsNullOrWhiteSpace(entry.HostName)
                    && !string.Equals(entry.HostName, addr.ToString(), StringComparison.OrdinalIgnoreCase))
                {
                    reverseDns = entry.HostName;
                }
            }
        }
        catch (Exception ex) when (ex is SocketException or OperationCanceledException or ArgumentException or ObjectDisposedException) { }

        (org, country, reverseDns) = await TryQueryIpInfoAsync(ip, org, country, reverseDns, cancellationToken).ConfigureAwait(false);

        if (string.IsNullOrWhiteSpace(org))
        {
            (org, country) = await TryQueryIpWhoIsAsync(ip, org, country, cancellationToken).ConfigureAwait(false);
        }

        if (string.IsNullOrWhiteSpace(org))
        {
            (org, country) = await TryQueryIpApiCoAsync(ip, org, country, cancellationToken).ConfigureAwait(false);
        }

        return new IpEnrichmentInfo(ip, reverseDns, org, country, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Takes org and country from the response whenever they are strings; hostname is used only if
    /// DNS found no name. A failure status or a listed exception returns the inputs unchanged.
    /// </summary>
    private async Task<(string? org, string? country, string? rdns)> TryQueryIpInfoAsync(string ip, string? org, string? country, string? rdns, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync($"https://ipinfo.io/{Uri.EscapeDataString(ip)}/json", ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using JsonDocument doc = await JsonDocument.ParseAsync(stream, default, ct).ConfigureAwait(false);
                if (doc.RootElement.TryGetProperty("org", out JsonElement orgEl) && orgEl.ValueKind == JsonValueKind.String)
                    org = orgEl.GetString();
                if (doc.RootElement.TryGetProperty("country", out JsonElement cEl) && cEl.ValueKind == JsonValueKind.String)
                    country = cEl.GetString();
                if (string.IsNullOrWhiteSpace(rdns) && doc.RootElement.TryGetProperty("hostname", out JsonElement hEl) && hEl.ValueKind == JsonValueKind.String)
                    rdns = hEl.GetString();
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or ObjectDisposedException) { }
        return (org, country, rdns);
    }

    private async Task<(string? org, string? country)> TryQueryIpWhoIsAsync(string ip, string? org, string? country, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync($"https://ipwho.is/{Uri.EscapeDataString(ip)}", ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using JsonDocument doc = await JsonDocument.ParseAsync(stream, default, ct).ConfigureAwait(false);
                // A body with success set to false is handled like a missing answer.
                if (doc.RootElement.TryGetProperty("success", out JsonElement successEl) && successEl.ValueKind == JsonValueKind.False)
                    return (org, country);

                if (string.IsNullOrWhiteSpace(country) && doc.RootElement.TryGetProperty("country_code", out JsonElement cEl) && cEl.ValueKind == JsonValueKind.String)
                    country = cEl.GetString();

                // The organization comes from connection.org, or connection.isp if that is blank,
                // with a positive numeric ASN in front; asn 1234 with isp "Foo" gives "AS1234
                // Foo".
                if (doc.RootElement.TryGetProperty("connection", out JsonElement connEl) && connEl.ValueKind == JsonValueKind.Object)
                {
                    string? connectionOrg = connEl.TryGetProperty("org", out JsonElement oEl) && oEl.ValueKind == JsonValueKind.String ? oEl.GetString() : null;
                    if (string.IsNullOrWhiteSpace(connectionOrg) && connEl.TryGetProperty("isp", out JsonElement iEl) && iEl.ValueKind == JsonValueKind.String)
                        connectionOrg = iEl.GetString();

                    if (!string.IsNullOrWhiteSpace(connectionOrg))
                    {
                        if (connEl.TryGetProperty("asn", out JsonElement aEl) && aEl.TryGetInt64(out long asn) && asn > 0)
                            org = $"AS{asn} {connectionOrg}";
                        else
                            org = connectionOrg;
                    }
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or ObjectDisposedException) { }
        return (org, country);
    }

    /// <summary>
    /// Here the ASN is read as a string and put in front only when org does not already start with
    /// it; asn "AS1234" with org "Foo" gives "AS1234 Foo", while org "AS1234 Foo" is kept as it is.
    /// </summary>
    private async Task<(string? org, string? country)> TryQueryIpApiCoAsync(string ip, string? org, string? country, CancellationToken ct)
    {
        try
        {
            using HttpResponseMessage response = await _http.GetAsync($"https://ipapi.co/{Uri.EscapeDataString(ip)}/json/", ct).ConfigureAwait(false);
            if (response.IsSuccessStatusCode)
            {
                using Stream stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
                using JsonDocument doc = await JsonDocument.ParseAsync(stream, default, ct).ConfigureAwait(false);
                if (string.IsNullOrWhiteSpace(country) && doc.RootElement.TryGetProperty("country_code", out JsonElement cEl) && cEl.ValueKind == JsonValueKind.String)
                    country = cEl.GetString();

                var orgVal = doc.RootElement.TryGetProperty("org", out JsonElement oEl) && oEl.ValueKind == JsonValueKind.String ? oEl.GetString() : null;
                var asnVal = doc.RootElement.TryGetProperty("asn", out JsonElement aEl) && aEl.ValueKind == JsonValueKind.String ? aEl.GetString() : null;

                if (!string.IsNullOrWhiteSpace(orgVal))
                {
                    if (!string.IsNullOrWhiteSpace(asnVal) && !orgVal.StartsWith(asnVal, StringComparison.OrdinalIgnoreCase))
                        org = asnVal + " " + orgVal;
                    else
                        org = orgVal;
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or ObjectDisposedException) { }
        return (org, country);
    }

    private void LoadDiskCache()
    {
        if (string.IsNullOrWhiteSpace(_cacheFilePath) || !File.Exists(_cacheFilePath)) return;
        try
        {
            string json = File.ReadAllText(_cacheFilePath);
            // Read or parse errors are logged at debug level, and the service goes on without the
            // saved entries.
            var entries = JsonSerializer.Deserialize<List<IpEnrichmentInfo>>(json, SettingsJson.Options);
            if (entries is null) return;

            DateTimeOffset now = DateTimeOffset.UtcNow;
            // Keeps at most the first MaxCachedEntries items in file order, skipping null,
            // blank-IP and expired ones.
            foreach (IpEnrichmentInfo info in entries.Take(MaxCachedEntries))
            {
                if (info is null || string.IsNullOrWhiteSpace(info.Ip)) continue;
                if (now - info.CachedAtUtc > CacheTtl) continue;
                _cache[info.Ip] = info;
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Could not load persisted IP enrichment cache.");
        }
    }

    /// <summary>
    /// The conditions are checked once without the lock as a cheap exit and again inside _diskLock,
    /// so two callers do not both write. force skips only the interval check, not the dirty check.
    /// </summary>
    private void MaybeFlushDiskCache(bool force)
    {
        if (string.IsNullOrWhiteSpace(_cacheFilePath) || !_dirty) return;
        if (!force && DateTimeOffset.UtcNow - _lastSavedAt < DiskSaveInterval) return;

        lock (_diskLock)
        {
            if (!_dirty || (!force && DateTimeOffset.UtcNow - _lastSavedAt < DiskSaveInterval)) return;
            try
            {
                string? dir = Path.GetDirectoryName(_cacheFilePath);
                if (!string.IsNullOrWhiteSpace(dir))
                    Directory.CreateDirectory(dir);

                DateTimeOffset now = DateTimeOffset.UtcNow;
                // The snapshot keeps entries that have an organization or reverse DNS and are
                // within the TTL, newest first, up to the cap.
                var snapshot = _cache.Values
                    .Where(e => !string.IsNullOrWhiteSpace(e.Organization) || !string.IsNullOrWhiteSpace(e.ReverseDns))
                    .Where(e => now - e.CachedAtUtc <= CacheTtl)
                    .OrderByDescending(e => e.CachedAtUtc)
                    .Take(MaxCachedEntries)
                    .ToList();

                // Writes a temporary file and then moves it over the target, so the cache file is
                // replaced in one step rather than rewritten in place.
                string temp = _cacheFilePath + ".tmp";
                string json = JsonSerializer.Serialize(snapshot, SettingsJson.Options);
                File.WriteAllText(temp, json);
                File.Move(temp, _cacheFilePath, overwrite: true);

                _lastSavedAt = now;
                _dirty = false;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _logger.LogDebug(ex, "Could not flush IP enrichment cache to disk.");
            }
        }
    }

    private void PruneOldest()
    {
        // Sorts the whole cache by CachedAtUtc and removes up to 819 of the oldest entries,
        // whether or not they have expired.
        var oldest = _cache.OrderBy(kv => kv.Value.CachedAtUtc).Take(819).Select(kv => kv.Key).ToList();
        foreach (string ip in oldest) _cache.TryRemove(ip, out _);
    }

    /// <summary>
    /// Steps run in order: disable, complete the channel so the reader can finish, cancel the
    /// worker, force one last save, then dispose the token source and HttpClient.
    /// </summary>
    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        _isEnabled = false;
        _queue.Writer.TryComplete();
        // Cancel is wrapped so that an exception from a registered callback cannot stop the final
        // save and cleanup.
        try { _disposeCts.Cancel(); } catch { }
        MaybeFlushDiskCache(force: true);
        _disposeCts.Dispose();
        _http.Dispose();
    }
}
