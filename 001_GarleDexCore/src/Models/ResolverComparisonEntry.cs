/*
 * One resolver's comparison result: success, latency in milliseconds, response code and primary
 * answer summary.
 */
namespace GarleDex.Core.Models;

public sealed record ResolverComparisonEntry(
    string ResolverName,
    string Provider,
    DnsProtocol Protocol,
    bool Success,
    double LatencyMs,
    string ResponseCode,
    string PrimaryAnswerSummary);
