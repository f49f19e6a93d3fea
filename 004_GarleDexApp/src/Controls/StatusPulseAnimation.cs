/*
 * Computes the per-frame values for a status pulse animation from a style and an elapsed time in
 * seconds, as a pure function with no state. Evaluate cleans the time and dispatches to one curve
 * per style. Each curve produces an intensity from 0 to 1 and derives halo opacity, halo scale and
 * surface opacity from it.
 */
namespace GarleDex.App.Controls;

public readonly record struct StatusPulseFrame(
    double Intensity,
    double HaloOpacity,
    double HaloScale,
    double SurfaceOpacity);

public static class StatusPulseMath
{
    public static StatusPulseFrame Evaluate(
        GarleDex.Core.Configuration.StatusPulseStyle style,
        double timeSeconds)
    {
        // Negative, NaN and infinite times all become 0, so every curve starts from its first
        // frame instead of producing NaN values.
        var seconds = double.IsFinite(timeSeconds) && timeSeconds > 0
            ? timeSeconds
            : 0;

        return style switch
        {
            GarleDex.Core.Configuration.StatusPulseStyle.Breathing => EvaluateBreath(seconds),
            GarleDex.Core.Configuration.StatusPulseStyle.Comet => EvaluateComet(seconds),
            GarleDex.Core.Configuration.StatusPulseStyle.Heartbeat => EvaluateHeartbeat(seconds),
            GarleDex.Core.Configuration.StatusPulseStyle.Shimmer => EvaluateShimmer(seconds),
            _ => new StatusPulseFrame(0, 0, 1, 1)
        };
    }

    private static StatusPulseFrame EvaluateBreath(double seconds)
    {
        const double period = 1.9;
        var phase = 2 * Math.PI * seconds / period;
        // The raised cosine runs from 0 at t=0 up to 1 at t=0.95s and back down over each 1.9s
        // cycle.
        var intensity = 0.5 - 0.5 * Math.Cos(phase);
        return new StatusPulseFrame(
            intensity,
            0.14 + 0.68 * intensity,
            1 + 0.1 * intensity,
            0.76 + 0.24 * intensity);
    }

    private static StatusPulseFrame EvaluateComet(double seconds)
    {
        const double period = 1.8;
        // Progress is the fraction through the 1.8s cycle, in [0,1). Intensity peaks at progress
        // 0.5, which is t=0.9s. The halo fades from 0.88 to 0 while its scale grows from 1 to 1.3,
        // then both jump back when the cycle wraps.
        var progress = seconds % period / period;
        var intensity = Math.Sin(progress * Math.PI);
        var fade = Math.Pow(1 - progress, 1.35);
        return new StatusPulseFrame(
            intensity,
            0.88 * fade,
            1 + 0.3 * progress,
            1);
    }

    private static StatusPulseFrame EvaluateHeartbeat(double seconds)
    {
        const double period = 2.0;
        var progress = seconds % period / period;
        // Two Gaussian bumps fall at 0.28s and 0.68s of each 2s cycle, and the second is scaled to
        // 0.72. The clamp keeps their sum within 0 to 1 where the bumps overlap.
        var firstBeat = Math.Exp(-Math.Pow((progress - 0.14) / 0.055, 2));
        var secondBeat = 0.72 * Math.Exp(-Math.Pow((progress - 0.34) / 0.065, 2));
        var intensity = Math.Clamp(firstBeat + secondBeat, 0, 1);
        return new StatusPulseFrame(
            intensity,
            0.1 + 0.85 * intensity,
            1 + 0.16 * intensity,
            0.78 + 0.22 * intensity);
    }

    private static StatusPulseFrame EvaluateShimmer(double seconds)
    {
        var phase = 2 * Math.PI * seconds;
        // Each cycle lasts 1s. Intensity is 0 while the sine is below -0.15 and saturates at 1
        // once the sine reaches about 0.30, so it spends a long stretch at full brightness.
        var intensity = Math.Clamp((Math.Sin(phase) + 0.15) * 2.2, 0, 1);
        return new StatusPulseFrame(
            intensity,
            0.08 + 0.88 * intensity,
            1 + 0.12 * intensity,
            0.65 + 0.35 * intensity);
    }
}
