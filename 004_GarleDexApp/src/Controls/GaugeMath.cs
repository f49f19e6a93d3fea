/*
 * Pure helpers for animated gauges: they pick axis maxima from fixed ascending ladders, map
 * readings into 0..1, ease a needle toward its target per frame, add a small idle shimmer, sort
 * readings into GaugeSeverity levels and trace the start-up sweep. StepNeedle,
 * ComputeLiveIdleJitter and ComputeIgnitionSweepValue all work on normalized 0..1 values, as
 * ComputeNormalized produces. The only shared state is the read-only ceiling tables.
 */
namespace GarleDex.App.Controls;

/// <summary>
/// Side-effect-free math for the animated gauge renderers. These formulas and state
/// helpers are isolated so dashboard code can remain imperative-free and unit-testable
/// without instantiating WPF visuals or running an actual animation clock.
/// </summary>
public static class GaugeMath
{
    /// <summary>
    /// Once elapsed time reaches this, the sweep returns the target and Completed true.
    /// </summary>
    public const double IgnitionSweepDurationSeconds = 1.15;

    /// <summary>
    /// Ascending ladder; the first entry at or above the desired value is used.
    /// </summary>
    private static readonly double[] QueryCeilings =
    {
        50, 100, 250, 500, 1_000, 2_500, 5_000, 10_000,
        25_000, 50_000, 100_000, 250_000, 500_000, 1_000_000, 5_000_000,
    };

    private static readonly double[] PingCeilings =
    {
        50, 100, 150, 200, 300, 500, 1000,
    };

    private static readonly double[] SpeedCeilings =
    {
        1, 2, 5, 10, 25, 50, 100, 250, 500, 1000,
    };

    /// <summary>
    /// Keeps 20% headroom above the current value. For example current 400 with base 100 gives
    /// needed 480, so 500; past the ladder, 7,300,000 rounds up within its decade to 8,000,000.
    /// Negative values count as 0 and the result is at least 1.
    /// </summary>
    public static double ComputeAutoScaleMax(double currentValue, double baseCeiling)
    {
        var needed = Math.Max(1.0, Math.Max(0.0, currentValue) * 1.20);
        var desired = Math.Max(Math.Max(1.0, baseCeiling), needed);

        foreach (var ceiling in QueryCeilings)
        {
            if (ceiling >= desired)
            {
                return ceiling;
            }
        }

        var magnitude = Math.Pow(10, Math.Floor(Math.Log10(desired)));
        return Math.Ceiling(desired / magnitude) * magnitude;
    }

    /// <summary>
    /// 1500 gives "1.5k", 2,000,000 gives "2M", 999 gives "999"; invariant formatting keeps "." as
    /// the decimal point in any locale.
    /// </summary>
    public static string FormatCompactScaleLabel(double value)
    {
        if (value >= 1_000_000)
        {
            return FormattableString.Invariant($"{value / 1_000_000:0.#}M");
        }

        if (value >= 1_000)
        {
            return FormattableString.Invariant($"{value / 1_000:0.#}k");
        }

        return FormattableString.Invariant($"{value:0}");
    }

    /// <summary>
    /// An empty or inverted range and NaN or infinite input give 0 instead of dividing by zero; 75
    /// in 0..100 gives 0.75 and 150 clamps to 1.
    /// </summary>
    public static double ComputeNormalized(double value, double min, double max)
    {
        if (max <= min || double.IsNaN(value) || double.IsInfinity(value))
        {
            return 0.0;
        }

        return Math.Clamp((value - min) / (max - min), 0.0, 1.0);
    }

