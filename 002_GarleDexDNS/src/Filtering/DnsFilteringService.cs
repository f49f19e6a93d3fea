/*
 * Decides whether a DNS name is allowed or blocked and keeps the filter settings, the per-list
 * domain sets and a short decision log that support that decision. Edits go through the settings
 * service, then raise FilteringChanged. Downloads and imports replace a list's domain set in
 * memory, bump a version counter and write a cache file on disk. EvaluateDomain checks, in fixed
 * order: essential-domain guard, allowlist, global switch, custom rules, then enabled lists. For
 * the list check it uses a snapshot that is rebuilt only when the settings object or that counter
 * changes.
 */
using System.Collections.Concurrent;
using System.Net.Http;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using Microsoft.Extensions.Logging;

namespace GarleDex.DNS.Filtering;

/// <summary>
/// DNS filtering engine evaluating queries against memory-compiled blocklist snapshots.
/// </summary>
public sealed class DnsFilteringService : IDnsFilteringService
{
    /// <summary>
    /// Upper bound on the in-memory decision log; FinalizeDecision drops the oldest entries once
    /// the count goes above it.
    /// </summary>
    public const int MaxLogEntries = 200;

    private readonly ISettingsService _settings;
    private readonly IAppPaths? _paths;
    private readonly ILogger<DnsFilteringService> _logger;

    // Caching compiled filtering lists to avoid per-query full merge overhead
    private CompiledFilteringSnapshot? _compiledSnapshot;
    /// <summary>
    /// Bumped after every replacement of a set in _listDomains so GetCompiledSnapshot knows its
    /// cached snapshot is stale.
    /// </summary>
    private long _blocklistVersion;
    /// <summary>
    /// Only counts blocked decisions evaluated with recordStats set; read and written through
    /// Interlocked.
    /// </summary>
    private long _blockedQueries;
    /// <summary>
    /// Domain set per list id, with ids compared case-insensitively. Each set is fully built before
    /// it is stored, so code that reads a set never sees a half-filled one.
    /// </summary>
    private readonly ConcurrentDictionary<string, HashSet<string>> _listDomains = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Newest entry first; every access happens under _logLock.
    /// </summary>
    private readonly LinkedList<FilterLogEntry> _logs = new();
    private readonly object _logLock = new();
    /// <summary>
    /// Makes sure only one thread at a time rebuilds the snapshot.
    /// </summary>
    private readonly object _snapshotLock = new();

    /// <summary>
    /// Seed domains of the built-in lists, looked up by id. ToDictionary throws on duplicate keys,
    /// so built-in ids must be unique ignoring case.
    /// </summary>
    private static readonly Dictionary<string, DnsBlocklistSource> BuiltInSeedsById =
        BuiltInBlocklists.All.ToDictionary(b => b.Id, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The SourceSettings reference and BlocklistVersion together act as the cache key.
    /// EnabledBlocklists holds the live sets from _listDomains, not copies.
    /// </summary>
    private sealed record CompiledFilteringSnapshot(
        FilteringSettings SourceSettings,
        long BlocklistVersion,
        IReadOnlyList<(string ListId, string ListName, BlocklistCategory Category, HashSet<string> Domains)> EnabledBlocklists);

    /// <summary>
    /// Lists are loaded here so that the first evaluation already has data. If no IAppPaths is
    /// given, the disk cache is skipped entirely.
    /// </summary>
    public DnsFilteringService(ISettingsService settings, ILogger<DnsFilteringService> logger, IAppPaths? paths = null)
    {
        _settings = settings;
        _logger = logger;
        _paths = paths;
        InitializeListsInMemory();
    }

    public event EventHandler? FilteringChanged;
    public event EventHandler<FilterLogEntry>? DecisionLogged;

    // ---- Read-only status properties ----

    public bool IsFilteringEnabled => _settings.Current.Filtering.IsFilteringEnabled;
    public long BlockedQueryCount => Interlocked.Read(ref _blockedQueries);

    /// <summary>
    /// Adds the custom rule count to the set sizes of enabled lists. A domain that appears in two
    /// places is counted twice. For example, 3 custom rules plus enabled lists of 100 and 50
    /// domains gives 153.
    /// </summary>
    public int TotalBlockedDomains
    {
        get
        {
            int custom = _settings.Current.Filtering.CustomBlockedDomains.Count;
            int lists = GetBlocklists().Where(b => b.IsEnabled).Sum(b =>
                _listDomains.TryGetValue(b.Id, out var set)
                    ? set.Count
                    : b.DomainCount);
            return custom + lists;
        }
    }

    /// <summary>
    /// The event fires only after the settings update has been awaited.
    /// </summary>
    public async Task SetFilteringEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        await _settings.UpdateAsync(s => s.Filtering.IsFilteringEnabled = enabled, cancellationToken).ConfigureAwait(false);
        RaiseFilteringChanged();
    }

