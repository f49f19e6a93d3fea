namespace GarleDex.App.ViewModels;

/// <summary>
/// One displayed row in the bounded benchmark console-style log.
/// </summary>
/// <param name="Timestamp">When the row was created.</param>
/// <param name="Outcome">Semantic status text describing the probe result.</param>
/// <param name="OutcomeKey">Stable <c>success</c> / <c>info</c> / <c>skipped</c> / <c>warning</c> key for resource lookup.</param>
/// <param name="ProtocolBadge">Compact badge label (for example <c>PLAIN</c>, <c>DOT</c>, <c>PASS</c>).</param>
/// <param name="ResolverName">Resolver label or <c>System</c>.</param>
/// <param name="Domain">Queried hostname.</param>
/// <param name="LatencyText">Primary numeric value as text (ms or score).</param>
/// <param name="DetailText">Secondary proof value (records, samples, diagnostics highlight).</param>
public sealed record GamingBenchmarkLogEntry(
    DateTimeOffset Timestamp,
    string Outcome,
    string OutcomeKey,
    string ProtocolBadge,
    string ResolverName,
    string Domain,
    string LatencyText,
    string DetailText);
