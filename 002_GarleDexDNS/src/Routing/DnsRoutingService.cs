/*
 * Decides which DNS resolver should answer a domain by checking the active profile's rules, and
 * also manages profiles, routing rules, local rewrite records and an in-memory log of decisions.
 * Every change goes through the settings service's UpdateAsync and is then announced through
 * RoutingChanged, while reads come from the settings' current routing object. The hot lookups,
 * ResolveForDomain and FindMatchingRewrite, use a compiled snapshot that is rebuilt only when the
 * current RoutingSettings reference differs from the cached one, so an in-place change to the same
 * object does not invalidate it. Resolver ids become endpoints through the optional resolver
 * library, then the built-in resolver list.
 */
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.DNS.Routing;

/// <summary>
/// DNS routing engine: evaluates per-domain rules against the active routing profile,
/// returns a routing decision, and maintains a bounded routing log.
/// </summary>
public sealed class DnsRoutingService : IDnsRoutingService
{
    /// <summary>Maximum number of routing log entries retained in memory.</summary>
    public const int MaxLogEntries = 200;

    private readonly ISettingsService _settings;
    private readonly IResolverLibraryService? _resolverLibrary;
    private readonly ILogger<DnsRoutingService> _logger;
    /// <summary>
    /// Rebuilt by GetCompiledRoutingSnapshot. It is read with Volatile outside the lock and
    /// replaced only while holding _cacheLock.
    /// </summary>
    private CompiledRoutingSnapshot? _compiledCache;
    /// <summary>
    /// Newest entry is kept at the head, so trimming removes from the tail.
    /// </summary>
    private readonly LinkedList<RoutingLogEntry> _logs = new();
    private readonly object _logLock = new();
    private readonly object _cacheLock = new();

    /// <summary>
    /// When resolverLibrary is null, ResolveEndpoint falls back to the built-in resolver list
    /// alone.
    /// </summary>
    public DnsRoutingService(ISettingsService settings, ILogger<DnsRoutingService> logger, IResolverLibraryService? resolverLibrary = null)
    {
        _settings = settings;
        _logger = logger;
        _resolverLibrary = resolverLibrary;
    }

    /// <summary>
    /// Raised after mutations and after ClearLogs, but never from RecordRoutingLog, which uses
    /// LogAdded instead.
    /// </summary>
    public event EventHandler? RoutingChanged;
    public event EventHandler<RoutingLogEntry>? LogAdded;

    /// <summary>
    /// Reads the live settings rather than the compiled snapshot.
    /// </summary>
    public bool IsRoutingEnabled => _settings.Current.Routing.IsRoutingEnabled;

    public async Task SetRoutingEnabledAsync(bool enabled, CancellationToken cancellationToken = default)
    {
        // The setting is written before listeners are notified, so handlers see the new value.
        await _settings.UpdateAsync(s => s.Routing.IsRoutingEnabled = enabled, cancellationToken).ConfigureAwait(false);
        RaiseRoutingChanged();
    }

    // === Profiles ===

    public IReadOnlyList<DnsRoutingProfile> GetProfiles()
    {
        var settings = _settings.Current.Routing;
        var overrides = settings.ProfileFallbackOverrides;
        // Built-ins come before custom profiles, and that order matters: profiles[0] is the
        // default whenever an active id does not resolve.
        var result = new List<DnsRoutingProfile>(BuiltInRoutingProfiles.All.Count + settings.CustomProfiles.Count);

        foreach (var builtIn in BuiltInRoutingProfiles.All)
        {
            // A stored override wins only when it is non-blank. For example, an override "x" for a
            // built-in id makes "x" its fallback, and a blank override keeps the built-in's own
            // FallbackResolverId.
            var fallback = overrides.TryGetValue(builtIn.Id, out var ov) && !string.IsNullOrWhiteSpace(ov)
                ? ov
                : builtIn.FallbackResolverId;
            // The record copy leaves the shared built-in definition untouched and forces IsBuiltIn
            // whatever the source says.
            result.Add(builtIn with { FallbackResolverId = fallback, IsBuiltIn = true });
        }

        foreach (var custom in settings.CustomProfiles)
        {
            var fallback = overrides.TryGetValue(custom.Id, out var ov) && !string.IsNullOrWhiteSpace(ov)
                ? ov
                : custom.FallbackResolverId;
            result.Add(custom with { FallbackResolverId = fallback, IsBuiltIn = false });
        }

        return result;
    }

