using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

/// <summary>
/// Immutable display row for one diagnostic step, shown in the Diagnostics log.
/// </summary>
public sealed record DiagnosticLogEntry(
    DateTimeOffset Timestamp,
    DiagnosticTestCategory Category,
    string CategoryKey,
    DiagnosticStepOutcome Outcome,
    string OutcomeKey,
    string Target,
    string LatencyText,
    string DetailText);
