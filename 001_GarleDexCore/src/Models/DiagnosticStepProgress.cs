/*
 * Immutable snapshot of one diagnostic step's outcome and latency, with completed and total step
 * counts for tracking progress.
 */
using System;

namespace GarleDex.Core.Models;

public sealed record DiagnosticStepProgress(
    DiagnosticTestCategory Category,
    string StepTitle,
    string Target,
    DiagnosticStepOutcome Outcome,
    double? LatencyMs,
    string Detail,
    int CompletedSteps,
    int TotalSteps,
    DateTimeOffset Timestamp);
