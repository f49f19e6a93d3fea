/*
 * Immutable snapshot of update download progress; the estimated remaining time is nullable, so an
 * unknown value can be represented.
 */
namespace GarleDex.Core.Models;

public sealed record UpdateDownloadProgress(
    long BytesDownloaded,
    long TotalBytes,
    double ProgressPercent,
    double InstantBytesPerSecond,
    double AverageBytesPerSecond,
    TimeSpan? EstimatedRemaining);