    /// <summary>
    /// Frame-rate-independent exponential smoothing: at 60 fps with responsiveness 8, alpha is
    /// about 0.125, so from 0 toward 1 the needle reaches about 0.125. The dt clamp limits a long
    /// stall to about 86% of the gap, and the final snap lets the needle land exactly on the
    /// target.
    /// </summary>
    public static double StepNeedle(double current, double target, double dtSeconds, double responsiveness = 8.0)
    {
        var boundedDelta = Math.Clamp(dtSeconds, 0.001, 0.25);
        var clampedTarget = Math.Clamp(target, 0.0, 1.0);
        var clampedCurrent = Math.Clamp(current, 0.0, 1.0);
        var alpha = 1.0 - Math.Exp(-Math.Max(0.5, responsiveness) * boundedDelta);
        var next = clampedCurrent + (clampedTarget - clampedCurrent) * alpha;
        return Math.Abs(clampedTarget - next) < 0.0002 ? clampedTarget : next;
    }

    /// <summary>
    /// Returns an offset, not a position: two sine waves (amplitude 0.009 and 0.0045) plus any
    /// positive pulse, clamped so value plus offset stays in 0.015..1; at value 0 with shimmer
    /// -0.01 it returns 0.015, keeping a sliver visible.
    /// </summary>
    public static double ComputeLiveIdleJitter(double timeSeconds, double normalizedValue, bool isActive, double phaseOffset, double pulseBoost)
    {
        if (!isActive)
        {
            return 0.0;
        }

        var shimmer =
            Math.Sin(timeSeconds * 2.7 + phaseOffset) * 0.009 +
            Math.Sin(timeSeconds * 6.3 + phaseOffset * 1.7) * 0.0045 +
            Math.Max(0.0, pulseBoost);

        return Math.Clamp(normalizedValue + shimmer, 0.015, 1.0) - normalizedValue;
    }

    /// <summary>
    /// Non-finite samples are ignored and an empty list gives 50. A peak of 180 gives 216, so 300;
    /// a peak of 1200 gives 1440, rounded up to 1500.
    /// </summary>
    public static double ComputePingWaveCeiling(IReadOnlyList<double> pingsMs)
    {
        ArgumentNullException.ThrowIfNull(pingsMs);

        var maxObserved = 0.0;

        for (var i = 0; i < pingsMs.Count; i++)
        {
            var value = pingsMs[i];
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                continue;
            }

            if (value > maxObserved)
            {
                maxObserved = value;
            }
        }

        var desired = Math.Max(50.0, maxObserved * 1.20);

        foreach (var ceiling in PingCeilings)
        {
            if (ceiling >= desired)
            {
                return ceiling;
            }
        }

