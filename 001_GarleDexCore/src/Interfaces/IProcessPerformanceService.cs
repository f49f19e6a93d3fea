using GarleDex.Core.Configuration;

namespace GarleDex.Core.Interfaces;

/// <summary>Provides current .NET process metrics for diagnostics and performance tuning.</summary>
public interface IProcessPerformanceService
{
    /// <summary>Captures a snapshot of process memory, threads, GC counts, uptime, and the active monitoring mode.</summary>
    ProcessPerformanceSnapshot CaptureSnapshot();

    /// <summary>Requests the GC compact managed heap blocks and empty ephemeral segments into working set, then returns an updated snapshot.</summary>
    ProcessPerformanceSnapshot TrimWorkingSet();

    /// <summary>Alias for <see cref="TrimWorkingSet"/> when the caller only needs trim without reading the returned snapshot.</summary>
    void TrimWorkingSetOnly()
    {
        // Discards the returned snapshot; use TrimWorkingSet directly when the post-trim figures
        // are needed.
        TrimWorkingSet();
    }
}

/// <summary>Point-in-time .NET process and garbage-collector metrics suitable for diagnostics display.</summary>
public sealed record ProcessPerformanceSnapshot
{
    /// <summary>Physical memory currently assigned to the process working set, in megabytes.</summary>
    public required double WorkingSetMb { get; init; }

    /// <summary>Private committed bytes for the process (OS-reported), in megabytes. May be zero when unavailable.</summary>
    public required double PrivateMemoryMb { get; init; }

    /// <summary>Bytes currently allocated on the managed heap, in megabytes.</summary>
    public required double ManagedHeapMb { get; init; }

    /// <summary>Managed threads (<see cref="System.Diagnostics.Process.Threads"/> count).</summary>
    public required int ThreadCount { get; init; }

    /// <summary>Kernel handles owned by the process.</summary>
    public required int HandleCount { get; init; }

    /// <summary>
    /// Cumulative gen 0 collection count since process start; the gen 1 and gen 2 counts below are
    /// also cumulative.
    /// </summary>
    public required int GcGen0Collections { get; init; }

    /// <summary>
    /// Compare two snapshots to get the gen 1 collections made between them.
    /// </summary>
    public required int GcGen1Collections { get; init; }

    /// <summary>
    /// A rising gen 2 count means full collections, which take the longest of the three.
    /// </summary>
    public required int GcGen2Collections { get; init; }

    /// <summary>Elapsed time since the current process started.</summary>
    public required TimeSpan Uptime { get; init; }

    /// <summary>Current diagnostic monitoring tier applied at engine startup (from saved configuration).</summary>
    public required MonitoringMode ActiveMonitoringMode { get; init; }
}

/// <summary>Result of attempting to restore saved DNS settings on a Windows adapter.</summary>
public sealed record WindowsDnsOperationResult(
    bool Success,
    string? ErrorMessage = null,
    bool RolledBack = false);

/// <summary>Result of applying or reverting per-user WinINet (Internet Settings) proxy configuration on Windows.</summary>
public sealed record WindowsProxyOperationResult(
    bool Success,
    string? ErrorMessage = null,
    bool RolledBack = false);
