/*
 * Describes a blocklist source by id, name, category and URL; new instances default to enabled and
 * built-in.
 */
using System.Text.Json.Serialization;
namespace GarleDex.Core.Models;
public sealed record DnsBlocklistSource
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public required BlocklistCategory Category { get; init; }
    public required string SourceUrl { get; init; }
    public bool IsEnabled { get; init; } = true;
    public bool IsBuiltIn { get; init; } = true;
    public DateTimeOffset? LastUpdatedAt { get; init; }
    public int DomainCount { get; init; }
    /// <summary>
    /// SeedDomains is skipped in JSON, so a deserialized source starts with an empty list.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> SeedDomains { get; init; } = Array.Empty<string>();
}
