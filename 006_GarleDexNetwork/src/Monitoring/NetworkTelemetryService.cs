/*
 * Samples network throughput and ping latency once per second on a background loop. Resume starts
 * that loop with its own CancellationTokenSource, and Pause or Dispose detach and cancel it. On
 * each tick CaptureSampleAsync reads adapter byte counters and turns them into rates with
 * CalculateRates. On even ticks it also pings, with one fallback target, and scores loss and
 * jitter with CalculateStability before handing the sample to Publish. The adapter and host
 * settings, the byte baseline and the probe windows are all shared under _sync, and
 * ConfigureTargets resets them when the adapter changes.
 */
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;

namespace GarleDex.Network.Monitoring;

public sealed partial class NetworkTelemetryService : INetworkTelemetryService, IDisposable
{
    public const int MaxHistorySamples = 60;
    /// <summary>
    /// Caps both probe windows. When a window is full, its oldest entry is removed before a new one
    /// is added.
    /// </summary>
    public const int MaxStabilityWindow = 20;
    private const string DefaultPingTarget = "1.1.1.1";
    private const string FallbackPingTarget = "8.8.8.8";
    private const int PingTimeoutMs = 1_000;

    private readonly ILogger<NetworkTelemetryService> _logger;
    private readonly object _sync = new();
    private readonly Queue<NetworkTelemetrySample> _history = new(MaxHistorySamples);
    /// <summary>
    /// Holds one entry per probe tick: true if the probe was answered, false if it timed out or
    /// failed.
    /// </summary>
    private readonly List<bool> _pingOutcomes = new(MaxStabilityWindow);
    /// <summary>
    /// Holds latencies of answered probes only, so it can be shorter than _pingOutcomes.
    /// </summary>
    private readonly List<double> _recentPings = new(MaxStabilityWindow);

    private CancellationTokenSource? _loopCts;
    private string? _primaryAdapterId;
    private string? _preferredPingHost;
    /// <summary>
    /// While this is false, the next resolved read only stores a baseline and reports zero rates.
    /// Resume, Pause, Dispose and an adapter change all clear it.
    /// </summary>
    private bool _hasPreviousCounters;
    private long _prevReceivedBytes;
    private long _prevSentBytes;
    /// <summary>
    /// Stores a Stopwatch timestamp, not wall-clock time, so elapsed time is immune to clock
    /// changes.
    /// </summary>
    private long _prevTimestamp;
    private bool _disposed;

    public NetworkTelemetryService(ILogger<NetworkTelemetryService>? logger = null)
    {
        _logger = logger ?? NullLogger<NetworkTelemetryService>.Instance;
    }

    public event EventHandler<NetworkTelemetrySample>? SampleReceived;

    public bool IsActive { get; private set; }

    public void ConfigureTargets(string? primaryAdapterId, string? preferredPingHost)
    {
        lock (_sync)
        {
            // The adapter is compared ignoring case. A different adapter invalidates the byte
            // baseline and both probe windows, while a host change alone keeps them.
            if (!string.Equals(_primaryAdapterId, primaryAdapterId, StringComparison.OrdinalIgnoreCase))
            {
                _primaryAdapterId = primaryAdapterId;
                _hasPreviousCounters = false;
                _pingOutcomes.Clear();
                _recentPings.Clear();
            }

            _preferredPingHost = preferredPingHost;
        }
    }

    public void Resume()
    {
        CancellationTokenSource? ctsToStart = null;

        lock (_sync)
        {
            if (_disposed || IsActive)
            {
                return;
            }

            IsActive = true;
            _hasPreviousCounters = false;
            // The source is created under the lock but the loop starts outside it. Each loop holds
            // its own source, so a later Resume never shares a token with an older loop.
            ctsToStart = new CancellationTokenSource();
            _loopCts = ctsToStart;
        }

        // Nothing awaits this task, so the loop logs its own unexpected errors.
        _ = Task.Run(() => SamplingLoopAsync(ctsToStart));
    }

