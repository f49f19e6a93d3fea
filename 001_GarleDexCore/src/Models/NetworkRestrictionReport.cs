/*
 * Immutable snapshot of one network test: when it ran, reachability flags per DNS transport and
 * port, IPv4/IPv6 availability, the detected failure categories and a text summary.
 */
namespace GarleDex.Core.Models;

public sealed record NetworkRestrictionReport
{
    public required DateTimeOffset TestedAt { get; init; }
    public required bool Udp53Reachable { get; init; }
    public required bool Tcp53Reachable { get; init; }
    public required bool Doh443Reachable { get; init; }
    public required bool Dot853Reachable { get; init; }
    public required bool DnsCryptReachable { get; init; }
    public required bool Ipv4Available { get; init; }
    public required bool Ipv6Available { get; init; }
    public required IReadOnlyList<DnsFailureCategory> DetectedIssues { get; init; }
    public required string Summary { get; init; }
}