    /// <summary>
    /// Returns copies that carry the built-in seeds and a current count. The count is the in-memory
    /// set size if a set exists, otherwise the larger of the stored count and the seed count. When
    /// settings hold no list, the built-in defaults are shown.
    /// </summary>
    public IReadOnlyList<DnsBlocklistSource> GetBlocklists()
    {
        var list = _settings.Current.Filtering.Blocklists ?? BuiltInBlocklists.All.ToList();
        var snapshots = new List<DnsBlocklistSource>(list.Count);
        foreach (var b in list)
        {
            IReadOnlyList<string> seeds = BuiltInSeedsById.TryGetValue(b.Id, out var built)
                ? built.SeedDomains
                : Array.Empty<string>();
            int count = _listDomains.TryGetValue(b.Id, out var set)
                ? set.Count
                : Math.Max(b.DomainCount, seeds.Count);
            snapshots.Add(b with { SeedDomains = seeds, DomainCount = count });
        }
        return snapshots;
    }

    public IReadOnlyList<string> GetCustomBlockedDomains()
        => _settings.Current.Filtering.CustomBlockedDomains.OrderBy(d => d, StringComparer.OrdinalIgnoreCase).ToList();

    /// <summary>
    /// Expiry is checked at call time. Expired entries stay in settings and are only hidden here.
    /// </summary>
    public IReadOnlyList<DnsAllowlistEntry> GetAllowlist()
    {
        var now = DateTimeOffset.UtcNow;
        return _settings.Current.Filtering.Allowlist
            .Where(a => !a.IsExpired(now))
            .OrderBy(a => a.Domain, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The first edit copies the built-in defaults into settings. An unknown id changes nothing,
    /// but the event still fires.
    /// </summary>
    public async Task SetBlocklistEnabledAsync(string listId, bool enabled, CancellationToken cancellationToken = default)
    {
        await _settings.UpdateAsync(s =>
        {
            s.Filtering.Blocklists ??= BuiltInBlocklists.All.ToList();
            var idx = s.Filtering.Blocklists.FindIndex(b => string.Equals(b.Id, listId, StringComparison.OrdinalIgnoreCase));
            if (idx >= 0)
                s.Filtering.Blocklists[idx] = s.Filtering.Blocklists[idx] with { IsEnabled = enabled };
        }, cancellationToken).ConfigureAwait(false);
        RaiseFilteringChanged();
    }

    /// <summary>
    /// Downloads, parses and installs one list. Failures, cancellation included, are returned as
    /// (false, 0, message) instead of being thrown. A client passed by the caller is never disposed
    /// here.
    /// </summary>
    public async Task<(bool success, int importedCount, string? error)> UpdateBlocklistAsync(
        string listId, HttpClient? httpClient = null, CancellationToken cancellationToken = default)
    {
        var list = GetBlocklists().FirstOrDefault(b => string.Equals(b.Id, listId, StringComparison.OrdinalIgnoreCase));
        if (list is null) return (false, 0, "Blocklist not found.");

        bool disposeClient = httpClient is null;
        // A client created here has a 15-second timeout and is disposed in the finally block.
        var client = httpClient ?? new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        try
        {
            var content = await client.GetStringAsync(list.SourceUrl, cancellationToken).ConfigureAwait(false);
            var (ok, domains, error) = HostsFileParser.ParseAndValidate(content);
            if (!ok) return (false, 0, error);

            // Merge built-in seeds too.
            foreach (var domain in list.SeedDomains)
                domains.Add(domain);

            // The set is stored before the version bump, so a snapshot rebuilt after the bump
            // picks up the new set.
            _listDomains[list.Id] = domains;
            Interlocked.Increment(ref _blocklistVersion);
            // A failed cache write is only logged at debug level; the in-memory update still
            // stands.
            SaveCachedBlocklistToDisk(list.Id, domains);
            var now = DateTimeOffset.UtcNow;
            // Records the timestamp and domain count on the stored entry. If settings had no list,
            // the defaults are copied in first.
            await _settings.UpdateAsync(s =>
            {
                s.Filtering.Blocklists ??= BuiltInBlocklists.All.ToList();
                var idx = s.Filtering.Blocklists.FindIndex(b => string.Equals(b.Id, list.Id, StringComparison.OrdinalIgnoreCase));
                if (idx >= 0)
                {
                    s.Filtering.Blocklists[idx] = s.Filtering.Blocklists[idx] with
                    {
                        LastUpdatedAt = now,
                        DomainCount = domains.Count
                    };
                }
            }, cancellationToken).ConfigureAwait(false);

            _logger.LogInformation("Updated blocklist {Name} ({Count} domains)", list.Name, domains.Count);
            RaiseFilteringChanged();
            return (true, domains.Count, null);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to update blocklist {Name}", list.Name);
            return (false, 0, ex.Message);
        }
        finally
        {
            if (disposeClient) client.Dispose();
        }
    }

    /// <summary>
    /// Runs the updates one after another and counts the ones that succeed and the ones that fail.
    /// Lists without a source URL, such as imports, are skipped.
    /// </summary>
    public async Task<(int updated, int failed)> UpdateAllEnabledBlocklistsAsync(
        HttpClient? httpClient = null, CancellationToken cancellationToken = default)
    {
        // The failed count is derived by subtraction: with 5 eligible lists and 3 successes the
        // result is (3, 2).
        var enabled = GetBlocklists().Where(b => b.IsEnabled && !string.IsNullOrWhiteSpace(b.SourceUrl)).ToList();
        int updated = 0;
        foreach (var list in enabled)
        {
            var (ok, _, _) = await UpdateBlocklistAsync(list.Id, httpClient, cancellationToken).ConfigureAwait(false);
            if (ok) updated++;
        }
        return (updated, enabled.Count - updated);
    }

    /// <summary>
    /// Installs pasted hosts text as a new enabled custom list that has no source URL, so bulk
    /// updates skip it.
    /// </summary>
    public async Task<(bool success, int importedCount, string? error)> ImportHostsTextAsync(
        string hostsContent, string? listName = null, CancellationToken cancellationToken = default)
    {
        var (ok, domains, error) = HostsFileParser.ParseAndValidate(hostsContent);
        if (!ok) return (false, 0, error);

        // The id is a prefix plus the first 6 hex characters of a new Guid. It uses only letters,
        // digits and '-', so it passes the cache-path check.
        var listId = "custom-hosts-" + Guid.NewGuid().ToString("N")[..6];
        // The default name uses the local date, not UTC.
        var name = string.IsNullOrWhiteSpace(listName) ? $"Imported Hosts ({DateTime.Now:yyyy-MM-dd})" : listName.Trim();
        _listDomains[listId] = domains;
        Interlocked.Increment(ref _blocklistVersion);
        SaveCachedBlocklistToDisk(listId, domains);

        var source = new DnsBlocklistSource
        {
            Id = listId,
            Name = name,
            Category = BlocklistCategory.Custom,
            SourceUrl = string.Empty,
            IsEnabled = true,
            IsBuiltIn = false,
            LastUpdatedAt = DateTimeOffset.UtcNow,
            DomainCount = domains.Count
        };

        await _settings.UpdateAsync(s =>
        {
            s.Filtering.Blocklists ??= BuiltInBlocklists.All.ToList();
            s.Filtering.Blocklists.Add(source);
        }, cancellationToken).ConfigureAwait(false);
        RaiseFilteringChanged();
        return (true, domains.Count, null);
    }

    /// <summary>
    /// Rejects empty names, names without a dot and essential domains. Duplicates are detected
    /// ignoring case, and the event fires only when something was actually added.
    /// </summary>
    public async Task<bool> AddCustomBlockedDomainAsync(string domain, CancellationToken cancellationToken = default)
    {
        var norm = RoutingMatcher.NormalizeDomain(domain);
        if (string.IsNullOrEmpty(norm) || !norm.Contains('.') || EssentialWindowsDomains.IsProtected(norm)) return false;
        bool added = false;
        await _settings.UpdateAsync(s =>
        {
            if (!s.Filtering.CustomBlockedDomains.Contains(norm, StringComparer.OrdinalIgnoreCase))
            {
                s.Filtering.CustomBlockedDomains.Add(norm);
                added = true;
            }
        }, cancellationToken).ConfigureAwait(false);
        if (added) RaiseFilteringChanged();
        return added;
    }

    /// <summary>
    /// No validation here; every stored rule equal to the normalized name, ignoring case, is
    /// removed.
    /// </summary>
    public async Task<bool> RemoveCustomBlockedDomainAsync(string domain, CancellationToken cancellationToken = default)
    {
        var norm = RoutingMatcher.NormalizeDomain(domain);
        bool removed = false;
        await _settings.UpdateAsync(s =>
        {
            removed = s.Filtering.CustomBlockedDomains.RemoveAll(d => string.Equals(d, norm, StringComparison.OrdinalIgnoreCase)) > 0;
        }, cancellationToken).ConfigureAwait(false);
        if (removed) RaiseFilteringChanged();
        return removed;
    }

    /// <summary>
    /// Any existing entry for the same domain is replaced, so each domain has at most one entry. A
    /// null ExpiresAt means the entry is permanent.
    /// </summary>
    public async Task<bool> AddAllowlistEntryAsync(string domain, string? note, TimeSpan? temporaryDuration = null, CancellationToken cancellationToken = default)
    {
        var norm = RoutingMatcher.NormalizeDomain(domain);
        if (string.IsNullOrEmpty(norm) || !norm.Contains('.')) return false;
        var entry = new DnsAllowlistEntry
        {
            Domain = norm,
            Note = note?.Trim() ?? string.Empty,
            ExpiresAt = temporaryDuration.HasValue ? DateTimeOffset.UtcNow.Add(temporaryDuration.Value) : null
        };
        await _settings.UpdateAsync(s =>
        {
            s.Filtering.Allowlist.RemoveAll(a => string.Equals(a.Domain, norm, StringComparison.OrdinalIgnoreCase));
            s.Filtering.Allowlist.Add(entry);
        }, cancellationToken).ConfigureAwait(false);
        RaiseFilteringChanged();
        return true;
    }

    public async Task<bool> RemoveAllowlistEntryAsync(string domain, CancellationToken cancellationToken = default)
    {
        var norm = RoutingMatcher.NormalizeDomain(domain);
        bool removed = false;
        await _settings.UpdateAsync(s =>
        {
            removed = s.Filtering.Allowlist.RemoveAll(a => string.Equals(a.Domain, norm, StringComparison.OrdinalIgnoreCase)) > 0;
        }, cancellationToken).ConfigureAwait(false);
        if (removed) RaiseFilteringChanged();
        return removed;
    }

    /// <summary>
    /// Empty names, the disabled switch and the final pass-through return without FinalizeDecision,
    /// so those outcomes are never logged or counted. Allowlist hits come before the global switch
    /// and are therefore logged even while filtering is off.
    /// </summary>
    public FilterDecision EvaluateDomain(string domain, bool recordStats = false)
    {
        var norm = RoutingMatcher.NormalizeDomain(domain);
        if (string.IsNullOrEmpty(norm))
        {
            return new FilterDecision { Domain = string.Empty, IsBlocked = false, Action = FilterAction.Allowed, Reason = "Empty domain." };
        }

        // 1. Windows Essential guard (always first, absolute override)
        if (EssentialWindowsDomains.IsProtected(norm))
        {
            return FinalizeDecision(new FilterDecision
            {
                Domain = norm,
                IsBlocked = false,
                Action = FilterAction.AllowedByEssentialWindowsGuard,
                MatchedRuleOrListName = "Windows Essential Services Guard",
                Reason = $"'{norm}' is a protected essential Windows service domain and is never blocked."
            }, recordStats);
        }

        // 2. User allowlist override
        var now = DateTimeOffset.UtcNow;
        foreach (var entry in _settings.Current.Filtering.Allowlist)
        {
            if (entry.IsExpired(now)) continue;
            // The first non-expired matching entry, in stored order, decides the action and the
            // name that is reported.
            if (RoutingMatcher.IsMatch(norm, entry.Domain, RoutingMatchKind.DomainSuffix))
            {
                var action = entry.IsTemporary ? FilterAction.AllowedByTemporaryException : FilterAction.AllowedByUserAllowlist;
                return FinalizeDecision(new FilterDecision
                {
                    Domain = norm,
                    IsBlocked = false,
                    Action = action,
                    MatchedRuleOrListName = entry.IsTemporary ? $"Temporary Exception ({entry.Domain})" : $"Allowlist ({entry.Domain})",
                    Reason = entry.IsTemporary
                        ? $"Allowed by temporary exception for '{entry.Domain}' until {entry.ExpiresAt:HH:mm:ss}."
                        : $"Allowed by user allowlist entry '{entry.Domain}'."
                }, recordStats);
            }
        }

        // 3. Global switch
        if (!IsFilteringEnabled)
        {
            // Returned directly, so no log entry is written while filtering is disabled.
            return new FilterDecision
            {
                Domain = norm,
                IsBlocked = false,
                Action = FilterAction.Allowed,
                Reason = "DNS filtering is currently disabled."
            };
        }

        // 4. Custom blocked domains
        foreach (var rule in _settings.Current.Filtering.CustomBlockedDomains)
        {
            if (RoutingMatcher.IsMatch(norm, rule, RoutingMatchKind.DomainSuffix))
            {
                return FinalizeDecision(new FilterDecision
                {
                    Domain = norm,
                    IsBlocked = true,
                    Action = FilterAction.BlockedByCustomRule,
                    MatchedRuleOrListName = $"Custom Block ({rule})",
                    Category = BlocklistCategory.Custom,
                    Reason = $"Blocked by custom domain rule '{rule}'."
                }, recordStats);
            }
        }

        // 5. Compiled active blocklists lookup (hash set domain checks)
        var snapshot = GetCompiledSnapshot();
        // Lists are checked in settings order; the first list that matches is the one reported.
        foreach (var (listId, listName, category, domains) in snapshot.EnabledBlocklists)
        {
            if (MatchesDomainOrParentInSet(norm, domains))
            {
                return FinalizeDecision(new FilterDecision
                {
                    Domain = norm,
                    IsBlocked = true,
                    Action = FilterAction.BlockedByBlocklist,
                    MatchedRuleOrListId = listId,
                    MatchedRuleOrListName = listName,
                    Category = category,
                    Reason = $"Blocked by '{listName}' ({category})."
                }, recordStats);
            }
        }

        // 6. Passed through
        return new FilterDecision
        {
            Domain = norm,
            IsBlocked = false,
            Action = FilterAction.Allowed,
            Reason = $"'{norm}' is not on any enabled blocklist."
        };
    }

    public IReadOnlyList<FilterLogEntry> GetRecentLogs()
    {
        lock (_logLock)
            return _logs.ToList();
    }

    public void ClearLogs()
    {
        lock (_logLock)
            _logs.Clear();
        RaiseFilteringChanged();
    }

    public void ReloadBlocklistsFromDisk()
    {
        InitializeListsInMemory(forceReloadFromDisk: true);
        Interlocked.Increment(ref _blocklistVersion);
        RaiseFilteringChanged();
    }

    /// <summary>
    /// Checks once without the lock and again under it, so concurrent callers rebuild at most once
    /// per change. A snapshot is reused only while _settings.Current.Filtering is the same instance
    /// and the version is unchanged.
    /// </summary>
    private CompiledFilteringSnapshot GetCompiledSnapshot()
    {
        var settings = _settings.Current.Filtering;
        var version = Interlocked.Read(ref _blocklistVersion);
        var snap = Volatile.Read(ref _compiledSnapshot);

        if (snap is not null &&
            ReferenceEquals(snap.SourceSettings, settings) &&
            snap.BlocklistVersion == version)
        {
            return snap;
        }

        lock (_snapshotLock)
        {
            snap = _compiledSnapshot;
            // The version is read again under the lock so that a bump made while this thread
            // waited is not missed.
            version = Interlocked.Read(ref _blocklistVersion);
            if (snap is not null &&
                ReferenceEquals(snap.SourceSettings, settings) &&
                snap.BlocklistVersion == version)
            {
                return snap;
            }

            var userBlocklists = settings.Blocklists ?? BuiltInBlocklists.All.ToList();
            var compiled = new List<(string, string, BlocklistCategory, HashSet<string>)>(userBlocklists.Count);

            foreach (var b in userBlocklists)
            {
                if (!b.IsEnabled) continue;
                // An enabled list with no set in _listDomains is left out of the snapshot.
                if (_listDomains.TryGetValue(b.Id, out var domainSet))
                {
                    compiled.Add((b.Id, b.Name, b.Category, domainSet));
                }
            }

            var newSnapshot = new CompiledFilteringSnapshot(settings, version, compiled);
            Volatile.Write(ref _compiledSnapshot, newSnapshot);
            return newSnapshot;
        }
    }

    /// <summary>
    /// Checks the name and then each parent that still contains a dot. For
    /// "ads.tracker.example.com" it checks that name, then "tracker.example.com", then
    /// "example.com", and stops before "com", so a bare top-level label never matches.
    /// </summary>
    private static bool MatchesDomainOrParentInSet(string normalizedDomain, HashSet<string> domainSet)
    {
        var current = normalizedDomain;
        while (true)
        {
            if (domainSet.Contains(current))
                return true;

            int dot = current.IndexOf('.');
            // A name with no dot, or whose only remaining dot is the last character, has no parent
            // left to try.
            if (dot < 0 || dot == current.Length - 1)
                return false;

            var parent = current[(dot + 1)..];
            if (!parent.Contains('.'))
                return false;

            current = parent;
        }
    }

    /// <summary>
    /// Counting, logging and the DecisionLogged event happen only when recordStats is true;
    /// otherwise the decision is returned unchanged.
    /// </summary>
    private FilterDecision FinalizeDecision(FilterDecision decision, bool recordStats)
    {
        if (recordStats)
        {
            if (decision.IsBlocked) Interlocked.Increment(ref _blockedQueries);

            var logEntry = new FilterLogEntry
            {
                Timestamp = DateTimeOffset.Now,
                Domain = decision.Domain,
                IsBlocked = decision.IsBlocked,
                Action = decision.Action,
                SourceName = decision.MatchedRuleOrListName ?? "Filter"
            };

            // Insert and trim happen under one lock, so the log never holds more than
            // MaxLogEntries entries for another thread to see.
            lock (_logLock)
            {
                _logs.AddFirst(logEntry);
                while (_logs.Count > MaxLogEntries)
                    _logs.RemoveLast();
            }
            // Raised outside the lock, so handlers that call GetRecentLogs do not block on it.
            DecisionLogged?.Invoke(this, logEntry);
        }
        return decision;
    }

    /// <summary>
    /// Built-in lists are always rebuilt from their seeds plus the disk cache. Lists from settings
    /// are loaded only if no set exists yet, unless forceReloadFromDisk is set.
    /// </summary>
    private void InitializeListsInMemory(bool forceReloadFromDisk = false)
    {
        foreach (var builtIn in BuiltInBlocklists.All)
        {
            var set = new HashSet<string>(builtIn.SeedDomains, StringComparer.OrdinalIgnoreCase);
            LoadCachedBlocklistFromDisk(builtIn.Id, set);
            _listDomains[builtIn.Id] = set;
        }
        var userBlocklists = _settings.Current.Filtering.Blocklists;
        if (userBlocklists is not null)
        {
            foreach (var b in userBlocklists)
            {
                if (forceReloadFromDisk || !_listDomains.TryGetValue(b.Id, out var existing))
                {
                    var seedSet = BuiltInSeedsById.TryGetValue(b.Id, out var built)
                        ? built.SeedDomains
                        : Array.Empty<string>();
                    // A list that is not built in starts empty, so its contents come only from the
                    // disk cache.
                    existing = new HashSet<string>(seedSet, StringComparer.OrdinalIgnoreCase);
                    LoadCachedBlocklistFromDisk(b.Id, existing);
                    _listDomains[b.Id] = existing;
                }
            }
        }
    }

    /// <summary>
    /// Gives false when there is no IAppPaths or the id is blank. Path.GetFileName drops any
    /// directory part of the id, and the rest may contain only letters, digits, '-' and '_'. An id
    /// such as "custom-hosts-1a2b3c" maps to DataDirectory/blocklists/custom-hosts-1a2b3c.txt.
    /// </summary>
    private bool TryGetSafeBlocklistFilePath(string listId, out string filePath)
    {
        filePath = string.Empty;
        if (_paths == null || string.IsNullOrWhiteSpace(listId)) return false;

        var safeId = Path.GetFileName(listId.Trim());
        if (string.IsNullOrWhiteSpace(safeId) || !safeId.All(c => char.IsLetterOrDigit(c) || c == '-' || c == '_'))
            return false;

        var cacheDir = Path.Combine(_paths.DataDirectory, "blocklists");
        filePath = Path.Combine(cacheDir, safeId + ".txt");
        return true;
    }

    /// <summary>
    /// Writes one domain per line and creates the folder when needed. Any error is logged at debug
    /// level and then ignored.
    /// </summary>
    private void SaveCachedBlocklistToDisk(string listId, HashSet<string> domains)
    {
        if (!TryGetSafeBlocklistFilePath(listId, out var filePath)) return;

        try
        {
            var dir = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllLines(filePath, domains);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not persist blocklist cache for {Id}", listId);
        }
    }

    /// <summary>
    /// Adds to the target set, so seeds already in it are kept. A missing file leaves the set
    /// unchanged. Each line is normalized, and empty results are skipped. After an error, lines
    /// already read stay in the set.
    /// </summary>
    private void LoadCachedBlocklistFromDisk(string listId, HashSet<string> target)
    {
        if (!TryGetSafeBlocklistFilePath(listId, out var filePath)) return;

        try
        {
            if (File.Exists(filePath))
            {
                foreach (var line in File.ReadLines(filePath))
                {
                    var domain = RoutingMatcher.NormalizeDomain(line);
                    if (!string.IsNullOrEmpty(domain))
                    {
                        target.Add(domain);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not load cached blocklist {Id}", listId);
        }
    }

    /// <summary>
    /// Subscribers run on the calling thread.
    /// </summary>
    private void RaiseFilteringChanged() => FilteringChanged?.Invoke(this, EventArgs.Empty);
}