    public void Pause()
    {
        CancellationTokenSource? cts;
        lock (_sync)
        {
            // Also runs when IsActive is false but a source is still attached, so a stray loop is
            // still cancelled.
            if (!IsActive && _loopCts is null)
            {
                return;
            }

            IsActive = false;
            _hasPreviousCounters = false;
            // The source is detached under the lock and cancelled after it is released.
            cts = DetachLoopCtsLocked();
        }

        CancelAndDisposeQuietly(cts);
    }

    public IReadOnlyList<NetworkTelemetrySample> GetRecentSamples()
    {
        lock (_sync)
        {
            // Returns a copy, so callers can enumerate it while the loop keeps running.
            return _history.ToList();
        }
    }

    public void Dispose()
    {
        CancellationTokenSource? cts;
        lock (_sync)
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            IsActive = false;
            _hasPreviousCounters = false;
            cts = DetachLoopCtsLocked();
        }

        CancelAndDisposeQuietly(cts);
    }

    internal static (double DownRateBps, double UpRateBps) CalculateRates(
        long previousReceived,
        long previousSent,
        long currentReceived,
        long currentSent,
        double elapsedSeconds)
    {
        // Intervals of 0.05 s or less, or over 10 s, give zero rates. For example, 125,000 bytes
        // received over 1.0 s gives 125,000 B/s down.
        if (elapsedSeconds <= 0.05 || elapsedSeconds > 10)
        {
            return (0, 0);
        }

        // A counter that went backwards, for example after a reset, clamps to a zero delta instead
        // of giving a negative rate.
        var deltaReceived = Math.Max(0L, currentReceived - previousReceived);
        var deltaSent = Math.Max(0L, currentSent - previousSent);
        return (deltaReceived / elapsedSeconds, deltaSent / elapsedSeconds);
    }

    internal static (double? PacketLossPercent, double? StabilityScore, int SampleCount, int TimeoutCount) CalculateStability(
        IReadOnlyList<bool> probeOutcomes,
        IReadOnlyList<double> recentPingsMs)
    {
        ArgumentNullException.ThrowIfNull(probeOutcomes);
        ArgumentNullException.ThrowIfNull(recentPingsMs);

        var total = probeOutcomes.Count;
        // An empty window gives null loss and a null score rather than 0.
        if (total == 0)
        {
            return (null, null, 0, 0);
        }

        var timeouts = 0;
        for (var i = 0; i < total; i++)
        {
            if (!probeOutcomes[i])
            {
                timeouts++;
            }
        }

        var packetLoss = Math.Round(timeouts * 100.0 / total, 1);
        var jitterPenalty = 0.0;

        if (recentPingsMs.Count >= 2)
        {
            double jitterSum = 0;
            for (var i = 1; i < recentPingsMs.Count; i++)
            {
                jitterSum += Math.Abs(recentPingsMs[i] - recentPingsMs[i - 1]);
            }

            var averageJitter = jitterSum / (recentPingsMs.Count - 1);
            // Average jitter is the mean absolute difference between consecutive latencies. Each
            // millisecond above 15 costs 0.25 points, capped at 15. For example, pings of 20, 55
            // and 20 ms give jitter 35 and a penalty of 5. With 2 timeouts in 20 probes (10.0 %
            // loss), the score is 100 − 10 − 5 = 85.0.
            jitterPenalty = Math.Clamp((averageJitter - 15) * 0.25, 0, 15);
        }

        var stability = Math.Round(Math.Clamp(100 - packetLoss - jitterPenalty, 0, 100), 1);
        return (packetLoss, stability, total, timeouts);
    }

    public static string FormatThroughput(double bytesPerSecond)
    {
        // Non-positive, NaN and infinite inputs all show as zero.
        if (bytesPerSecond <= 0 || double.IsNaN(bytesPerSecond) || double.IsInfinity(bytesPerSecond))
        {
            return "0 Kbps";
        }

        // Converts bytes to bits with decimal prefixes, so 125,000 B/s gives "1 Mbps". Invariant
        // culture keeps the decimal point a dot.
        var bitsPerSecond = bytesPerSecond * 8.0;
        if (bitsPerSecond < 1_000_000)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bitsPerSecond / 1_000:0.#} Kbps");
        }

        if (bitsPerSecond < 1_000_000_000)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{bitsPerSecond / 1_000_000:0.##} Mbps");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{bitsPerSecond / 1_000_000_000:0.##} Gbps");
    }

    internal static string ResolvePingTarget(string? preferredHost)
    {
        // Only a literal IP address is accepted. Host names, loopback and unspecified addresses
        // fall back to DefaultPingTarget.
        if (!string.IsNullOrWhiteSpace(preferredHost)
            && IPAddress.TryParse(preferredHost.Trim(), out var parsed)
            && !IPAddress.IsLoopback(parsed)
            && !parsed.Equals(IPAddress.Any)
            && !parsed.Equals(IPAddress.IPv6Any))
        {
            return parsed.ToString();
        }

        return DefaultPingTarget;
    }

    private CancellationTokenSource? DetachLoopCtsLocked()
    {
        var stopped = _loopCts;
        _loopCts = null;
        return stopped;
    }

    private static void CancelAndDisposeQuietly(CancellationTokenSource? cts)
    {
        if (cts is null)
        {
            return;
        }

        // Cancel and Dispose each tolerate ObjectDisposedException, so a second call on the same
        // source does not throw.
        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // Already disposed; nothing left to cancel.
        }
        finally
        {
            try
            {
                cts.Dispose();
            }
            catch (ObjectDisposedException)
            {
                // Already disposed by another path.
            }
        }
    }

    private async Task SamplingLoopAsync(CancellationTokenSource ownCts)
    {
        var ct = ownCts.Token;
        using var ping = new System.Net.NetworkInformation.Ping();
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));

        // Carries the last answered latency and its time across ticks. Odd ticks and failed probes
        // can keep showing that value until it is more than 6 s old.
        double? lastPingMs = null;
        var lastPingAt = DateTimeOffset.UtcNow;
        long tickIndex = 0;

        try
        {
            // The first sample arrives after one second. Cancelling the token makes this wait
            // throw OperationCanceledException, which the first catch absorbs.
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                var sample = await CaptureSampleAsync(ping, tickIndex, lastPingMs, lastPingAt, ct)
                    .ConfigureAwait(false);
                // Only an answered probe advances lastPingMs and lastPingAt.
                if (sample.ProbeLatencyMs is { } latest)
                {
                    lastPingMs = latest;
                    lastPingAt = sample.Sample.Timestamp;
                }

                Publish(sample.Sample);

                tickIndex++;
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Expected on Pause/Dispose.
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Telemetry sampling loop exited with an unexpected error.");
        }
    }

    private async Task<(NetworkTelemetrySample Sample, double? ProbeLatencyMs)> CaptureSampleAsync(
        Ping ping,
        long tickIndex,
        double? lastPingMs,
        DateTimeOffset lastPingAt,
        CancellationToken ct)
    {
        string? adapterId;
        string? preferredHost;
        // Settings are copied under the lock so the I/O below runs without holding it.
        lock (_sync)
        {
            adapterId = _primaryAdapterId;
            preferredHost = _preferredPingHost;
        }

        var timestamp = Stopwatch.GetTimestamp();
        var (rxBytes, txBytes, adapterResolved) = ReadAdapterBytes(adapterId);

        double downRate = 0;
        double upRate = 0;

        // If the adapter is not resolved, the rates stay 0 and the stored baseline is left
        // unchanged.
        if (adapterResolved)
        {
            lock (_sync)
            {
                if (_hasPreviousCounters)
                {
                    var elapsed = Stopwatch.GetElapsedTime(_prevTimestamp, timestamp).TotalSeconds;
                    var (down, up) = CalculateRates(
                        _prevReceivedBytes,
                        _prevSentBytes,
                        rxBytes,
                        txBytes,
                        elapsed);
                    downRate = down;
                    upRate = up;
                }

                // The baseline is updated on every resolved read, including the first one, which
                // reports no rate.
                _prevReceivedBytes = rxBytes;
                _prevSentBytes = txBytes;
                _prevTimestamp = timestamp;
                _hasPreviousCounters = true;
            }
        }

        double? probeLatencyMs = null;
        var pingMs = lastPingMs;
        var now = DateTimeOffset.UtcNow;

        // The ICMP probe runs only on every other tick so the network stack is not hammered.
        if (tickIndex % 2 == 0)
        {
            var target = ResolvePingTarget(preferredHost);
            probeLatencyMs = await ProbePingAsync(ping, target, ct).ConfigureAwait(false);
            // A failed probe keeps the previous latency if it is at most 6 s old. For example, a
            // success 4 s ago is still shown, while one 7 s ago shows null.
            pingMs = probeLatencyMs ?? (now - lastPingAt <= TimeSpan.FromSeconds(6) ? lastPingMs : null);
        }
        else if (now - lastPingAt > TimeSpan.FromSeconds(6))
        {
            pingMs = null;
        }

        lock (_sync)
        {
            // A probe cut short by cancellation is not recorded, so it is not counted as a
            // timeout.
            if (tickIndex % 2 == 0 && !ct.IsCancellationRequested)
            {
                if (_pingOutcomes.Count >= MaxStabilityWindow)
                {
                    _pingOutcomes.RemoveAt(0);
                }

                _pingOutcomes.Add(probeLatencyMs.HasValue);

                if (probeLatencyMs is { } latencyMs)
                {
                    if (_recentPings.Count >= MaxStabilityWindow)
                    {
                        _recentPings.RemoveAt(0);
                    }

                    _recentPings.Add(latencyMs);
                }
            }

            // Stability is recomputed on every tick, so odd ticks report the unchanged window.
            var stability = CalculateStability(_pingOutcomes, _recentPings);

            return (new NetworkTelemetrySample(
                now,
                pingMs,
                downRate,
                upRate,
                stability.PacketLossPercent,
                stability.StabilityScore,
                stability.SampleCount,
                stability.TimeoutCount), probeLatencyMs);
        }
    }

    private static async Task<double?> ProbePingAsync(Ping ping, string primaryTarget, CancellationToken ct)
    {
        var result = await SendSinglePingAsync(ping, primaryTarget, ct).ConfigureAwait(false);
        if (result is not null)
        {
            return result;
        }

        // The fallback is tried once, and only when the primary target differs from it and the
        // loop is not being cancelled.
        if (ct.IsCancellationRequested || string.Equals(primaryTarget, FallbackPingTarget, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        return await SendSinglePingAsync(ping, FallbackPingTarget, ct).ConfigureAwait(false);
    }

    private static async Task<double?> SendSinglePingAsync(Ping ping, string host, CancellationToken ct)
    {
        try
        {
            var sw = Stopwatch.StartNew();
            PingReply reply;

            if (IPAddress.TryParse(host, out var address))
            {
                reply = await ping
                    .SendPingAsync(address, TimeSpan.FromMilliseconds(PingTimeoutMs), cancellationToken: ct)
                    .ConfigureAwait(false);
            }
            else
            {
                // This overload takes no token, so WaitAsync stops waiting on cancellation. The
                // ping itself is still bounded by PingTimeoutMs.
                reply = await ping.SendPingAsync(host, PingTimeoutMs).WaitAsync(ct).ConfigureAwait(false);
            }

            sw.Stop();

            if (reply.Status == IPStatus.Success)
            {
                // A reply can report zero round-trip time. In that case the stopwatch time is used
                // instead, floored at 0.5 ms, so a successful probe never reads as 0.
                return reply.RoundtripTime > 0
                    ? reply.RoundtripTime
                    : Math.Max(0.5, Math.Round(sw.Elapsed.TotalMilliseconds, 1));
            }
        }
        catch (Exception ex) when (ex is PingException or System.Net.Sockets.SocketException or TimeoutException or InvalidOperationException)
        {
            // Treated as an unanswered probe.
        }

        // Cancellation exceptions are not caught here and reach SamplingLoopAsync. The listed ping
        // errors, and any non-success status, return null.
        return null;
    }
}
