/*
 * Maps IP addresses to the domain names seen in DNS answers, keyed by a normalized IP string, with
 * each entry expiring after a clamped TTL. Record and RecordFromDnsPacket insert or refresh
 * entries, while TryResolve, GetIpsForDomain and GetSnapshot read them and remove expired entries
 * they meet. A shared, ever-increasing access tick stamps entries on insert, refresh and
 * successful lookup. When the map exceeds capacity, the entries with the lowest ticks are evicted
 * first, under a lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace GarleDex.DNS.Cache;

/// <summary>
/// Reverse IP → hostname cache populated from outbound DNS responses so the UI can show friendly
/// names instead of raw answer rdata.
/// </summary>
public sealed class DnsReverseLookupCache : GarleDex.Core.Interfaces.IDnsReverseLookupCache
{
    private readonly int _maxEntries;
    private readonly TimeProvider _timeProvider;
    private readonly int _minTtlSeconds;
    private readonly int _maxTtlSeconds;
    private readonly ConcurrentDictionary<string, Entry> _entries = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _evictLock = new();
    /// <summary>
    /// Counter advanced with Interlocked.Increment; a higher value means more recently recorded or
    /// resolved, which orders eviction and snapshots.
    /// </summary>
    private long _accessTick;
    /// <summary>
    /// Starting at MinValue makes the first Count read purge.
    /// </summary>
    private DateTimeOffset _lastPurgeUtc = DateTimeOffset.MinValue;

    public DnsReverseLookupCache(TimeProvider? timeProvider = null, int maxEntries = 4096, int minTtlSeconds = 60, int maxTtlSeconds = 3600)
    {
        _timeProvider = timeProvider ?? TimeProvider.System;
        // Capacity and minimum TTL are at least 1, and the maximum TTL never falls below the
        // minimum, so min 60 with max 30 becomes 60..60.
        _maxEntries = Math.Max(1, maxEntries);
        _minTtlSeconds = Math.Max(1, minTtlSeconds);
        _maxTtlSeconds = Math.Max(_minTtlSeconds, maxTtlSeconds);
    }

    public int Count
    {
        get
        {
            var now = _timeProvider.GetUtcNow();
            var doPurge = false;
            lock (_evictLock)
            {
                // Purges at most once per two seconds, or when the clock moved backwards; deciding
                // under the lock but purging outside it keeps the lock short.
                if (now < _lastPurgeUtc || (now - _lastPurgeUtc).TotalSeconds >= 2.0)
                {
                    _lastPurgeUtc = now;
                    doPurge = true;
                }
            }

            if (doPurge)
            {
                PurgeExpired(now);
            }

            return _entries.Count;
        }
    }

    public void Record(IPAddress ip, string domain, uint ttlSeconds)
    {
        ArgumentNullException.ThrowIfNull(ip);
        var normalizedDomain = NormalizeDomain(domain);
        if (string.IsNullOrEmpty(normalizedDomain))
        {
            return;
        }

        var key = NormalizeIpString(ip);
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        var now = _timeProvider.GetUtcNow();
        // With the defaults, a TTL of 0 becomes 60 seconds and 86400 becomes 3600.
        var ttl = Math.Clamp((long)ttlSeconds, _minTtlSeconds, _maxTtlSeconds);
        var expiresAt = now.AddSeconds(ttl);
        var tick = Interlocked.Increment(ref _accessTick);

        // The same domain with an expiry at most five seconds beyond the stored one only refreshes
        // the tick; a stored expiry at 100 s and a new one at 103 s keeps the old entry, while 110
        // s replaces it.
        if (_entries.TryGetValue(key, out var existing) &&
            string.Equals(existing.Domain, normalizedDomain, StringComparison.OrdinalIgnoreCase) &&
            expiresAt <= existing.ExpiresAtUtc.AddSeconds(5))
        {
            existing.Touch(tick);
            return;
        }

        var entry = new Entry
        {
            Ip = key,
            Domain = normalizedDomain,
            ExpiresAtUtc = expiresAt
        };
        entry.SetInitialTick(tick);
        // At or over capacity, the write and the trim run together under the lock, as one step
        // with respect to other locked writers.
        if (_entries.Count >= _maxEntries)
        {
            lock (_evictLock)
            {
                _entries[key] = entry;
                TrimToCapacityUnsafe(now);
            }

            return;
        }

        _entries[key] = entry;

        // Concurrent inserts can push the count past the limit even when this write started below
        // it.
        if (_entries.Count <= _maxEntries)
        {
            return;
        }

        lock (_evictLock)
        {
            TrimToCapacityUnsafe(now);
        }
    }

    public void RecordFromDnsPacket(string queryDomain, IReadOnlyList<(IPAddress Address, uint TtlSeconds)> answers)
    {
        ArgumentNullException.ThrowIfNull(answers);
        if (string.IsNullOrWhiteSpace(queryDomain) || answers.Count == 0)
        {
            return;
        }

        foreach (var (ip, ttl) in answers)
        {
            Record(ip, queryDomain, ttl);
        }
    }

    public bool TryResolve(string ip, out string domain)
    {
        domain = string.Empty;
        if (string.IsNullOrWhiteSpace(ip))
        {
            return false;
        }

        string key;
        // Parsing lets an IPv4-mapped form find the key stored for plain IPv4; unparsable text is
        // looked up as-is after trimming.
        if (IPAddress.TryParse(ip.Trim(), out var parsed))
        {
            key = NormalizeIpString(parsed);
        }
        else
        {
            key = ip.Trim();
        }

        if (!_entries.TryGetValue(key, out var entry))
        {
            return false;
        }

        var now = _timeProvider.GetUtcNow();
        if (entry.ExpiresAtUtc <= now)
        {
            // Removes only if the key still maps to this exact entry, so a newer record written
            // meanwhile survives.
            _entries.TryRemove(new(key, entry));
            return false;
        }

        entry.Touch(Interlocked.Increment(ref _accessTick));

        domain = entry.Domain;
        return true;
    }

    public IReadOnlyList<string> GetIpsForDomain(string domain)
    {
        var normalized = NormalizeDomain(domain);
        if (string.IsNullOrEmpty(normalized))
        {
            return Array.Empty<string>();
        }

        var now = _timeProvider.GetUtcNow();
        var matches = new List<KeyValuePair<string, Entry>>();
        var dotSuffix = "." + normalized;

        foreach (var kv in _entries)
        {
            var entry = kv.Value;
            if (entry.ExpiresAtUtc <= now)
            {
                _entries.TryRemove(kv);
                continue;
            }

            if (string.Equals(entry.Domain, normalized, StringComparison.OrdinalIgnoreCase) ||
                entry.Domain.EndsWith(dotSuffix, StringComparison.OrdinalIgnoreCase))
            {
                matches.Add(kv);
            }
        }

        var list = new List<string>(matches.Count);
        foreach (var match in matches)
        {
            list.Add(match.Value.Ip);
        }

        return list;
    }

    public IReadOnlyList<GarleDex.Core.Models.ReverseDnsMapping> GetSnapshot(int maxItems = 800)
    {
        // The limit stays between 1 and capacity, so 0 asks for one item.
        var limit = Math.Clamp(maxItems, 1, _maxEntries);
        var now = _timeProvider.GetUtcNow();
        PurgeExpired(now);
        return _entries.Values
            .Where(e => e.ExpiresAtUtc > now)
            .OrderByDescending(e => e.LastAccessTick)
            .Take(limit)
            .Select(e => new GarleDex.Core.Models.ReverseDnsMapping(e.Ip, e.Domain, e.ExpiresAtUtc))
            .ToList();
    }

    public void ImportSnapshot(IEnumerable<GarleDex.Core.Models.ReverseDnsMapping> mappings)
    {
        ArgumentNullException.ThrowIfNull(mappings);
        var now = _timeProvider.GetUtcNow();
        foreach (var m in mappings)
        {
            if (m == null || m.ExpiresAtUtc <= now)
            {
                continue;
            }

            if (!IPAddress.TryParse(m.Ip, out var ip))
            {
                continue;
            }

            // The remaining lifetime becomes the TTL, and Record then raises it to the minimum, so
            // a mapping with 10 seconds left is kept for 60 under the defaults.
            var seconds = Math.Clamp((long)(m.ExpiresAtUtc - now).TotalSeconds, 1, _maxTtlSeconds);
            Record(ip, m.Domain, (uint)seconds);
        }
    }

    public void Clear()
    {
        _entries.Clear();
    }

    private void PurgeExpired(DateTimeOffset now)
    {
        foreach (var kv in _entries)
        {
            if (kv.Value.ExpiresAtUtc <= now)
            {
                _entries.TryRemove(kv);
            }
        }
    }

    /// <summary>Call only while holding <see cref="_evictLock"/>.</summary>
    private void TrimToCapacityUnsafe(DateTimeOffset now)
    {
        PurgeExpired(now);
        if (_entries.Count <= _maxEntries)
        {
            return;
        }

        var overBy = _entries.Count - _maxEntries;
        // Evicts an extra tenth of capacity once capacity reaches 20; capacity 4096 with 4097
        // entries removes 1 + 409 = 410 least recently touched entries.
        var extraEvict = _maxEntries >= 20 ? Math.Max(0, _maxEntries / 10) : 0;
        var evictCount = Math.Min(_entries.Count, overBy + extraEvict);
        var victims = _entries.OrderBy(p => p.Value.LastAccessTick).Take(evictCount).Select(p => p.Key).ToList();
        foreach (var key in victims)
        {
            _entries.TryRemove(key, out _);
        }
    }

    private static string NormalizeDomain(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain))
        {
            return string.Empty;
        }

        var trimmed = domain.Trim().TrimEnd('.').ToLowerInvariant();
        // A literal "unknown" name counts as absent, so Record skips it.
        return string.Equals(trimmed, "unknown", StringComparison.Ordinal) ? string.Empty : trimmed;
    }

    private static string NormalizeIpString(IPAddress ip)
    {
        // Keys IPv4-mapped IPv6 addresses as plain IPv4 and drops IPv6 scope IDs, so one host seen
        // in either form shares one entry.
        var address = ip.IsIPv4MappedToIPv6 ? ip.MapToIPv4() : ip;
        if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.ScopeId != 0)
        {
            // Drop scope for cache key simplicity.
            Span<byte> v6 = stackalloc byte[16];
            address.TryWriteBytes(v6, out _);
            address = new IPAddress(v6);
        }

        return address.ToString();
    }

    /// <summary>
    /// Domain and expiry are fixed at creation; only the access tick changes, and it uses Volatile
    /// reads and writes so updates from other threads are seen.
    /// </summary>
    private sealed class Entry
    {
        private long _lastAccessTick;

        public required string Ip { get; init; }

        public required string Domain { get; init; }

        public required DateTimeOffset ExpiresAtUtc { get; init; }

        public long LastAccessTick => Volatile.Read(ref _lastAccessTick);

        /// <summary>
        /// A plain write is enough here because Record calls this before the entry is placed in the
        /// dictionary.
        /// </summary>
        public void SetInitialTick(long tick) => _lastAccessTick = tick;

        public void Touch(long tick) => Volatile.Write(ref _lastAccessTick, tick);
    }
}
