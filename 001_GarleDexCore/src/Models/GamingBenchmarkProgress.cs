/*
 * An immutable snapshot from a gaming benchmark run. It pairs one query's outcome for a resolver
 * and domain with running totals of rounds, resolvers and queries.
 */
namespace GarleDex.Core.Models;

public sealed record GamingBenchmarkProgress(
    GamingBenchmarkProgressStage Stage,
    string ResolverId,
    string ResolverName,
    DnsProtocol Protocol,
    string Domain,
    int Round,
    int TotalRounds,
    int CompletedResolvers,
    int TotalResolvers,
    int CompletedQueries,
    int TotalQueries,
    bool Success,
    bool TimedOut,
    double LatencyMs,
    double AverageLatencyMs,
    double ReliabilityScore,
    string Error,
    DateTimeOffset Timestamp);