        return Math.Ceiling(desired / 500.0) * 500.0;
    }

    /// <summary>
    /// An empty list gives 1; a peak of 30 gives 36, so 50; a peak of 900 gives 1080, past the
    /// ladder, so 1500.
    /// </summary>
    public static double ComputeSpeedWaveCeiling(IReadOnlyList<double> speedsMbps)
    {
        ArgumentNullException.ThrowIfNull(speedsMbps);

        var maxObserved = 0.0;

        for (var i = 0; i < speedsMbps.Count; i++)
        {
            var value = speedsMbps[i];
            if (double.IsNaN(value) || double.IsInfinity(value))
            {
                continue;
            }

            if (value > maxObserved)
            {
                maxObserved = value;
            }
        }

        var desired = Math.Max(1.0, maxObserved * 1.20);

        foreach (var ceiling in SpeedCeilings)
        {
            if (ceiling >= desired)
            {
                return ceiling;
            }
        }

        return Math.Ceiling(desired / 500.0) * 500.0;
    }

    /// <summary>
    /// No reading is Neutral; below 50 ms Good, 50 to 120 ms Warning, above that Danger.
    /// </summary>
    public static GaugeSeverity EvaluateLatencySeverity(double? latencyMs)
    {
        if (!latencyMs.HasValue)
        {
            return GaugeSeverity.Neutral;
        }

        return latencyMs.Value switch
        {
            < 50 => GaugeSeverity.Good,
            <= 120 => GaugeSeverity.Warning,
            _ => GaugeSeverity.Danger,
        };
    }

    /// <summary>
    /// With no queries the percentage means nothing, so Neutral; otherwise 60 and up Good, 30 to 60
    /// Neutral, below 30 Warning.
    /// </summary>
    public static GaugeSeverity EvaluateCacheHitSeverity(double cacheHitPercent, long totalQueries)
    {
        if (totalQueries <= 0)
        {
            return GaugeSeverity.Neutral;
        }

        return cacheHitPercent switch
        {
            >= 60 => GaugeSeverity.Good,
            >= 30 => GaugeSeverity.Neutral,
            _ => GaugeSeverity.Warning,
        };
    }

    /// <summary>
    /// A null packet loss makes its comparisons false, so stability alone decides. Danger is
    /// checked before Warning, so the worse condition wins: stability 97 with loss 3 is Warning.
    /// </summary>
    public static GaugeSeverity EvaluateStabilitySeverity(double? stabilityPercent, double? packetLossPercent, int totalProbes)
    {
        if (totalProbes <= 0 || !stabilityPercent.HasValue)
        {
            return GaugeSeverity.Neutral;
        }

        if (packetLossPercent >= 10.0 || stabilityPercent < 80.0)
        {
            return GaugeSeverity.Danger;
        }

        if (packetLossPercent >= 2.0 || stabilityPercent < 95.0)
        {
            return GaugeSeverity.Warning;
        }

        return GaugeSeverity.Good;
    }

    /// <summary>
    /// Computes the eased hero value for a gauge "powering on" sweep. The target is
    /// clamped to the requested range and the final pose settles exactly on the target,
    /// avoiding a value jump after the sweep has stopped.
    /// </summary>
    public static (double Value, bool Completed) ComputeIgnitionSweepValue(
        double elapsedSeconds,
        double startNormalized,
        double targetNormalized)
    {
        var start = Math.Clamp(startNormalized, 0.0, 1.0);
        var target = Math.Clamp(targetNormalized, 0.0, 1.0);

        // Zero, negative or non-finite time holds the start pose and reports not completed.
        if (!double.IsFinite(elapsedSeconds) || elapsedSeconds <= 0)
        {
            return (start, false);
        }

        if (elapsedSeconds >= IgnitionSweepDurationSeconds)
        {
            return (target, true);
        }

        // Phases: up to 0.42 s rise to the maximum, until 0.56 s flicker between 0.992 and 1, then
        // until 1.15 s ease down to the target.
        const double sweepEndSeconds = 0.42;
        const double settleEndSeconds = 0.56;

        if (elapsedSeconds < sweepEndSeconds)
        {
            // Drive the needle through its full travel with an ease-out ramp, leaving it
            // resting on the maximum.
            var sweepProgress = elapsedSeconds / sweepEndSeconds;
            // Ease-out cubic: halfway (0.21 s) gives 0.875, so from start 0 the needle is at
            // 0.875.
            var sweepEased = 1.0 - Math.Pow(1.0 - sweepProgress, 3);
            return (start + (1.0 - start) * sweepEased, Completed: false);
        }

        if (elapsedSeconds < settleEndSeconds)
        {
            // Brief flicker just below the maximum.
            return (Math.Clamp(0.996 + 0.004 * Math.Sin(elapsedSeconds * 40), 0.0, 1.0), Completed: false);
        }

        // Ease back from the maximum toward the live target value instead of snapping there.
        var returnProgress = (elapsedSeconds - settleEndSeconds)
            / (IgnitionSweepDurationSeconds - settleEndSeconds);
        // Both branches give 0.5 at progress 0.5, so the curve has no jump at the switch.
        var eased = returnProgress < 0.5
            ? 4 * returnProgress * returnProgress * returnProgress
            : 1 - Math.Pow(-2 * returnProgress + 2, 3) / 2; // InOutCubic

        // Goes from 1 at 0.56 s down to the target; for example target 0.3 with eased 0.5 gives
        // 0.65.
        return (1.0 + (target - 1.0) * eased, Completed: false);
    }
}
