/*
 * Keeps the resolver catalogue in memory as four collections guarded by one lock: custom entries,
 * disabled ids, per-id group overrides and extra group names. Built-in entries are never stored;
 * GetAll merges them with the custom ones at read time and applies the disabled set and the
 * overrides to copies. Each mutating method changes the collections under the lock, then calls
 * SaveAsync outside it, which writes the whole document and raises LibraryChanged. Health results
 * sit apart in a concurrent dictionary, are never written to the file and survive reloads. Import
 * and export use the same document shape that the file uses.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.DNS.Routing;
using GarleDex.DNS.Wire;
using Microsoft.Extensions.Logging;

namespace GarleDex.DNS.Resolver;

/// <summary>
/// The resolver catalogue: built-in resolvers plus custom ones, with groups, enable/disable and
/// health probes. Primary and secondary live in Dns.ActiveResolverId / Dns.SecondaryResolverId;
/// the rest is kept in DataDirectory/resolvers.json in the same document shape as a profile
/// export, and is read again whenever settings change (for example after a reload from disk).
/// </summary>
public sealed class ResolverLibraryService : IResolverLibraryService
{
    public const string LibraryFileName = "resolvers.json";
    /// <summary>Any answer, NXDOMAIN included, counts as the resolver being reachable.</summary>
    private const string HealthProbeDomain = "cloudflare.com";

    private readonly ISettingsService _settings;
    private readonly IAppPaths _paths;
    private readonly ILogger<ResolverLibraryService> _logger;
    private readonly Dictionary<DnsProtocol, IDnsUpstreamClient> _upstreams;
    /// <summary>
    /// Written by probes outside _lock, hence a concurrent dictionary. Load never touches it, so
    /// health history survives a reload; only RemoveCustomResolverAsync drops an entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, ResolverHealthStatus> _health = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Guards the four collections below. Load swaps in new instances under it, so readers copy
    /// what they need inside the lock.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Serializes file writes so two saves never write the same temporary file at once. A cancelled
    /// wait throws before anything is written, and LibraryChanged is then not raised.
    /// </summary>
    private readonly SemaphoreSlim _saveGate = new(1, 1);
    /// <summary>
    /// Every entry here has IsCustom set, because both Normalize and Load set it.
    /// </summary>
    private List<DnsResolverEndpoint> _custom = [];
    /// <summary>
    /// May hold built-in ids as well as custom ones; GetAll derives IsEnabled from this set alone.
    /// </summary>
    private HashSet<string> _disabled = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Applies to built-ins too, and takes precedence over an entry's own GroupName in GetAll.
    /// </summary>
    private Dictionary<string, string> _groupOverrides = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Group names that can exist without any resolver in them, added by AddGroupAsync or by an
    /// import.
    /// </summary>
    private List<string> _customGroups = [];

    public ResolverLibraryService(
        ISettingsService settings,
        IAppPaths paths,
        ILogger<ResolverLibraryService> logger,
        IEnumerable<IDnsUpstreamClient> upstreams)
    {
        _settings = settings;
        _paths = paths;
        _logger = logger;
        // The first client registered for a protocol wins.
        _upstreams = upstreams.GroupBy(u => u.Protocol).ToDictionary(g => g.Key, g => g.First());
        // Loading before subscribing means the first state comes from the file.
        Load();
        // Fires for every settings change, including the ones this class makes through
        // UpdateAsync. Those paths therefore reload from disk and raise LibraryChanged a second
        // time, after the one SaveAsync raised.
        _settings.Changed += (_, _) =>
        {
            Load();
            LibraryChanged?.Invoke(this, EventArgs.Empty);
        };
    }

    public event EventHandler? LibraryChanged;
    public event EventHandler<ResolverHealthStatus>? HealthUpdated;

    private string LibraryFile => Path.Combine(_paths.DataDirectory, LibraryFileName);

    public IReadOnlyList<DnsResolverEndpoint> GetAll()
    {
        lock (_lock)
        {
            // Built-ins come first, so FindById prefers a built-in when a custom entry has the
            // same id. Each result is a copy made with `with`, so the stored records keep their
            // own flags. Example: a built-in in _disabled with override "Privacy" comes back with
            // IsEnabled false and GroupName "Privacy".
            return BuiltInResolvers.All.Concat(_custom)
                .Select(r => r with
                {
                    IsEnabled = !_disabled.Contains(r.Id),
                    GroupName = _groupOverrides.TryGetValue(r.Id, out var group) ? group : r.GroupName
                })
                .ToList();
        }
    }

    public IReadOnlyList<DnsResolverEndpoint> GetEnabled() => GetAll().Where(r => r.IsEnabled).ToList();

    /// <summary>
    /// An unknown id gives null, so callers can fall back to the primary resolver.
    /// </summary>
    public DnsResolverEndpoint? GetByIdOrDefault(string? resolverId) => FindById(GetAll(), resolverId);

    /// <summary>
    /// Like BuiltInResolvers.GetByIdOrDefault, an unknown id gives the first catalogue entry, so
    /// the primary and secondary are never null.
    /// </summary>
    public DnsResolverEndpoint GetPrimaryResolver() => GetByIdOrFirst(_settings.Current.Dns.ActiveResolverId);

    public DnsResolverEndpoint GetSecondaryResolver() => GetByIdOrFirst(_settings.Current.Dns.SecondaryResolverId);

    private DnsResolverEndpoint GetByIdOrFirst(string? resolverId)
    {
        var all = GetAll();
        // Built-ins lead the list, so an unknown or null id resolves to the first built-in entry.
        return FindById(all, resolverId) ?? all[0];
    }

    public IReadOnlyList<string> GetGroups()
    {
        lock (_lock)
        {
            // Order is built-in names, custom groups, custom resolver groups, then override
            // values; blanks are dropped. Distinct keeps the first spelling, so a later "privacy"
            // disappears behind a built-in "Privacy".
            return ResolverGroups.BuiltIn.Concat(_customGroups)
                .Concat(_custom.Select(r => r.GroupName))
                .Concat(_groupOverrides.Values)
                .Where(g => !string.IsNullOrWhiteSpace(g))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    /// <summary>
    /// An unknown id gets a fresh status that is not stored; CheckHealthAsync then uses it as the
    /// previous probe, so counts start from that status.
    /// </summary>
    public ResolverHealthStatus GetHealth(string resolverId) =>
        _health.TryGetValue(resolverId, out var health) ? health : new ResolverHealthStatus { ResolverId = resolverId };

    /// <summary>
    /// Returns a copy, so later probes do not change what the caller holds.
    /// </summary>
    public IReadOnlyDictionary<string, ResolverHealthStatus> GetAllHealth() =>
        new Dictionary<string, ResolverHealthStatus>(_health, StringComparer.OrdinalIgnoreCase);

    public async Task<(bool Success, DnsResolverEndpoint? Resolver, ResolverValidationResult Validation)> AddCustomResolverAsync(
        DnsResolverEndpoint resolver, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        var validation = ResolverValidator.Validate(resolver);
        if (!validation.IsValid)
            return (false, null, validation);

        // Built-in ids are included, so a custom resolver can never take a built-in id through
        // this path.
        var existingIds = GetAll().Select(r => r.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var id = string.IsNullOrWhiteSpace(resolver.Id) ? DnsRoutingService.GenerateSlug("custom", resolver.Name) : resolver.Id.Trim();
        // A clash with any catalogue id gets six hex characters appended.
        if (existingIds.Contains(id))
            id = id + "-" + Guid.NewGuid().ToString("N")[..6];

        // Id is applied after Normalize, so the trimmed or generated id wins. The input's
        // IsEnabled is ignored here: GetAll reads it from _disabled, so the new entry shows as
        // enabled unless its id is already in that set.
        var saved = Normalize(resolver) with { Id = id };
        lock (_lock)
            _custom.Add(saved);

        // Saving happens outside the lock because it awaits.
        await SaveAsync(cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Added custom resolver {Name} ({Id})", saved.Name, saved.Id);
        return (true, saved, validation);
    }

    public async Task<(bool Success, DnsResolverEndpoint? Resolver, ResolverValidationResult Validation)> UpdateResolverAsync(
        DnsResolverEndpoint resolver, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(resolver);
        var validation = ResolverValidator.Validate(resolver);
        if (!validation.IsValid)
            return (false, null, validation);

        // Validation and trimming happen before the lookup; the record is rebuilt with the stored
        // id, so the stored casing is kept. Example: an update sent as "MY-DNS" for stored
        // "my-dns" stays "my-dns".
        var saved = Normalize(resolver);
        lock (_lock)
        {
            var index = _custom.FindIndex(r => string.Equals(r.Id, resolver.Id, StringComparison.OrdinalIgnoreCase));
            // Built-in entries are fixed; only their group and enabled state can change.
            if (index < 0)
                return (false, null, new ResolverValidationResult(false, null, "Only custom resolvers can be edited."));
            saved = saved with { Id = _custom[index].Id };
            _custom[index] = saved;
            // Unlike AddCustomResolverAsync, an update does carry the caller's IsEnabled into
            // _disabled.
            if (resolver.IsEnabled)
                _disabled.Remove(saved.Id);
            else
                _disabled.Add(saved.Id);
        }

        await SaveAsync(cancellationToken).ConfigureAwait(false);
        return (true, saved, validation);
    }

    public async Task<bool> RemoveCustomResolverAsync(string resolverId, CancellationToken cancellationToken = default)
    {
        bool removed;
        lock (_lock)
        {
            // Matching ignores case, and every matching entry is removed.
            removed = _custom.RemoveAll(r => string.Equals(r.Id, resolverId, StringComparison.OrdinalIgnoreCase)) > 0;
            if (removed)
            {
                // Both collections compare ids without case, so the caller's casing finds the
                // entry.
                _disabled.Remove(resolverId);
                _groupOverrides.Remove(resolverId);
            }
        }

        if (!removed)
            return false;

        _health.TryRemove(resolverId, out _);
        // Saved first: the settings change below reloads the library from the file.
        await SaveAsync(cancellationToken).ConfigureAwait(false);
        // A removed primary or secondary falls back to the built-in defaults.
        var dns = _settings.Current.Dns;
        // The current settings are checked first, so no settings update, and no reload, happens
        // when neither role points at the removed id.
        if (string.Equals(dns.ActiveResolverId, resolverId, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(dns.SecondaryResolverId, resolverId, StringComparison.OrdinalIgnoreCase))
        {
            // Each role is checked again inside the update, on the settings object it passes in.
            await _settings.UpdateAsync(s =>
            {
                if (string.Equals(s.Dns.ActiveResolverId, resolverId, StringComparison.OrdinalIgnoreCase))
                    s.Dns.ActiveResolverId = BuiltInResolvers.DefaultResolverId;
                if (string.Equals(s.Dns.SecondaryResolverId, resolverId, StringComparison.OrdinalIgnoreCase))
                    s.Dns.SecondaryResolverId = BuiltInResolvers.DefaultSecondaryResolverId;
            }, cancellationToken).ConfigureAwait(false);
        }

        return true;
    }

    /// <summary>
    /// The id is not checked against the catalogue, so unknown ids are stored as well. Disabling
    /// the current primary or secondary leaves the settings unchanged.
    /// </summary>
    public async Task SetResolverEnabledAsync(string resolverId, bool enabled, CancellationToken cancellationToken = default)
    {
        lock (_lock)
        {
            if (enabled)
                _disabled.Remove(resolverId);
            else
                _disabled.Add(resolverId);
        }

        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task SetResolverGroupAsync(string resolverId, string groupName, CancellationToken cancellationToken = default)
    {
        // Blank names are ignored without an error, and the id is not checked against the
        // catalogue.
        if (string.IsNullOrWhiteSpace(groupName))
            return;

        lock (_lock)
            _groupOverrides[resolverId] = groupName.Trim();
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    public async Task AddGroupAsync(string groupName, CancellationToken cancellationToken = default)
    {
        // Existing names are matched after trimming and without case, so "privacy" is skipped when
        // "Privacy" is already known.
        if (string.IsNullOrWhiteSpace(groupName) || GetGroups().Contains(groupName.Trim(), StringComparer.OrdinalIgnoreCase))
            return;

        lock (_lock)
            _customGroups.Add(groupName.Trim());
        await SaveAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Both roles go through SetRoleAsync, which accepts only a known, enabled resolver and stores
    /// its catalogue id.
    /// </summary>
    public Task<(bool Success, string Message)> SetPrimaryResolverAsync(string resolverId, CancellationToken cancellationToken = default) =>
        SetRoleAsync(resolverId, "Primary", (s, id) => s.Dns.ActiveResolverId = id, cancellationToken);

    public Task<(bool Success, string Message)> SetSecondaryResolverAsync(string resolverId, CancellationToken cancellationToken = default) =>
        SetRoleAsync(resolverId, "Secondary", (s, id) => s.Dns.SecondaryResolverId = id, cancellationToken);

    public async Task<ResolverHealthStatus> CheckHealthAsync(string resolverId, CancellationToken cancellationToken = default)
    {
        // Looks in the full catalogue, so a disabled resolver can still be probed directly.
        var resolver = FindById(GetAll(), resolverId);
        if (resolver is null)
            return new ResolverHealthStatus { ResolverId = resolverId, IsAvailable = false, LastError = "Resolver not found." };

        DnsQueryResult result;
        // A protocol with no registered client counts as a failed probe and adds to the totals.
        if (_upstreams.TryGetValue(resolver.Protocol, out var upstream))
        {
            var query = DnsPacket.CreateQuery(HealthProbeDomain, DnsRecordType.A, recursionDesired: true);
            // The timeout is read from settings at the moment of each probe.
            var timeout = TimeSpan.FromMilliseconds(_settings.Current.Dns.QueryTimeoutMs);
            result = await upstream.QueryAsync(query, resolver, timeout, cancellationToken).ConfigureAwait(false);
        }
        else
        {
            result = new DnsQueryResult(false, Array.Empty<byte>(), 0, resolver.Id, resolver.Protocol, $"No {resolver.Protocol} client is registered.");
        }

        // Counts build on the stored status. Example: with 3 of 4 probes good, a failure gives 3/5
        // = 60.0 and a success gives 4/5 = 80.0. A failed probe keeps the last good latency.
        var previous = GetHealth(resolver.Id);
        var total = previous.TotalProbes + 1;
        var successful = previous.SuccessfulProbes + (result.Success ? 1 : 0);
        var health = new ResolverHealthStatus
        {
            ResolverId = resolver.Id,
            IsAvailable = result.Success,
            LastLatencyMs = result.Success ? Math.Round(result.LatencyMs, 1) : previous.LastLatencyMs,
            ReliabilityScore = Math.Round(100.0 * successful / total, 1),
            TotalProbes = total,
            SuccessfulProbes = successful,
            LastCheckedAt = DateTimeOffset.Now,
            LastError = result.Success ? null : result.Error
        };
        _health[resolver.Id] = health;
        // Raised on the probing thread after the new status is stored.
        HealthUpdated?.Invoke(this, health);
        return health;
    }

    public Task<IReadOnlyList<ResolverHealthStatus>> CheckAllEnabledHealthAsync(CancellationToken cancellationToken = default) =>
        CheckAllEnabledHealthAsync(null, cancellationToken);

    /// <summary>
    /// Probes one resolver after another. Cancelling stops the run and returns the results so far
    /// instead of throwing.
    /// </summary>
    public async Task<IReadOnlyList<ResolverHealthStatus>> CheckAllEnabledHealthAsync(IProgress<ResolverProbeProgress>? progress, CancellationToken cancellationToken = default)
    {
        // Works on a snapshot, so changes made during the run do not alter the list or TotalCount.
        var enabled = GetEnabled();
        var results = new List<ResolverHealthStatus>(enabled.Count);
        int online = 0, offline = 0;
        foreach (var resolver in enabled)
        {
            // Reports Cancelled for the resolver that would have run next and leaves its health
            // untouched.
            if (cancellationToken.IsCancellationRequested)
            {
                progress?.Report(CreateProgress(resolver, ResolverProbeStage.Cancelled, null));
                break;
            }

            progress?.Report(CreateProgress(resolver, ResolverProbeStage.Started, null));
            ResolverHealthStatus health;
            try
            {
                health = await CheckHealthAsync(resolver.Id, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                progress?.Report(CreateProgress(resolver, ResolverProbeStage.Cancelled, null));
                break;
            }

            results.Add(health);
            if (health.IsAvailable == true) online++; else offline++;
            progress?.Report(CreateProgress(resolver, ResolverProbeStage.Completed, health));
        }

        return results;

        // Captures results, online and offline, so each report shows the counts at that moment.
        // Example: the Started report for the third resolver carries CompletedCount 2.
        ResolverProbeProgress CreateProgress(DnsResolverEndpoint r, ResolverProbeStage stage, ResolverHealthStatus? h) => new()
        {
            ResolverId = r.Id,
            ResolverName = r.Name,
            Provider = r.Provider,
            Protocol = r.Protocol,
            Endpoint = r.Endpoint,
            Stage = stage,
            CompletedCount = results.Count,
            TotalCount = enabled.Count,
            OnlineCount = online,
            OfflineCount = offline,
            IsAvailable = h?.IsAvailable,
            LatencyMs = h?.LastLatencyMs,
            Error = h?.LastError
        };
    }

    /// <summary>
    /// Also the content SaveAsync writes, so an export matches the library file.
    /// </summary>
    public string ExportProfileJson() => JsonSerializer.Serialize(CreateDocument(), SettingsJson.Options);

    /// <summary>
    /// Custom resolvers that fail validation are skipped; the rest replace entries with the same
    /// id. Disabled ids, groups and the primary/secondary choice are taken over as well.
    /// </summary>
    public async Task<(bool Success, int ImportedCount, string Message)> ImportProfileJsonAsync(string json, CancellationToken cancellationToken = default)
    {
        ResolverProfileExportDocument? document;
        try
        {
            // The JSON literal null deserializes to null, which the check below reports as an
            // empty profile.
            document = JsonSerializer.Deserialize<ResolverProfileExportDocument>(json, SettingsJson.Options);
        }
        catch (JsonException ex)
        {
            return (false, 0, $"The profile is not valid JSON: {ex.Message}");
        }

        if (document is null)
            return (false, 0, "The profile is empty.");

        var imported = 0;
        lock (_lock)
        {
            // Missing lists in the document count as empty.
            foreach (var resolver in document.CustomResolvers ?? [])
            {
                // Ids are kept as given, with no trimming and no suffix, so an entry with a
                // matching custom id replaces the existing one. Built-in ids are skipped.
                if (resolver is null || string.IsNullOrWhiteSpace(resolver.Id) || !ResolverValidator.Validate(resolver).IsValid ||
                    BuiltInResolvers.All.Any(b => string.Equals(b.Id, resolver.Id, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                _custom.RemoveAll(r => string.Equals(r.Id, resolver.Id, StringComparison.OrdinalIgnoreCase));
                _custom.Add(Normalize(resolver));
                imported++;
            }

            // Disabled ids are only merged, so an import never re-enables a resolver.
            _disabled.UnionWith(document.DisabledResolverIds ?? []);
            // An override from the document replaces any existing override for the same id.
            foreach (var (id, group) in document.GroupOverrides ?? new Dictionary<string, string>())
                _groupOverrides[id] = group;
            _customGroups = _customGroups.Concat(document.CustomGroups ?? []).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        // Saving comes first because the settings update below triggers a reload from the file.
        await SaveAsync(cancellationToken).ConfigureAwait(false);
        var all = GetAll();
        // Each role is applied only when the id exists in the merged catalogue. It is not checked
        // for being enabled, unlike SetRoleAsync.
        var primary = FindById(all, document.PrimaryResolverId)?.Id;
        var secondary = FindById(all, document.SecondaryResolverId)?.Id;
        if (primary is not null || secondary is not null)
        {
            await _settings.UpdateAsync(s =>
            {
                if (primary is not null) s.Dns.ActiveResolverId = primary;
                if (secondary is not null) s.Dns.SecondaryResolverId = secondary;
            }, cancellationToken).ConfigureAwait(false);
        }

        // Reports success even when no resolver was imported.
        return (true, imported, $"Imported {imported} custom resolver(s).");
    }

    private async Task<(bool Success, string Message)> SetRoleAsync(
        string resolverId, string role, Action<AppSettings, string> apply, CancellationToken cancellationToken)
    {
        var resolver = FindById(GetAll(), resolverId);
        if (resolver is null)
            return (false, $"Resolver '{resolverId}' was not found.");
        if (!resolver.IsEnabled)
            return (false, $"Resolver '{resolver.Name}' is disabled.");

        await _settings.UpdateAsync(s => apply(s, resolver.Id), cancellationToken).ConfigureAwait(false);
        return (true, $"{role} resolver set to {resolver.Name}.");
    }

    private static DnsResolverEndpoint? FindById(IReadOnlyList<DnsResolverEndpoint> all, string? resolverId) =>
        all.FirstOrDefault(r => string.Equals(r.Id, resolverId, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Only the four text fields are trimmed; Id is left as it is, and callers set it themselves
    /// where needed.
    /// </summary>
    private static DnsResolverEndpoint Normalize(DnsResolverEndpoint resolver) => resolver with
    {
        Name = resolver.Name.Trim(),
        Provider = resolver.Provider.Trim(),
        Endpoint = resolver.Endpoint.Trim(),
        PrimaryIp = resolver.PrimaryIp.Trim(),
        IsCustom = true
    };

    /// <summary>
    /// Settings are read outside the lock, and the collections are copied inside it, so
    /// serialization works on a snapshot.
    /// </summary>
    private ResolverProfileExportDocument CreateDocument()
    {
        var dns = _settings.Current.Dns;
        lock (_lock)
        {
            return new ResolverProfileExportDocument
            {
                PrimaryResolverId = dns.ActiveResolverId,
                SecondaryResolverId = dns.SecondaryResolverId,
                CustomResolvers = _custom.ToList(),
                DisabledResolverIds = _disabled.ToList(),
                GroupOverrides = new Dictionary<string, string>(_groupOverrides, StringComparer.OrdinalIgnoreCase),
                CustomGroups = _customGroups.ToList()
            };
        }
    }

    /// <summary>
    /// A missing file and an unreadable one both leave only the built-ins; only the unreadable case
    /// logs a warning.
    /// </summary>
    private void Load()
    {
        ResolverProfileExportDocument? document = null;
        try
        {
            if (File.Exists(LibraryFile))
                document = JsonSerializer.Deserialize<ResolverProfileExportDocument>(File.ReadAllText(LibraryFile), SettingsJson.Options);
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException)
        {
            _logger.LogWarning(ex, "Could not read the resolver library {File}; starting from the built-ins.", LibraryFile);
        }

        lock (_lock)
        {
            // Null entries in the file are dropped, and IsCustom is forced on whatever the file
            // says.
            _custom = (document?.CustomResolvers ?? []).Where(r => r is not null).Select(r => r with { IsCustom = true }).ToList();
            _disabled = new HashSet<string>(document?.DisabledResolverIds ?? [], StringComparer.OrdinalIgnoreCase);
            _groupOverrides = new Dictionary<string, string>(document?.GroupOverrides ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
            _customGroups = (document?.CustomGroups ?? []).ToList();
        }
    }

    private async Task SaveAsync(CancellationToken cancellationToken)
    {
        await _saveGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(_paths.DataDirectory);
            // Writing to a temporary file and then moving it over the target replaces the library
            // in one step, so a failed write leaves the previous file intact.
            var temp = LibraryFile + ".tmp";
            await File.WriteAllTextAsync(temp, ExportProfileJson(), cancellationToken).ConfigureAwait(false);
            File.Move(temp, LibraryFile, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The change holds in memory only until the next settings change reads the file again.
            _logger.LogWarning(ex, "Could not save the resolver library {File}", LibraryFile);
        }
        finally
        {
            _saveGate.Release();
        }

        // Raised outside the gate, even when the write failed, because memory already holds the
        // change.
        LibraryChanged?.Invoke(this, EventArgs.Empty);
    }
}
