/*
 * Records which indicator matched, from which source and under which category.
 */
namespace GarleDex.Core.Models;

public sealed record ThreatIntelMatch(
    string Indicator,
    string Source,
    string Category);
