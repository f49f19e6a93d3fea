using System.Net.NetworkInformation;
using GarleDex.Core.Models;

namespace GarleDex.Network.Monitoring;

public sealed partial class NetworkTelemetryService
{
    /// <summary>
    /// Cumulative byte counters of the configured adapter. Resolved is false when no adapter is
    /// configured or it can no longer be found, so the caller skips the rate for that tick.
    /// </summary>
    private static (long Rx, long Tx, bool Resolved) ReadAdapterBytes(string? adapterId)
    {
        if (string.IsNullOrWhiteSpace(adapterId))
        {
            return (0, 0, false);
        }

        try
        {
            var nic = NetworkInterface.GetAllNetworkInterfaces()
                .FirstOrDefault(n => string.Equals(n.Id, adapterId, StringComparison.OrdinalIgnoreCase));
            if (nic is null)
            {
                return (0, 0, false);
            }

            var stats = nic.GetIPStatistics();
            return (stats.BytesReceived, stats.BytesSent, true);
        }
        catch (Exception ex) when (ex is NetworkInformationException or PlatformNotSupportedException)
        {
            return (0, 0, false);
        }
    }

    /// <summary>
    /// Appends the sample to the bounded history (oldest dropped first) and raises SampleReceived.
    /// </summary>
    private void Publish(NetworkTelemetrySample sample)
    {
        lock (_sync)
        {
            if (_disposed || !IsActive)
            {
                return;
            }

            if (_history.Count >= MaxHistorySamples)
            {
                _history.Dequeue();
            }

            _history.Enqueue(sample);
        }

        SampleReceived?.Invoke(this, sample);
    }
}
