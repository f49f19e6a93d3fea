/*
 * Immutable result record for a browser DNS-over-HTTPS check, holding three boolean outcomes, the
 * findings list and a summary.
 */
using System.Collections.Concurrent;

namespace GarleDex.Core.Models;

public sealed record BrowserDohCheckReport
{
    public required bool FirefoxCanaryBlocked { get; init; }
    public required bool AdapterPointsToLocalProxy { get; init; }
    public required bool BrowserPolicyDetected { get; init; }
    /// <summary>
    /// Optional and not tied to BrowserPolicyDetected, so it may be null even when that flag is
    /// true.
    /// </summary>
    public string? BrowserPolicyDetail { get; init; }
    public required IReadOnlyList<string> Findings { get; init; }
    public required string Summary { get; init; }
}