    public DnsRoutingProfile GetActiveProfile()
    {
        var activeId = _settings.Current.Routing.ActiveProfileId;
        var profiles = GetProfiles();
        // Matching ignores case. An unknown or blank active id yields the first profile in
        // GetProfiles order.
        return profiles.FirstOrDefault(p => string.Equals(p.Id, activeId, StringComparison.OrdinalIgnoreCase))
            ?? profiles[0];
    }

    public async Task SetActiveProfileAsync(string profileId, CancellationToken cancellationToken = default)
    {
        var match = GetProfiles().FirstOrDefault(p => string.Equals(p.Id, profileId, StringComparison.OrdinalIgnoreCase));
        if (match is null)
        {
            // An unknown id is ignored silently, with no settings write and no event.
            return;
        }

        // Stores match.Id rather than the caller's string, so the saved id keeps the profile's own
        // casing.
        await _settings.UpdateAsync(s => s.Routing.ActiveProfileId = match.Id, cancellationToken).ConfigureAwait(false);
        _logger.LogInformation("Activated routing profile {ProfileName} ({ProfileId})", match.Name, match.Id);
        RaiseRoutingChanged();
    }

    public async Task SetProfileFallbackResolverAsync(string profileId, string resolverId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(profileId) || string.IsNullOrWhiteSpace(resolverId))
        {
            return;
        }

        // ResolveEndpoint may return a default endpoint for an unknown id, so the id stored is
        // that endpoint's, not necessarily resolverId.
        var resolver = ResolveEndpoint(resolverId);

        await _settings.UpdateAsync(s =>
        {
            s.Routing.ProfileFallbackOverrides[profileId] = resolver.Id;

            // Also update the profile record for custom profiles.
            var customIndex = s.Routing.CustomProfiles.FindIndex(p => string.Equals(p.Id, profileId, StringComparison.OrdinalIgnoreCase));
            // Custom profiles also carry the resolver in their own record, so both places are kept
            // in step.
            if (customIndex >= 0)
            {
                s.Routing.CustomProfiles[customIndex] = s.Routing.CustomProfiles[customIndex] with
                {
                    FallbackResolverId = resolver.Id
                };
            }
        }, cancellationToken).ConfigureAwait(false);

