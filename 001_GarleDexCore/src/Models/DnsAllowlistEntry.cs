/*
 * Describes one allowlisted domain with an optional note and expiry; an entry without ExpiresAt
 * never expires.
 */
using System.Text.Json.Serialization;
namespace GarleDex.Core.Models;
public sealed record DnsAllowlistEntry
{
    public required string Domain { get; init; }
    public string Note { get; init; } = string.Empty;
    public DateTimeOffset? ExpiresAt { get; init; }
    [JsonIgnore]
    public bool IsTemporary => ExpiresAt.HasValue;
    /// <summary>
    /// Expiry is inclusive: at exactly ExpiresAt the entry already counts as expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset now)
        => ExpiresAt.HasValue && now >= ExpiresAt.Value;
}
