/*
 * Holds one resolver's latest probe result and cumulative probe counts, keyed by resolver id.
 */
namespace GarleDex.Core.Models;

public sealed record ResolverHealthStatus
{
    public required string ResolverId { get; init; }

    /// <summary>
    /// Nullable so an unknown state stays distinct from false.
    /// </summary>
    public bool? IsAvailable { get; init; }
    public double? LastLatencyMs { get; init; }
    public double? ReliabilityScore { get; init; }

    public int TotalProbes { get; init; }
    public int SuccessfulProbes { get; init; }

    public DateTimeOffset? LastCheckedAt { get; init; }
    public string? LastError { get; init; }
}
