using System.Text.Json.Serialization;

namespace GarleDex.Core.Models;

/// <summary>Document exported/imported for DNS resolver configurations.</summary>
public sealed record ResolverProfileExportDocument
{
    /// <summary>Gets or initializes the format version.</summary>
    public int FormatVersion { get; init; } = 1;

    /// <summary>Gets or initializes the export timestamp.</summary>
    public DateTimeOffset ExportedAt { get; init; } = DateTimeOffset.UtcNow;

    /// <summary>Gets or initializes the primary resolver ID.</summary>
    public required string PrimaryResolverId { get; init; }

    /// <summary>Gets or initializes the secondary resolver ID.</summary>
    public string? SecondaryResolverId { get; init; }

    /// <summary>Gets or initializes the custom resolvers.</summary>
    public required IReadOnlyList<DnsResolverEndpoint> CustomResolvers { get; init; }

    /// <summary>Gets or initializes the disabled resolver IDs.</summary>
    public IReadOnlyList<string> DisabledResolverIds { get; init; } = Array.Empty<string>();

    /// <summary>Gets or initializes the group overrides (Resolver ID -> Group Name).</summary>
    public IReadOnlyDictionary<string, string> GroupOverrides { get; init; } = new Dictionary<string, string>();

    /// <summary>Gets or initializes the custom groups.</summary>
    public IReadOnlyList<string> CustomGroups { get; init; } = Array.Empty<string>();
}
