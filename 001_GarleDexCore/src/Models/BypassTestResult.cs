namespace GarleDex.Core.Models;

/// <summary>
/// Structured result of running the connectivity test against a single test host.
/// </summary>
public sealed record BypassTestResult
{
    public required string Host { get; init; }
    /// <summary>
    /// Defaults to 443. IsNonHttpsPort is a separate flag and is not derived from this port, so set
    /// the two together.
    /// </summary>
    public int TestedPort { get; init; } = 443;
    public string? ResolvedIp { get; init; }
    public bool OsDnsPoisoned { get; init; }

    public bool IsNonHttpsPort { get; init; }

    /// <summary>
    /// Each path has its own success flag, latency and error. The nullable values stay null unless
    /// the producer fills them.
    /// </summary>
    public bool DirectSucceeded { get; init; }
    public double? DirectLatencyMs { get; init; }
    public string? DirectError { get; init; }

    public bool DpiBypassSucceeded { get; init; }
    public double? DpiBypassLatencyMs { get; init; }
    public int? DpiBypassStatusCode { get; init; }
    public string? DpiBypassError { get; init; }

    public bool TunnelSucceeded { get; init; }
    public double? TunnelLatencyMs { get; init; }
    public string? TunnelError { get; init; }

    /// <summary>
    /// AutoHybrid is used when no recommendation is set.
    /// </summary>
    public BypassMode RecommendedMode { get; init; } = BypassMode.AutoHybrid;

    /// <summary>
    /// A short human sentence describing the overall outcome.
    /// </summary>
    public required string Summary { get; init; }
}
