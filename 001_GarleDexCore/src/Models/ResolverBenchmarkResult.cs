/*
 * An immutable summary of one resolver's benchmark, holding query counts, latency statistics,
 * rates and a reliability score, stamped with its measurement time.
 */
namespace GarleDex.Core.Models;

/// <summary>
/// All sixteen properties are required and init-only, so an initializer must set every one of them.
/// Values cannot change afterward, and record equality compares all of them.
/// </summary>
public sealed record ResolverBenchmarkResult
{
    public required string ResolverId { get; init; }

    public required string ResolverName { get; init; }

    public required string Provider { get; init; }

    public required DnsProtocol Protocol { get; init; }

    public required int TotalQueries { get; init; }

    public required int SuccessfulQueries { get; init; }

    public required int TimeoutQueries { get; init; }

    public required double AverageLatencyMs { get; init; }

    public required double MinLatencyMs { get; init; }

    public required double MaxLatencyMs { get; init; }

    public required double P95LatencyMs { get; init; }

    public required double JitterMs { get; init; }

    public required double SuccessRatePercent { get; init; }

    public required double TimeoutRatePercent { get; init; }

    public required double ReliabilityScore { get; init; }

    public required DateTimeOffset MeasuredAt { get; init; }
}
