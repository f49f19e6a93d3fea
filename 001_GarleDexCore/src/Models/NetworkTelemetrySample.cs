namespace GarleDex.Core.Models;

/// <summary>
/// Single telemetry point: latency, transfer speed, stability summary, and ping-probe counts for the sampling period.
/// </summary>
public readonly record struct NetworkTelemetrySample(
    DateTimeOffset Timestamp,
    double? PingMs,
    double DownloadBytesPerSecond,
    double UploadBytesPerSecond,
    double? PacketLossPercent = null,
    double? StabilityPercent = null,
    int TotalPingProbes = 0,
    int FailedPingProbes = 0)
{
    /// <summary>
    /// Bytes to decimal megabits: times 8 bits, divided by 1,000,000, so 1,250,000 B/s gives 10
    /// Mbps.
    /// </summary>
    public double DownloadMbps => DownloadBytesPerSecond * 8 / 1_000_000d;

    /// <summary>
    /// Same conversion as download, decimal megabits rather than 2^20.
    /// </summary>
    public double UploadMbps => UploadBytesPerSecond * 8 / 1_000_000d;
}
