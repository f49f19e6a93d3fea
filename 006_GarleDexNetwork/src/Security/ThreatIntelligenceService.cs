/*
 * Keeps an in-memory index of malicious IP addresses and netblocks, built from two public
 * blocklist feeds, and reports whether a given address appears in it. RefreshFeedsAsync downloads
 * both feeds, parses them into network/match pairs and passes them to ApplyEntries. ApplyEntries
 * builds a fresh ThreatIndex and publishes it by assigning the volatile _index field. TryMatch and
 * GetStatus each read one snapshot of that field. A successful refresh also writes the entries to
 * a JSON cache file, which the constructor reads back so lookups work before the first download.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.Core.Security;

namespace GarleDex.Network.Security;

public sealed class ThreatIntelligenceService : IThreatIntelligenceService, IDisposable
{
    public const string FeodoFeedUrl = "https://feodotracker.abuse.ch/downloads/ipblocklist_recommended.txt";
    public const string SpamhausDropFeedUrl = "https://www.spamhaus.org/drop/drop.txt";

    private readonly string _cacheFilePath;
    private readonly ILogger<ThreatIntelligenceService> _logger;
    private readonly HttpClient _http;
    /// <summary>
    /// True only when the constructor created the client itself, so Dispose never disposes a
    /// caller-supplied client.
    /// </summary>
    private readonly bool _ownsHttpClient;
    private bool _disposed;

    /// <summary>
    /// Lets one refresh run at a time, so two callers cannot overlap downloads or writes to the
    /// cache file.
    /// </summary>
    private readonly SemaphoreSlim _refreshGate = new(1, 1);
    /// <summary>
    /// Published indexes are replaced whole rather than edited, and volatile makes a new assignment
    /// visible to readers on other threads.
    /// </summary>
    private volatile ThreatIndex _index = new();

    public ThreatIntelligenceService(IAppPaths paths, ILogger<ThreatIntelligenceService> logger, HttpClient? httpClient = null)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _cacheFilePath = Path.Combine(paths.DataDirectory, "threat-intel-cache.json");
        _logger = logger;
        if (httpClient is not null)
        {
            _http = httpClient;
            _ownsHttpClient = false;
        }
        else
        {
            // The timeout applies to each request; a timed-out download surfaces as
            // TaskCanceledException, which RefreshFeedsAsync records as a feed error.
            _http = new HttpClient
            {
                Timeout = TimeSpan.FromSeconds(12)
            };
            _http.DefaultRequestHeaders.UserAgent.ParseAdd("GarleDex/1.7.1");
            _ownsHttpClient = true;
        }
        // A missing or unreadable cache leaves the default empty index, with no timestamp and no
        // error.
        LoadFromDisk();
    }

    public ThreatIntelStatus GetStatus()
    {
        // One snapshot keeps the counts, timestamp and error consistent even if a refresh swaps
        // _index during the call; for example, 120 hosts and 30 netblocks report a total of 150.
        ThreatIndex snap = _index;
        int total = snap.SingleIps.Count + snap.Cidrs.Count;
        return new ThreatIntelStatus(total, snap.SingleIps.Count, snap.Cidrs.Count, snap.LastUpdatedUtc, snap.LastError);
    }

    public bool TryMatch(
        string ipText,
        ProtectedIpContext protectedContext,
        out ThreatIntelMatch? match)
    {
        match = null;
        if (string.IsNullOrWhiteSpace(ipText) || ipText == "*")
        {
            return false;
        }

        if (!IPAddress.TryParse(ipText.Trim(), out IPAddress? parsed))
        {
            return false;
        }

        IPAddress address = parsed.IsIPv4MappedToIPv6 ? parsed.MapToIPv4() : parsed;
        // LAN and local addresses are never reported, whatever the feeds contain.
        if (CidrNetwork.IsLanOrLocal(address))
        {
            return false;
        }

        // Protected targets take precedence: an address inside any protected network returns false
        // even if a feed lists it.
        if (protectedContext is not null)
        {
            foreach (ProtectedTargetEntry entry in protectedContext.Entries)
            {
                if (entry.Network.Contains(address))
                {
                    return false;
                }
            }
        }

        ThreatIndex snap = _index;
        // Exact hosts are checked first by string key, so a hit needs address.ToString() to equal
        // the CanonicalText stored by ApplyEntries.
        if (snap.SingleIps.TryGetValue(address.ToString(), out ThreatIntelMatch? single))
        {
            match = single;
            return true;
        }

        // Netblocks are then scanned in stored order and the first containing block wins; after a
        // refresh, Feodo blocks come before Spamhaus ones.
        foreach ((CidrNetwork network, ThreatIntelMatch feed) in snap.Cidrs)
        {
            if (network.Contains(address))
            {
                match = feed;
                return true;
            }
        }

        return false;
    }

    public async Task<ThreatIntelStatus> RefreshFeedsAsync(CancellationToken cancellationToken = default)
    {
        await _refreshGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            List<(CidrNetwork Cidr, ThreatIntelMatch Match)> parsed = [];
            List<string> errors = [];

            // Each feed has its own try, so one failed download does not discard the other feed's
            // entries; only HTTP failures and TaskCanceledException are caught.
            try
            {
                string feodo = await _http.GetStringAsync(FeodoFeedUrl, cancellationToken).ConfigureAwait(false);
                parsed.AddRange(ParseFeodoLines(feodo));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                errors.Add("Feodo: " + ex.Message);
            }

            try
            {
                string drop = await _http.GetStringAsync(SpamhausDropFeedUrl, cancellationToken).ConfigureAwait(false);
                parsed.AddRange(ParseSpamhausDropLines(drop));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                errors.Add("Spamhaus: " + ex.Message);
            }

            // When nothing parsed and a download failed, the previous entries and timestamp are
            // kept and only LastError changes. If one feed failed and the other succeeded, the
            // index below is rebuilt from the successful feed alone, with the failure kept in
            // LastError.
            if (parsed.Count == 0 && errors.Count > 0)
            {
                ThreatIndex cur = _index;
                _index = new ThreatIndex
                {
                    SingleIps = cur.SingleIps,
                    Cidrs = cur.Cidrs,
                    LastUpdatedUtc = cur.LastUpdatedUtc,
                    LastError = string.Join(" | ", errors)
                };
                // Called inside the gate, so the status reflects the index this call published.
                return GetStatus();
            }

            DateTimeOffset now = DateTimeOffset.UtcNow;
            ApplyEntries(parsed, now, errors.Count > 0 ? string.Join(" | ", errors) : null);
            // The cache stores the list before de-duplication; loading it runs ApplyEntries again,
            // which repeats the de-duplication.
            SaveToDisk(parsed, now);
            return GetStatus();
        }
        finally
        {
            _refreshGate.Release();
        }
    }

    internal static IReadOnlyList<(CidrNetwork Cidr, ThreatIntelMatch Match)> ParseFeodoLines(string content)
    {
        List<(CidrNetwork Cidr, ThreatIntelMatch Match)> results = [];
        if (string.IsNullOrWhiteSpace(content))
        {
            return results;
        }

        using StringReader reader = new(content);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            string t = line.Trim();
            // Blank lines and lines starting with # or ; are skipped, and any remaining line that
            // CidrNetwork cannot parse is silently dropped.
            if (t.Length == 0 || t.StartsWith('#') || t.StartsWith(';'))
            {
                continue;
            }

            if (!CidrNetwork.TryParse(t, out CidrNetwork network, out _))
            {
                continue;
            }

            results.Add((network, new ThreatIntelMatch(network.CanonicalText, "Abuse.ch Feodo C2", "Botnet C2")));
        }

        return results;
    }

    internal static IReadOnlyList<(CidrNetwork Cidr, ThreatIntelMatch Match)> ParseSpamhausDropLines(string content)
    {
        List<(CidrNetwork Cidr, ThreatIntelMatch Match)> results = [];
        if (string.IsNullOrWhiteSpace(content))
        {
            return results;
        }

        using StringReader reader = new(content);
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            int semi = line.IndexOf(';', StringComparison.Ordinal);
            string left = (semi >= 0 ? line[..semi] : line).Trim();
            if (left.Length == 0 || left.StartsWith('#'))
            {
                continue;
            }

            if (!CidrNetwork.TryParse(left, out CidrNetwork network, out _))
            {
                continue;
            }

            results.Add((network, new ThreatIntelMatch(network.CanonicalText, "Spamhaus DROP", "Hijacked / Malicious Netblock")));
        }

        return results;
    }

    /// <summary>
    /// Replaces the whole index with the given indicators, clears LastError and stamps the current
    /// time, without taking the refresh gate or writing the cache.
    /// </summary>
    internal void LoadTestIndicators(IEnumerable<(string Target, string Source, string Category)> indicators)
    {
        List<(CidrNetwork Cidr, ThreatIntelMatch Match)> parsed = [];
        foreach ((string target, string source, string category) in indicators)
        {
            if (CidrNetwork.TryParse(target, out CidrNetwork network, out _))
            {
                parsed.Add((network, new ThreatIntelMatch(network.CanonicalText, source, category)));
            }
        }

        ApplyEntries(parsed, DateTimeOffset.UtcNow, null);
    }

    private void ApplyEntries(IEnumerable<(CidrNetwork Cidr, ThreatIntelMatch Match)> entries, DateTimeOffset updatedAt, string? error)
    {
        // Single hosts go into a dictionary keyed by canonical text; TryAdd keeps the first match,
        // so a host listed by both feeds reports Feodo.
        Dictionary<string, ThreatIntelMatch> singles = new(StringComparer.OrdinalIgnoreCase);
        List<(CidrNetwork Cidr, ThreatIntelMatch Match)> cidrs = [];
        HashSet<string> seenCidr = new(StringComparer.OrdinalIgnoreCase);

        foreach ((CidrNetwork network, ThreatIntelMatch match) in entries)
        {
            if (network.IsSingleHost)
            {
                singles.TryAdd(network.CanonicalText, match);
                continue;
            }

            if (seenCidr.Add(network.CanonicalText))
            {
                cidrs.Add((network, match));
            }
        }

        // Building the collections first and then assigning once means readers see either the old
        // index or the complete new one.
        _index = new ThreatIndex
        {
            SingleIps = singles,
            Cidrs = cidrs,
            LastUpdatedUtc = updatedAt,
            LastError = error
        };
    }

    private void LoadFromDisk()
    {
        if (!File.Exists(_cacheFilePath))
        {
            return;
        }

        try
        {
            string json = File.ReadAllText(_cacheFilePath);
            PersistedThreatDocument? doc = JsonSerializer.Deserialize<PersistedThreatDocument>(json, SettingsJson.Options);
            // A document without an entries list is ignored, and rows whose target no longer
            // parses are skipped below.
            if (doc?.Entries is null)
            {
                return;
            }

            List<(CidrNetwork Cidr, ThreatIntelMatch Match)> parsed = new(doc.Entries.Count);
            foreach (PersistedThreatEntry row in doc.Entries)
            {
                if (CidrNetwork.TryParse(row.Target, out CidrNetwork network, out _))
                {
                    parsed.Add((network, new ThreatIntelMatch(network.CanonicalText, row.Source, row.Category)));
                }
            }

            ApplyEntries(parsed, doc.LastUpdatedUtc, null);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Could not load threat intel cache.");
        }
    }

    private void SaveToDisk(IReadOnlyList<(CidrNetwork Cidr, ThreatIntelMatch Match)> entries, DateTimeOffset updatedAt)
    {
        try
        {
            string? dir = Path.GetDirectoryName(_cacheFilePath);
            if (!string.IsNullOrWhiteSpace(dir))
            {
                Directory.CreateDirectory(dir);
            }

            List<PersistedThreatEntry> persisted = [.. entries.Select(e => new PersistedThreatEntry(
                e.Cidr.CanonicalText,
                e.Match.Source,
                e.Match.Category))];

            PersistedThreatDocument doc = new(updatedAt, persisted);

            // Writing to a temporary file and then moving it over the cache replaces it in one
            // step, so a failed write leaves the previous cache intact.
            string tmp = _cacheFilePath + ".tmp";
            File.WriteAllText(tmp, JsonSerializer.Serialize(doc, SettingsJson.Options));
            File.Move(tmp, _cacheFilePath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _logger.LogDebug(ex, "Could not persist threat intel cache.");
        }
    }

    /// <summary>
    /// Repeated calls do nothing; after the first, the semaphore is disposed, so a later
    /// RefreshFeedsAsync fails on WaitAsync.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _refreshGate.Dispose();
        if (_ownsHttpClient)
        {
            _http.Dispose();
        }
    }

    /// <summary>
    /// These records define the cache file's JSON shape, serialized with SettingsJson.Options in
    /// both directions.
    /// </summary>
    private sealed record PersistedThreatDocument(DateTimeOffset LastUpdatedUtc, List<PersistedThreatEntry> Entries);

    private sealed record PersistedThreatEntry(string Target, string Source, string Category);

    /// <summary>
    /// All properties are init-only, and the defaults give an empty index with no timestamp or
    /// error until entries are applied.
    /// </summary>
    private sealed class ThreatIndex
    {
        public Dictionary<string, ThreatIntelMatch> SingleIps { get; init; } = new(StringComparer.OrdinalIgnoreCase);

        public List<(CidrNetwork Cidr, ThreatIntelMatch Match)> Cidrs { get; init; } = [];

        public DateTimeOffset? LastUpdatedUtc { get; init; }

        public string? LastError { get; init; }
    }
}
