/*
 * Decides which operation mode to run in from live signals and rule settings, with a hold-down on
 * leaving an escalated mode. Evaluate asks DetermineDesiredMode for the wanted mode. Gaming or
 * Security is applied at once, while a return to Balanced waits until CooldownSeconds have passed
 * since the last escalating evaluation. The instance keeps the current mode, reason, detail and
 * that timestamp between calls, so it must be reused across evaluations; Reset clears that state.
 */
using System;
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;

namespace GarleDex.Core.Services;

/// <summary>
/// One snapshot of the inputs read by DetermineDesiredMode.
/// </summary>
public sealed record AutoModeSignals(
    bool IsFullscreenD3DActive,
    string? ForegroundProcessName,
    bool HasActiveThreatAlert,
    double BlockedQueriesPerMinute,
    bool IsUntrustedNetwork);

/// <summary>
/// Changed is true only when the result differs from the state held before this evaluation.
/// </summary>
public sealed record AutoModeDecision(
    AppOperationMode EffectiveMode,
    AutoModeReason Reason,
    string? Detail,
    bool Changed);

public sealed class OperationModeEvaluator
{
    private AppOperationMode _currentEffectiveMode = AppOperationMode.Balanced;
    private AutoModeReason _currentReason = AutoModeReason.Normal;
    private string? _currentDetail;
    /// <summary>
    /// MinValue means the cooldown has already expired on the first Balanced evaluation, including
    /// after a Reset into Gaming or Security.
    /// </summary>
    private DateTimeOffset _lastEscalationUtc = DateTimeOffset.MinValue;

    public AppOperationMode CurrentEffectiveMode => _currentEffectiveMode;
    public AutoModeReason CurrentReason => _currentReason;
    public string? CurrentDetail => _currentDetail;

    public void Reset(AppOperationMode initialMode = AppOperationMode.Balanced)
    {
        // Auto is not stored as an effective mode, so it is kept as Balanced.
        _currentEffectiveMode = initialMode == AppOperationMode.Auto ? AppOperationMode.Balanced : initialMode;
        _currentReason = AutoModeReason.Normal;
        _currentDetail = null;
        _lastEscalationUtc = DateTimeOffset.MinValue;
    }

    public AutoModeDecision Evaluate(AutoModeSignals signals, AutoModeRulesSettings rules, DateTimeOffset nowUtc)
    {
        ArgumentNullException.ThrowIfNull(signals);
        ArgumentNullException.ThrowIfNull(rules);

        var (desired, reason, detail) = DetermineDesiredMode(signals, rules);
        if (desired is AppOperationMode.Gaming or AppOperationMode.Security)
        {
            // Every escalating evaluation restarts the cooldown, even when the mode is unchanged,
            // so a steady game or threat keeps extending it.
            _lastEscalationUtc = nowUtc;
            // A change in detail alone, such as a different game process or block rate, counts as
            // changed.
            var changed = desired != _currentEffectiveMode || reason != _currentReason || !string.Equals(detail, _currentDetail, StringComparison.Ordinal);
            _currentEffectiveMode = desired;
            _currentReason = reason;
            _currentDetail = detail;
            return new AutoModeDecision(_currentEffectiveMode, _currentReason, _currentDetail, changed);
        }

        // For example, with CooldownSeconds 30 and the last escalation at t=0, a Balanced request
        // at t=10 keeps the old mode with Changed false. At t=30 the gap is no longer under 30
        // seconds, so the state falls back.
        if (_currentEffectiveMode != AppOperationMode.Balanced &&
            nowUtc - _lastEscalationUtc < TimeSpan.FromSeconds(rules.CooldownSeconds))
            return new AutoModeDecision(_currentEffectiveMode, _currentReason, _currentDetail, false);

        // Changed reports whether anything was actually reset, so repeated Balanced evaluations
        // report false.
        var previouslyChanged = _currentEffectiveMode != AppOperationMode.Balanced || _currentReason != AutoModeReason.Normal;
        _currentEffectiveMode = AppOperationMode.Balanced;
        _currentReason = AutoModeReason.Normal;
        _currentDetail = null;
        return new AutoModeDecision(_currentEffectiveMode, _currentReason, _currentDetail, previouslyChanged);
    }

    private static (AppOperationMode Mode, AutoModeReason Reason, string? Detail) DetermineDesiredMode(AutoModeSignals signals, AutoModeRulesSettings rules)
    {
        // The order of checks sets priority: a known game process before fullscreen, any Gaming
        // match before Security, and a threat alert before block rate before an untrusted network.
        if (rules.SwitchToGamingOnFullscreenGame)
        {
            if (rules.IsKnownGameProcess(signals.ForegroundProcessName))
                return (AppOperationMode.Gaming, AutoModeReason.KnownGameProcessDetected, signals.ForegroundProcessName);
            if (signals.IsFullscreenD3DActive)
                return (AppOperationMode.Gaming, AutoModeReason.FullscreenGameDetected, signals.ForegroundProcessName);
        }

        if (rules.SwitchToSecurityOnThreatOrSpike)
        {
            if (signals.HasActiveThreatAlert)
                return (AppOperationMode.Security, AutoModeReason.ActiveThreatDetected, null);
            // The detail is the rounded rate, so 123.6 gives "124/min". Math.Round by default
            // rounds halves to even, so 122.5 gives "122/min".
            if (signals.BlockedQueriesPerMinute >= rules.HighBlockRateThresholdPerMinute)
                return (AppOperationMode.Security, AutoModeReason.HighBlockedQuerySpike, $"{Math.Round(signals.BlockedQueriesPerMinute):0}/min");
            if (signals.IsUntrustedNetwork)
                return (AppOperationMode.Security, AutoModeReason.UntrustedNetworkDetected, null);
        }

        return (AppOperationMode.Balanced, AutoModeReason.Normal, null);
    }
}
