using System.Diagnostics;
using System.Runtime;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;

namespace GarleDex.Network.Monitoring;

/// <summary>
/// Reads this process's memory, thread, handle and GC figures, and trims the working set on request.
/// </summary>
public sealed class ProcessPerformanceService : IProcessPerformanceService
{
    private const double BytesPerMb = 1024d * 1024d;
    private readonly ISettingsService _settings;

    public ProcessPerformanceService(ISettingsService settings)
    {
        _settings = settings;
    }

    public ProcessPerformanceSnapshot CaptureSnapshot()
    {
        using var process = Process.GetCurrentProcess();
        process.Refresh();
        return new ProcessPerformanceSnapshot
        {
            WorkingSetMb = Math.Round(process.WorkingSet64 / BytesPerMb, 1),
            PrivateMemoryMb = Math.Round(process.PrivateMemorySize64 / BytesPerMb, 1),
            ManagedHeapMb = Math.Round(GC.GetTotalMemory(false) / BytesPerMb, 1),
            ThreadCount = process.Threads.Count,
            HandleCount = process.HandleCount,
            GcGen0Collections = GC.CollectionCount(0),
            GcGen1Collections = GC.CollectionCount(1),
            GcGen2Collections = GC.CollectionCount(2),
            Uptime = DateTime.Now - process.StartTime,
            ActiveMonitoringMode = _settings.Current.Performance.MonitoringMode,
        };
    }

    /// <summary>
    /// Compacts the managed heap (large object heap included) and returns the figures after it.
    /// </summary>
    public ProcessPerformanceSnapshot TrimWorkingSet()
    {
        GCSettings.LargeObjectHeapCompactionMode = GCLargeObjectHeapCompactionMode.CompactOnce;
        GC.Collect(GC.MaxGeneration, GCCollectionMode.Aggressive, blocking: true, compacting: true);
        GC.WaitForPendingFinalizers();
        return CaptureSnapshot();
    }
}