        RaiseRoutingChanged();
    }

    public async Task<(bool success, DnsRoutingProfile? profile, string? error)> AddCustomProfileAsync(
        string name, string description, string? fallbackResolverId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return (false, null, "Profile name is required.");
        }

        var trimmedName = name.Trim();
        // "My Games" becomes "profile-my-games". A clash with any existing id adds six random hex
        // characters, and the suffixed slug is not checked again.
        var slug = GenerateSlug("profile", trimmedName);
        var existingIds = GetProfiles().Select(p => p.Id).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (existingIds.Contains(slug))
        {
            slug = slug + "-" + Guid.NewGuid().ToString("N")[..6];
        }

        var resolver = ResolveEndpoint(fallbackResolverId);
        var profile = new DnsRoutingProfile
        {
            Id = slug,
            Name = trimmedName,
            Description = description?.Trim() ?? string.Empty,
            FallbackResolverId = resolver.Id,
            IsBuiltIn = false
        };

        await _settings.UpdateAsync(s =>
        {
            s.Routing.CustomProfiles.Add(profile);
            // A newly added profile becomes the active one in the same settings write.
            s.Routing.ActiveProfileId = profile.Id;
        }, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Added custom routing profile {Name} ({Id})", profile.Name, profile.Id);
        RaiseRoutingChanged();
        return (true, profile, null);
    }

    public async Task<bool> RemoveCustomProfileAsync(string profileId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(profileId))
        {
            return false;
        }

        var removed = false;
        await _settings.UpdateAsync(s =>
        {
            // Only custom profiles are searched, so a built-in id removes nothing and the method
            // returns false.
            var removedCount = s.Routing.CustomProfiles.RemoveAll(
                p => string.Equals(p.Id, profileId, StringComparison.OrdinalIgnoreCase));
            if (removedCount <= 0)
            {
                return;
            }

            removed = true;

            // Remove fallback overrides & rules tied to this profile.
            s.Routing.ProfileFallbackOverrides.Remove(profileId);
            // A null Rules list is left null, so the default rules stay in effect.
            s.Routing.Rules?.RemoveAll(r => string.Equals(r.ProfileId, profileId, StringComparison.OrdinalIgnoreCase));

            if (string.Equals(s.Routing.ActiveProfileId, profileId, StringComparison.OrdinalIgnoreCase))
            {
                // The active profile falls back to the "gaming" id when the removed profile was
                // active.
                s.Routing.ActiveProfileId = "gaming";
            }
        }, cancellationToken).ConfigureAwait(false);

        // removed is set inside the update delegate and read after the await.
        if (removed)
        {
            RaiseRoutingChanged();
        }

        return removed;
    }

    // === Rules ===

    public IReadOnlyList<DnsRoutingRule> GetAllRules()
    {
        var rules = _settings.Current.Routing.Rules;
        // A null Rules list means the built-in default rules apply. They are sorted by priority
        // and then by name, for display.
        return (rules ?? BuiltInRoutingProfiles.CreateDefaultRules())
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public IReadOnlyList<DnsRoutingRule> GetRulesForProfile(string profileId)
    {
        // Uses the same order as the compiled snapshot (priority, then MatchKind enum order, then
        // longer pattern first), so the list matches evaluation order. With equal priority and
        // kind, "a.example.com" comes before "example.com".
        return GetAllRules()
            .Where(r => string.Equals(r.ProfileId, profileId, StringComparison.OrdinalIgnoreCase))
            .OrderBy(r => r.Priority)
            .ThenBy(r => r.MatchKind)
            .ThenByDescending(r => r.Pattern.Length)
            .ToList();
    }

    public async Task<(bool success, DnsRoutingRule? rule, string? error)> AddOrUpdateRuleAsync(
        DnsRoutingRule rule, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rule);
        if (string.IsNullOrWhiteSpace(rule.Name))
        {
            return (false, null, "Rule name is required.");
        }

        if (!RoutingMatcher.IsValidPattern(rule.Pattern, rule.MatchKind, out var validationError))
        {
            return (false, null, validationError);
        }

        // A blank id gets a slug with a random suffix, so adding two rules with the same name
        // creates two rules. A non-blank id updates the rule with that id.
        var id = string.IsNullOrWhiteSpace(rule.Id)
            ? GenerateSlug("rule", $"{rule.ProfileId}-{rule.Name}-{Guid.NewGuid().ToString("N")[..6]}")
            : rule.Id.Trim();

        var resolver = ResolveEndpoint(rule.ResolverId);
        // A blank ProfileId attaches the rule to the active profile. Priority is clamped to
        // 1..9999, so 0 becomes 1 and 20000 becomes 9999.
        var normalized = rule with
        {
            Id = id,
            ProfileId = string.IsNullOrWhiteSpace(rule.ProfileId) ? GetActiveProfile().Id : rule.ProfileId.Trim(),
            Name = rule.Name.Trim(),
            Pattern = RoutingMatcher.NormalizeDomain(rule.Pattern),
            ResolverId = resolver.Id,
            Priority = Math.Clamp(rule.Priority, 1, 9999)
        };

        await _settings.UpdateAsync(s =>
        {
            // On the first write the defaults are copied into settings, so they persist alongside
            // the edit instead of being replaced by a one-rule list.
            s.Routing.Rules ??= BuiltInRoutingProfiles.CreateDefaultRules().ToList();
            // Ids are compared without case. A match is replaced in place and anything else is
            // appended.
            var index = s.Routing.Rules.FindIndex(r => string.Equals(r.Id, normalized.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                s.Routing.Rules[index] = normalized;
            }
            else
            {
                s.Routing.Rules.Add(normalized);
            }
        }, cancellationToken).ConfigureAwait(false);

        RaiseRoutingChanged();
        return (true, normalized, null);
    }

    public async Task<bool> RemoveRuleAsync(string ruleId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ruleId))
        {
            return false;
        }

        var removed = false;
        await _settings.UpdateAsync(s =>
        {
            // The defaults are materialised here too, so a default rule can be removed and stay
            // removed.
            s.Routing.Rules ??= BuiltInRoutingProfiles.CreateDefaultRules().ToList();
            removed = s.Routing.Rules.RemoveAll(r => string.Equals(r.Id, ruleId, StringComparison.OrdinalIgnoreCase)) > 0;
        }, cancellationToken).ConfigureAwait(false);

        if (removed)
        {
            RaiseRoutingChanged();
        }

        return removed;
    }

    public async Task SetRuleEnabledAsync(string ruleId, bool enabled, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(ruleId))
        {
            return;
        }

        await _settings.UpdateAsync(s =>
        {
            s.Routing.Rules ??= BuiltInRoutingProfiles.CreateDefaultRules().ToList();
            var index = s.Routing.Rules.FindIndex(r => string.Equals(r.Id, ruleId, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                s.Routing.Rules[index] = s.Routing.Rules[index] with { IsEnabled = enabled };
            }
        }, cancellationToken).ConfigureAwait(false);

        // Raised even when no rule had the given id.
        RaiseRoutingChanged();
    }

    public RoutingDecision ResolveForDomain(string domain, string? profileIdOverride = null)
    {
        var normalizedDomain = RoutingMatcher.NormalizeDomain(domain);
        var snapshot = GetCompiledRoutingSnapshot();
        // An override takes precedence over the active id captured in the snapshot.
        var effectiveProfileId = string.IsNullOrWhiteSpace(profileIdOverride)
            ? snapshot.SourceSettings.ActiveProfileId
            : profileIdOverride;
        // An unknown profile id falls back to the snapshot's DefaultProfile, which is the active
        // profile at compile time or else the first profile.
        var profile = !string.IsNullOrWhiteSpace(effectiveProfileId) && snapshot.ProfilesById.TryGetValue(effectiveProfileId, out var resolvedProfile)
            ? resolvedProfile
            : snapshot.DefaultProfile;

        // A profile with no rules goes straight to the fallback below.
        var candidateRules = snapshot.RulesByProfile.TryGetValue(profile.Id, out var profileRules)
            ? profileRules
            : Array.Empty<DnsRoutingRule>();

        // Rules are already in evaluation order, so the first enabled, matching rule whose
        // resolver is enabled wins.
        foreach (var rule in candidateRules)
        {
            if (!rule.IsEnabled)
            {
                continue;
            }

            if (!RoutingMatcher.IsMatch(normalizedDomain, rule.Pattern, rule.MatchKind))
            {
                continue;
            }

            var resolver = ResolveEndpoint(rule.ResolverId);
            // A disabled resolver moves on to the next rule rather than jumping straight to the
            // fallback.
            if (!resolver.IsEnabled)
            {
                continue; // skip rules whose resolver is disabled
            }

            return new RoutingDecision
            {
                Domain = normalizedDomain,
                ProfileId = profile.Id,
                MatchedRuleId = rule.Id,
                MatchedRuleName = rule.Name,
                MatchedPattern = rule.Pattern,
                MatchKind = rule.MatchKind,
                ResolverId = resolver.Id,
                ResolverName = resolver.Name,
                Protocol = resolver.Protocol,
                IsFallback = false
            };
        }

        // No rule matched (fallback): use profile fallback resolver, then the active DNS resolver as last resort.
        var fallback = ResolveEndpoint(profile.FallbackResolverId);
        // The profile's fallback is used if enabled. Otherwise the DNS section's active resolver
        // is returned, with no further enabled check.
        if (!fallback.IsEnabled)
        {
            fallback = ResolveEndpoint(_settings.Current.Dns.ActiveResolverId);
        }

        return new RoutingDecision
        {
            Domain = normalizedDomain,
            ProfileId = profile.Id,
            MatchedRuleId = null,
            MatchedRuleName = null,
            MatchedPattern = null,
            MatchKind = null,
            ResolverId = fallback.Id,
            ResolverName = fallback.Name,
            Protocol = fallback.Protocol,
            IsFallback = true
        };
    }

    // === Log ===

    public void RecordRoutingLog(RoutingDecision decision, string? queryType, double? latencyMs)
    {
        ArgumentNullException.ThrowIfNull(decision);

        // A blank query type is logged as "A". The rule label is "Fallback", the matched rule
        // name, or "Rule". Latency is rounded to one decimal, so 12.345 becomes 12.3.
        var entry = new RoutingLogEntry
        {
            Timestamp = DateTimeOffset.Now,
            Domain = decision.Domain,
            QueryType = string.IsNullOrWhiteSpace(queryType) ? "A" : queryType,
            MatchedRuleName = decision.IsFallback ? "Fallback" : decision.MatchedRuleName ?? "Rule",
            ResolverName = decision.ResolverName,
            Protocol = decision.Protocol,
            LatencyMs = latencyMs.HasValue ? Math.Round(latencyMs.Value, 1) : null,
            IsFallback = decision.IsFallback
        };

        lock (_logLock)
        {
            _logs.AddFirst(entry);
            // Keeps at most MaxLogEntries entries by dropping the oldest from the tail.
            while (_logs.Count > MaxLogEntries)
            {
                _logs.RemoveLast();
            }
        }

        // Invoked after the lock is released, so handlers never run while holding _logLock.
        LogAdded?.Invoke(this, entry);
    }

    public IReadOnlyList<RoutingLogEntry> GetRecentLogs()
    {
        lock (_logLock)
        {
            // Returns a copy, newest first, so callers can enumerate it while logging continues.
            return _logs.ToList();
        }
    }

    public void ClearLogs()
    {
        lock (_logLock)
        {
            _logs.Clear();
        }

        RaiseRoutingChanged();
    }

    // === Local DNS Rewrites ===

    public IReadOnlyList<LocalDnsRewriteRule> GetLocalRewrites()
    {
        var rewrites = _settings.Current.Routing.LocalRewrites;
        // Ordered by MatchKind, then longer patterns, then alphabetically. This is the same order
        // the snapshot uses to find the first matching rewrite.
        return (rewrites ?? new List<LocalDnsRewriteRule>())
            .OrderBy(r => r.MatchKind)
            .ThenByDescending(r => r.Pattern.Length)
            .ThenBy(r => r.Pattern, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    public async Task<(bool success, LocalDnsRewriteRule? rule, string? error)> AddOrUpdateLocalRewriteAsync(
        LocalDnsRewriteRule rule, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rule);

        // A blank id gets a generated slug with a random suffix. A non-blank id updates the
        // rewrite with that id.
        var id = string.IsNullOrWhiteSpace(rule.Id)
            ? GenerateSlug("rewrite", $"{rule.Pattern}-{rule.RecordType}-{Guid.NewGuid().ToString("N")[..6]}")
            : rule.Id.Trim();

        // TTL is clamped to 1..86400 seconds, so 0 becomes 1 and 100000 becomes 86400. Null target
        // and note become empty strings.
        var normalized = rule with
        {
            Id = id,
            Pattern = RoutingMatcher.NormalizeDomain(rule.Pattern),
            TargetValue = (rule.TargetValue ?? string.Empty).Trim(),
            TtlSeconds = Math.Clamp(rule.TtlSeconds, 1, 86400),
            Note = (rule.Note ?? string.Empty).Trim()
        };

        // Validation runs on the normalised values, and a failure returns without writing
        // anything.
        var (isValid, validationError) = LocalDnsRewriteValidator.Validate(normalized);
        if (!isValid)
        {
            return (false, null, validationError);
        }

        // For CNAME, also normalize the target
        if (normalized.RecordType == LocalDnsRewriteRecordType.CNAME)
        {
            // The CNAME target is normalised after validation, just as patterns are.
            normalized = normalized with { TargetValue = RoutingMatcher.NormalizeDomain(normalized.TargetValue) };
        }

        await _settings.UpdateAsync(s =>
        {
            // Unlike rules, a missing rewrite list starts empty, with no defaults.
            s.Routing.LocalRewrites ??= new List<LocalDnsRewriteRule>();
            var index = s.Routing.LocalRewrites.FindIndex(r => string.Equals(r.Id, normalized.Id, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                s.Routing.LocalRewrites[index] = normalized;
            }
            else
            {
                s.Routing.LocalRewrites.Add(normalized);
            }
        }, cancellationToken).ConfigureAwait(false);

        _logger.LogInformation("Saved local DNS rewrite {Pattern} ({Type} -> {Target}).", normalized.Pattern, normalized.RecordType, normalized.TargetValue);
        RaiseRoutingChanged();
        return (true, normalized, null);
    }

    public async Task<bool> RemoveLocalRewriteAsync(string rewriteId, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(rewriteId))
        {
            return false;
        }

        var removed = false;
        await _settings.UpdateAsync(s =>
        {
            // A null list means nothing can be removed, so the method returns false with no event.
            if (s.Routing.LocalRewrites is not null)
            {
                removed = s.Routing.LocalRewrites.RemoveAll(r => string.Equals(r.Id, rewriteId, StringComparison.OrdinalIgnoreCase)) > 0;
            }
        }, cancellationToken).ConfigureAwait(false);

        if (removed)
        {
            RaiseRoutingChanged();
        }

        return removed;
    }

    public async Task SetLocalRewriteEnabledAsync(string rewriteId, bool enabled, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(rewriteId))
        {
            return;
        }

        await _settings.UpdateAsync(s =>
        {
            if (s.Routing.LocalRewrites is not null)
            {
                var index = s.Routing.LocalRewrites.FindIndex(r => string.Equals(r.Id, rewriteId, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    s.Routing.LocalRewrites[index] = s.Routing.LocalRewrites[index] with { IsEnabled = enabled };
                }
            }
        }, cancellationToken).ConfigureAwait(false);

        // Raised even when no rewrite had the given id.
        RaiseRoutingChanged();
    }

    public LocalDnsRewriteRule? FindMatchingRewrite(string domain, string recordType)
    {
        var normalized = RoutingMatcher.NormalizeDomain(domain);
        // The record type parse ignores case. An empty domain or a type name outside
        // LocalDnsRewriteRecordType returns null.
        if (string.IsNullOrEmpty(normalized) || !Enum.TryParse<LocalDnsRewriteRecordType>(recordType, true, out var type))
        {
            return null;
        }

        // Uses the snapshot's pre-sorted list, so the first match follows the MatchKind and
        // pattern-length order.
        var rewrites = GetCompiledRoutingSnapshot().Rewrites;

        // First pass: rewrites of the requested record type
        foreach (var rule in rewrites)
        {
            if (rule.IsEnabled && rule.RecordType == type && RoutingMatcher.IsMatch(normalized, rule.Pattern, rule.MatchKind))
            {
                return rule;
            }
        }

        // Fallback: A and AAAA queries may be answered by a CNAME rewrite
        if (type == LocalDnsRewriteRecordType.A || type == LocalDnsRewriteRecordType.AAAA)
        {
            foreach (var rule in rewrites)
            {
                if (rule.IsEnabled && rule.RecordType == LocalDnsRewriteRecordType.CNAME && RoutingMatcher.IsMatch(normalized, rule.Pattern, rule.MatchKind))
                {
                    return rule;
                }
            }
        }

        return null;
    }

    // === Helpers ===

    /// <summary>
    /// Lazily materialises normalised profile/rule lookups per unique routing-settings
    /// instance so the hot path avoids repeated LINQ allocations.
    /// Reference equality on <c>SourceSettings</c> is used as the cache key.
    /// </summary>
    private CompiledRoutingSnapshot GetCompiledRoutingSnapshot()
    {
        var settings = _settings.Current.Routing;
        // The fast path reads without the lock and reuses the snapshot while the settings
        // reference is unchanged.
        var cached = Volatile.Read(ref _compiledCache);
        if (cached is not null && ReferenceEquals(cached.SourceSettings, settings))
        {
            return cached;
        }

        lock (_cacheLock)
        {
            // Checked again under the lock, so a thread that waited reuses a snapshot another
            // thread has just built.
            cached = _compiledCache;
            if (cached is not null && ReferenceEquals(cached.SourceSettings, settings))
            {
                return cached;
            }

            var profiles = GetProfiles();
            var profilesById = profiles.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
            var defaultProfile = !string.IsNullOrWhiteSpace(settings.ActiveProfileId) && profilesById.TryGetValue(settings.ActiveProfileId, out var resolved)
                ? resolved
                : profiles[0];

            // Sorting happens once here. GroupBy keeps that order inside each profile's group, so
            // every per-profile list is already in evaluation order.
            var ruleSource = settings.Rules ?? BuiltInRoutingProfiles.CreateDefaultRules();
            var sortedRules = ruleSource
                .OrderBy(r => r.Priority)
                .ThenBy(r => r.MatchKind)
                .ThenByDescending(r => r.Pattern.Length)
                .ToList();

            var rulesByProfile = new Dictionary<string, IReadOnlyList<DnsRoutingRule>>(StringComparer.OrdinalIgnoreCase);
            foreach (var group in sortedRules.GroupBy(r => r.ProfileId, StringComparer.OrdinalIgnoreCase))
            {
                rulesByProfile[group.Key] = group.ToList();
            }

            var sortedRewrites = (settings.LocalRewrites ?? new List<LocalDnsRewriteRule>())
                .OrderBy(r => r.MatchKind)
                .ThenByDescending(r => r.Pattern.Length)
                .ThenBy(r => r.Pattern, StringComparer.OrdinalIgnoreCase)
                .ToList();

            var compiled = new CompiledRoutingSnapshot(
                settings,
                profilesById,
                defaultProfile,
                rulesByProfile,
                sortedRewrites);
            // Published only once fully built, so lock-free readers never see a partial snapshot.
            Volatile.Write(ref _compiledCache, compiled);
            return compiled;
        }
    }

    /// <summary>Lookups compiled from one routing settings instance.</summary>
    private sealed record CompiledRoutingSnapshot(
        RoutingSettings SourceSettings,
        IReadOnlyDictionary<string, DnsRoutingProfile> ProfilesById,
        DnsRoutingProfile DefaultProfile,
        IReadOnlyDictionary<string, IReadOnlyList<DnsRoutingRule>> RulesByProfile,
        IReadOnlyList<LocalDnsRewriteRule> Rewrites);

    private DnsResolverEndpoint ResolveEndpoint(string? resolverId)
    {
        // The resolver library is consulted first. If it is missing or returns null, the built-in
        // list is used, with a null id passed as an empty string.
        return _resolverLibrary?.GetByIdOrDefault(resolverId)
            ?? BuiltInResolvers.GetByIdOrDefault(resolverId ?? string.Empty);
    }

    internal static string GenerateSlug(string prefix, string text)
    {
        // Lowercases the text and turns every non-letter, non-digit character into a hyphen. For
        // example, ("rule", "Work / VPN") becomes "rule-work-vpn" once runs of hyphens are
        // collapsed.
        var cleaned = new string((prefix + "-" + text)
            .ToLowerInvariant()
            .Select(c => char.IsLetterOrDigit(c) ? c : '-')
            .ToArray());

        // Splitting on hyphens and rejoining collapses repeated hyphens and drops leading and
        // trailing ones.
        var compacted = string.Join('-', cleaned.Split('-', StringSplitOptions.RemoveEmptyEntries));
        // If nothing is left, the result is the prefix plus eight random hex characters.
        return string.IsNullOrWhiteSpace(compacted)
            ? prefix + "-" + Guid.NewGuid().ToString("N")[..8]
            : compacted;
    }

    private void RaiseRoutingChanged()
    {
        RoutingChanged?.Invoke(this, EventArgs.Empty);
    }
}
