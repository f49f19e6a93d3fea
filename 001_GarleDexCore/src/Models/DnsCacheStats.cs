/*
 * Snapshot of DNS cache counters and capacity; the hit ratio is computed from hits and misses on
 * each read rather than stored.
 */
namespace GarleDex.Core.Models;
public sealed record DnsCacheStats
{
    public required bool IsEnabled { get; init; }
    public required int CurrentEntries { get; init; }
    public required int MaxEntries { get; init; }
    public required long CacheHits { get; init; }
    public required long CacheMisses { get; init; }
    public required long PositiveEntries { get; init; }
    public required long NegativeEntries { get; init; }
    public required long ExpiredEvictions { get; init; }
    public long StaleHits { get; init; }
    public long PrefetchCount { get; init; }
    public int StaleEntries { get; init; }
    public double HitRatioPercent
    {
        get
        {
            var total = CacheHits + CacheMisses;
            // With no lookups recorded, the ratio is 0 instead of dividing by zero.
            if (total <= 0) return 0d;
            // Percentage rounded to one decimal, e.g. 2 hits and 1 miss give 66.7.
            return Math.Round(CacheHits * 100.0 / total, 1);
        }
    }
}
