/*
 * Caches DNS response packets keyed by normalized question name and record type. Each copy it
 * serves carries the caller's transaction id, and positive entries also get their answer TTLs
 * rewritten to the time remaining. StoreResponse validates a response, picks a clamped positive
 * TTL or a fixed negative TTL, makes room through EnforceCapacity and inserts or replaces the
 * entry. TryGetResponse serves live entries and flags one prefetch near expiry; it moves expired
 * positive entries into a separate stale pool that TryGetStaleResponse can serve until a grace
 * window ends. Expired-entry sweeps, capacity trimming and Clear share _evictLock, while the entry
 * counts sit in interlocked counters beside the dictionaries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.DNS.Wire;

namespace GarleDex.DNS.Cache;

public sealed class DnsCacheService : IDnsCacheService
{
    // RFC 8767 发布 stale 响应时 TTL 不宜过长，避免客户端长期持有已过的数据
    private const uint ServeStaleResponseTtlSeconds = 30;
    /// <summary>
    /// Compared against Environment.TickCount64 differences in RaiseStatsChanged, so unforced
    /// notifications go out at most once per 250 ms.
    /// </summary>
    private const long StatsBroadcastIntervalMs = 250;

    /// <summary>
    /// Holds one entry per key; a newer store for the same key replaces the old entry rather than
    /// adding a second one.
    /// </summary>
    private readonly ConcurrentDictionary<string, CacheEntry> _entries =
        new(StringComparer.OrdinalIgnoreCase);

    // key -> stale entry; 过期后仍保留这份原始响应,留给 SERVFAIL 兜底复用
    private readonly ConcurrentDictionary<string, StaleEntry> _staleEntries =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards _lastEvictUtc and serializes Clear and capacity trimming; lookups and stores never
    /// take it.
    /// </summary>
    private readonly object _evictLock = new();
    private readonly ISettingsService _settings;
    /// <summary>
    /// Every expiry, grace and prefetch decision reads time through this delegate, which defaults
    /// to DateTimeOffset.UtcNow.
    /// </summary>
    private readonly Func<DateTimeOffset> _clock;
    /// <summary>
    /// Starting at MinValue makes the first GetStats call run a sweep.
    /// </summary>
    private DateTimeOffset _lastEvictUtc = DateTimeOffset.MinValue;
    private long _lastStatsBroadcastTick;
    /// <summary>
    /// These two counters track the live entries by polarity and are changed only when a dictionary
    /// add, replace or remove succeeds; GetStats clamps them at zero.
    /// </summary>
    private long _positiveEntries;
    private long _negativeEntries;
    /// <summary>
    /// The hit, miss, eviction, stale and prefetch counters are never reset, not even by Clear, so
    /// they total over the service's lifetime.
    /// </summary>
    private long _hits;
    private long _misses;
    private long _expiredEvictions;
    private long _staleHits;
    private long _prefetches;

    public DnsCacheService(ISettingsService settings, Func<DateTimeOffset>? clock = null)
    {
        _settings = settings;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
    }

    public event EventHandler<DnsCacheStats>? StatsChanged;

    public bool IsEnabled => _settings.Current.Cache.IsCacheEnabled;

    /// <summary>
    /// Reading stats can itself sweep expired entries, though only when the last sweep was at least
    /// two seconds earlier.
    /// </summary>
    public DnsCacheStats GetStats()
    {
        var now = _clock();
        if (ShouldRunPeriodicEviction(now))
        {
            EvictExpiredInternal(now);
        }

        var positive = Math.Max(0L, Interlocked.Read(ref _positiveEntries));
        var negative = Math.Max(0L, Interlocked.Read(ref _negativeEntries));

        return new DnsCacheStats
        {
            IsEnabled = IsEnabled,
            CurrentEntries = (int)Math.Min(int.MaxValue, positive + negative),
            MaxEntries = _settings.Current.Cache.MaxEntries,
            CacheHits = Interlocked.Read(ref _hits),
            CacheMisses = Interlocked.Read(ref _misses),
            PositiveEntries = positive,
            NegativeEntries = negative,
            ExpiredEvictions = Interlocked.Read(ref _expiredEvictions),
            StaleHits = Interlocked.Read(ref _staleHits),
            PrefetchCount = Interlocked.Read(ref _prefetches),
            StaleEntries = _staleEntries.Count
        };
    }

    /// <summary>
    /// Persists the flag first; disabling then empties both pools, which forces a notification, and
    /// enabling forces one directly.
    /// </summary>
    public async System.Threading.Tasks.Task SetEnabledAsync(
        bool enabled,
        CancellationToken cancellationToken = default)
    {
        await _settings.UpdateAsync(s =>
        {
            s.Cache.IsCacheEnabled = enabled;
        }, cancellationToken).ConfigureAwait(false);

        if (!enabled)
        {
            Clear();
        }
        else
        {
            RaiseStatsChanged(true);
        }
    }

    public bool TryGetResponse(ReadOnlySpan<byte> queryWire, out byte[] responseBytes)
    {
        // Same lookup with the prefetch flag discarded.
        return TryGetResponse(queryWire, out responseBytes, out _);
    }

    public bool TryGetResponse(
        ReadOnlySpan<byte> queryWire,
        out byte[] responseBytes,
        out bool shouldPrefetch)
    {
        responseBytes = Array.Empty<byte>();
        shouldPrefetch = false;

        if (!IsEnabled)
        {
            return false;
        }

        // Disabled caches and unparsable or nameless queries return before the miss counter, so
        // they count as neither hit nor miss.
        if (!DnsPacket.TryParse(queryWire, out var packet) || packet is null)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(packet.PrimaryQuestionName))
        {
            return false;
        }

        var key = BuildCacheKey(packet.PrimaryQuestionName, packet.PrimaryQuestionType);
        var now = _clock();

        if (_entries.TryGetValue(key, out var entry))
        {
            // An entry shorter than a DNS header is never served, because its transaction id could
            // not be patched.
            if (now < entry.ExpiresAt && entry.WireBytes.Length >= DnsPacket.HeaderSize)
            {
                // The copy keeps the stored bytes unchanged, which matters because the stale pool
                // later reuses the same array.
                var clone = (byte[])entry.WireBytes.Clone();
                DnsPacket.WriteTransactionId(clone, packet.Header.Id);

                if (!entry.IsNegative)
                {
                    // The TTL is floored and kept at least 1: with 42.7 s left the answers get 42,
                    // and with 0.4 s left they get 1 rather than 0.
                    var ttlSeconds = (uint)Math.Max(
                        1,
                        Math.Floor((entry.ExpiresAt - now).TotalSeconds));
                    DnsPacket.RewriteAnswerTtls(clone, ttlSeconds);
                }

                responseBytes = clone;

                var hitCount = Interlocked.Increment(ref entry.HitCount);
                Interlocked.Increment(ref _hits);

                // 预取触发:命中第 2 次起,总 TTL ≥ 10s,且剩余 TTL ≤ max(3s, 总 TTL 的 15%)。
                var cacheSettings = _settings.Current.Cache;
                // Example: a 300 s entry has a threshold of max(3, 45) = 45 s, so a second or
                // later hit with at most 45 s left flags a prefetch; a 12 s entry gets max(3, 1.8)
                // = 3 s.
                var totalTtlSeconds = (entry.ExpiresAt - entry.StoredAt).TotalSeconds;
                var remainingSeconds = (entry.ExpiresAt - now).TotalSeconds;
                var prefetchThreshold = Math.Max(3.0, totalTtlSeconds * 0.15);
                if (cacheSettings.EnablePrefetch &&
                    !entry.IsNegative &&
                    hitCount >= 2 &&
                    totalTtlSeconds >= 10 &&
                    remainingSeconds <= prefetchThreshold &&
                    Interlocked.CompareExchange(ref entry.PrefetchTriggered, 1, 0) == 0)
                {
                    shouldPrefetch = true;
                    Interlocked.Increment(ref _prefetches);
                }

                RaiseStatsChanged();
                return true;
            }

            // 已过期:把 entry 降级到 stale 池,由后续 TryGetStaleResponse 兜底
            if (_entries.TryRemove(new KeyValuePair<string, CacheEntry>(key, entry)))
            {
                DecrementCounter(entry.IsNegative);
                Interlocked.Increment(ref _expiredEvictions);
                MoveToStaleIfEligible(entry, now);
            }
        }

        // Both a missing key and an expired entry count as a miss.
        Interlocked.Increment(ref _misses);
        return false;
    }

    /// <summary>
    /// 兜底:返回已过期但还在 grace 内的缓存响应。
    /// </summary>
    public bool TryGetStaleResponse(ReadOnlySpan<byte> queryWire, out byte[] responseBytes)
    {
        responseBytes = Array.Empty<byte>();

        var settings = _settings.Current.Cache;
        if (!settings.IsCacheEnabled || !settings.EnableServeStale || settings.ServeStaleGraceSeconds <= 0)
        {
            return false;
        }

        if (!DnsPacket.TryParse(queryWire, out var packet) || packet is null ||
            string.IsNullOrWhiteSpace(packet.PrimaryQuestionName))
        {
            return false;
        }

        var key = BuildCacheKey(packet.PrimaryQuestionName, packet.PrimaryQuestionType);
        var now = _clock();

        if (_staleEntries.TryGetValue(key, out var stale))
        {
            // A stale item found past its window, or shorter than a header, is dropped on lookup.
            if (now < stale.StaleUntil && stale.WireBytes.Length >= DnsPacket.HeaderSize)
            {
                var clone = (byte[])stale.WireBytes.Clone();
                DnsPacket.WriteTransactionId(clone, packet.Header.Id);
                // Answers always carry the fixed 30 s TTL, whatever grace time remains.
                DnsPacket.RewriteAnswerTtls(clone, ServeStaleResponseTtlSeconds);
                responseBytes = clone;

                Interlocked.Increment(ref _staleHits);
                RaiseStatsChanged();
                return true;
            }

            _staleEntries.TryRemove(key, out _);
        }

        return false;
    }

    /// <summary>
    /// queryWire may be empty, which skips the check that query and response ask the same question.
    /// </summary>
    public void StoreResponse(ReadOnlySpan<byte> queryWire, ReadOnlySpan<byte> responseWire)
    {
        if (!IsEnabled)
        {
            return;
        }

        if (responseWire.Length < DnsPacket.HeaderSize)
        {
            return;
        }

        if (!DnsPacket.TryParse(responseWire, out var responsePacket) || responsePacket is null)
        {
            return;
        }

        // Only packets flagged as responses are stored.
        if (!responsePacket.Header.IsResponse || responsePacket.Header.IsTruncated)
        {
            // 截断响应不缓存:客户端应当走 TCP fallback 拿完整结果
            return;
        }

        if (string.IsNullOrWhiteSpace(responsePacket.PrimaryQuestionName))
        {
            return;
        }

        if (queryWire.Length > 0)
        {
            // A non-empty query must parse and match the response's question type and normalized
            // name, otherwise nothing is stored.
            if (queryWire.Length < DnsPacket.HeaderSize ||
                !DnsPacket.TryParse(queryWire, out var queryPacket) ||
                queryPacket is null ||
                string.IsNullOrWhiteSpace(queryPacket.PrimaryQuestionName) ||
                queryPacket.PrimaryQuestionType != responsePacket.PrimaryQuestionType ||
                !string.Equals(
                    RoutingMatcher.NormalizeDomain(queryPacket.PrimaryQuestionName),
                    RoutingMatcher.NormalizeDomain(responsePacket.PrimaryQuestionName),
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
        }

        var responseCode = responsePacket.Header.ResponseCode;
        var cacheSettings = _settings.Current.Cache;
        var now = _clock();
        TimeSpan ttl;
        bool isNegative;

        if (responseCode == DnsResponseCode.NoError && responsePacket.Answers.Count > 0)
        {
            var minTtl = responsePacket.MinAnswerTtl;
            // A missing minimum TTL or a zero one means the answer is not cached at all.
            if (minTtl is null || minTtl.Value == 0)
            {
                return;
            }

            // The minimum answer TTL is capped at int.MaxValue and clamped to the configured
            // range; with bounds of 60 and 86400, an answer TTL of 5 becomes 60 and one of 1000000
            // becomes 86400.
            var clampedSeconds = Math.Clamp(
                (int)Math.Min(minTtl.Value, int.MaxValue),
                cacheSettings.MinPositiveTtlSeconds,
                cacheSettings.MaxPositiveTtlSeconds);

            ttl = TimeSpan.FromSeconds(clampedSeconds);
            isNegative = false;
        }
        else if (responseCode == DnsResponseCode.NxDomain ||
                 (responseCode == DnsResponseCode.NoError && responsePacket.Answers.Count == 0))
        {
            ttl = TimeSpan.FromSeconds(cacheSettings.NegativeTtlSeconds);
            isNegative = true;
        }
        else
        {
            return;
        }

        // Room is made before the insert, so the new entry joins a pool already trimmed below
        // MaxEntries.
        EnforceCapacity(now, cacheSettings.MaxEntries);

        var key = BuildCacheKey(responsePacket.PrimaryQuestionName, responsePacket.PrimaryQuestionType);

        var entry = new CacheEntry(
            key: key,
            wireBytes: responseWire.ToArray(),
            storedAt: now,
            expiresAt: now.Add(ttl),
            isNegative: isNegative);

        // The loop adds the entry, or else swaps it for the current value; if another thread
        // removes or replaces that value in between, it retries. Counters move on a swap only when
        // polarity changes.
        while (true)
        {
            if (_entries.TryAdd(key, entry))
            {
                IncrementCounter(entry.IsNegative);
                break;
            }

            if (_entries.TryGetValue(key, out var existing) && _entries.TryUpdate(key, entry, existing))
            {
                if (existing.IsNegative != entry.IsNegative)
                {
                    IncrementCounter(entry.IsNegative);
                    DecrementCounter(existing.IsNegative);
                }
                break;
            }
        }

        // 同 key 已经刷新成新条目,旧的 stale 单值必须丢掉,否则会出现
        // "正向缓存有新响应,stale 仍是旧值"的不一致状态。
        _staleEntries.TryRemove(key, out _);

        RaiseStatsChanged();
    }

    /// <summary>
    /// Holding _evictLock keeps a sweep or trim from running while the pools and counters are
    /// reset; the eviction timestamp restarts the two-second window.
    /// </summary>
    public void Clear()
    {
        lock (_evictLock)
        {
            _entries.Clear();
            _staleEntries.Clear();
            Interlocked.Exchange(ref _positiveEntries, 0);
            Interlocked.Exchange(ref _negativeEntries, 0);
            _lastEvictUtc = _clock();
        }

        RaiseStatsChanged(true);
    }

    /// <summary>
    /// Manual sweep that publishes stats only when it actually removed something.
    /// </summary>
    public int EvictExpired()
    {
        var now = _clock();
        var removed = EvictExpiredInternal(now);
        if (removed > 0)
        {
            RaiseStatsChanged(true);
        }
        return removed;
    }

    /// <summary>
    /// 避免每次请求 O(n) 全量清理;同一时间窗口内只允许执行一次,
    /// 命中路径依然可以通过 <see cref="GetStats"/> 主动触发一次。
    /// </summary>
    private bool ShouldRunPeriodicEviction(DateTimeOffset now)
    {
        lock (_evictLock)
        {
            // When the clock reads earlier than the last sweep, the window check fails, so a sweep
            // runs and the timestamp is reset.
            if (now >= _lastEvictUtc && (now - _lastEvictUtc).TotalSeconds < 2)
            {
                return false;
            }

            _lastEvictUtc = now;
            return true;
        }
    }

    private void IncrementCounter(bool isNegative)
    {
        if (isNegative)
        {
            Interlocked.Increment(ref _negativeEntries);
        }
        else
        {
            Interlocked.Increment(ref _positiveEntries);
        }
    }

    private void DecrementCounter(bool isNegative)
    {
        if (isNegative)
        {
            Interlocked.Decrement(ref _negativeEntries);
        }
        else
        {
            Interlocked.Decrement(ref _positiveEntries);
        }
    }

    private static string BuildCacheKey(string domain, DnsRecordType type)
    {
        return $"{RoutingMatcher.NormalizeDomain(domain)}|{(ushort)type}";
    }

    /// <summary>
    /// 把已过期的正向 entry 转存到 _staleEntries,等待 grace 窗口内由 SERVFAIL 兜底路径复用。
    /// 负缓存故意不做 stale 兜底:NXDOMAIN 缓存被错误复用会让用户拿到错误结果。
    /// </summary>
    private void MoveToStaleIfEligible(CacheEntry entry, DateTimeOffset now)
    {
        var settings = _settings.Current.Cache;
        if (entry.IsNegative || !settings.EnableServeStale || settings.ServeStaleGraceSeconds <= 0)
        {
            return;
        }

        if (entry.WireBytes.Length < DnsPacket.HeaderSize)
        {
            return;
        }

        var staleUntil = entry.ExpiresAt.AddSeconds(settings.ServeStaleGraceSeconds);
        if (now >= staleUntil)
        {
            return;
        }

        // 单槽位 key 映射同样适用于 stale 池,后一次覆盖前一次。
        _staleEntries[entry.Key] = new StaleEntry(entry.Key, entry.WireBytes, staleUntil);
    }

    /// <summary>
    /// Only the timestamp update is locked; ConcurrentDictionary enumeration tolerates concurrent
    /// changes, and conditional removes skip entries replaced meanwhile. Expired positive entries
    /// are offered to the stale pool as they are removed.
    /// </summary>
    private int EvictExpiredInternal(DateTimeOffset now)
    {
        lock (_evictLock)
        {
            _lastEvictUtc = now;
        }

        var removed = 0;
        foreach (var (key, entry) in _entries)
        {
            if (now < entry.ExpiresAt)
            {
                continue;
            }

            if (!_entries.TryRemove(new KeyValuePair<string, CacheEntry>(key, entry)))
            {
                continue;
            }

            DecrementCounter(entry.IsNegative);
            removed++;
            Interlocked.Increment(ref _expiredEvictions);
            MoveToStaleIfEligible(entry, now);
        }

        // 顺带把已经过了 grace 窗口的 stale 项清掉,避免长期悬挂
        foreach (var (key, stale) in _staleEntries)
        {
            if (now >= stale.StaleUntil)
            {
                _staleEntries.TryRemove(new KeyValuePair<string, StaleEntry>(key, stale));
            }
        }

        return removed;
    }

    /// <summary>
    /// The unlocked fast path returns while the live count is below maxEntries and the stale pool
    /// is within it.
    /// </summary>
    private void EnforceCapacity(DateTimeOffset now, int maxEntries)
    {
        var current = Interlocked.Read(ref _positiveEntries) + Interlocked.Read(ref _negativeEntries);
        if (current < maxEntries && _staleEntries.Count <= maxEntries)
        {
            return;
        }

        lock (_evictLock)
        {
            EvictExpiredInternal(now);

            current = Interlocked.Read(ref _positiveEntries) + Interlocked.Read(ref _negativeEntries);
            if (current >= maxEntries)
            {
                // Example: with maxEntries 1000 and 1000 entries still live after the sweep, 1000
                // - 1000 + 1 = 1 entry with the earliest ExpiresAt is removed. Entries removed
                // here are not counted as expired evictions and never reach the stale pool.
                var toRemove = (int)Math.Max(1, current - maxEntries + 1);
                var oldest = _entries.Values
                    .OrderBy(e => e.ExpiresAt)
                    .Take(toRemove)
                    .ToList();

                foreach (var entry in oldest)
                {
                    if (_entries.TryRemove(new KeyValuePair<string, CacheEntry>(entry.Key, entry)))
                    {
                        DecrementCounter(entry.IsNegative);
                    }
                }
            }

            // stale 池独立设上限,跟随主池节奏最简单。
            if (_staleEntries.Count > maxEntries)
            {
                // The stale pool is cut back to exactly maxEntries, dropping those whose grace
                // ends first.
                var staleRemove = _staleEntries.Count - maxEntries;
                var oldest = _staleEntries.Values
                    .OrderBy(s => s.StaleUntil)
                    .Take(staleRemove)
                    .ToList();
                foreach (var s in oldest)
                {
                    _staleEntries.TryRemove(new KeyValuePair<string, StaleEntry>(s.Key, s));
                }
            }
        }
    }

    /// <summary>
    /// With no subscriber it returns before any work. An unforced call is skipped inside the 250 ms
    /// interval or when another thread wins the timestamp swap, while a forced call always
    /// publishes and restarts the interval.
    /// </summary>
    private void RaiseStatsChanged(bool force = false)
    {
        var handler = StatsChanged;
        if (handler is null)
        {
            return;
        }

        // 事件已经携带完整快照,快速命中时无需为每次请求都推送一次统计;
        // 250ms 节流足以让 UI 看到连续变化,同时把通知 CPU 固定到常数级。
        var now = Environment.TickCount64;
        if (!force)
        {
            var last = Volatile.Read(ref _lastStatsBroadcastTick);
            if ((now - last) < StatsBroadcastIntervalMs ||
                Interlocked.CompareExchange(ref _lastStatsBroadcastTick, now, last) != last)
            {
                return;
            }
        }
        else
        {
            Volatile.Write(ref _lastStatsBroadcastTick, now);
        }

        // The snapshot comes from GetStats, which may run a sweep first.
        handler(this, GetStats());
    }

    /// <summary>
    /// Everything is fixed at construction except the two counters, which are public fields so
    /// Interlocked can take them by reference.
    /// </summary>
    private sealed class CacheEntry
    {
        public CacheEntry(string key, byte[] wireBytes, DateTimeOffset storedAt, DateTimeOffset expiresAt, bool isNegative)
        {
            Key = key;
            WireBytes = wireBytes;
            StoredAt = storedAt;
            ExpiresAt = expiresAt;
            IsNegative = isNegative;
        }

        public string Key { get; }

        public byte[] WireBytes { get; }

        public DateTimeOffset StoredAt { get; }

        public DateTimeOffset ExpiresAt { get; }

        public bool IsNegative { get; }

        public int HitCount;

        /// <summary>
        /// 0 = 未触发, 1 = 已触发。用 Interlocked.CompareExchange 保证
        /// 同一 entry 的"一次生命周期只预取一次"。
        /// </summary>
        public int PrefetchTriggered;
    }

    /// <summary>
    /// Keeps the same byte array as the expired CacheEntry; as a record it compares by value, which
    /// the conditional removes rely on.
    /// </summary>
    private sealed record StaleEntry(string Key, byte[] WireBytes, DateTimeOffset StaleUntil);
}
