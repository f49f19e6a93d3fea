using System.Text.Json.Nodes;

namespace GarleDex.Core.Configuration;

/// <summary>
/// Brings an older settings document up to the current schema before it is deserialized.
/// </summary>
public sealed class SettingsMigrator
{
    public int TargetVersion => AppSettings.CurrentSchemaVersion;

    /// <summary>
    /// A document without a version counts as version 0.
    /// </summary>
    public static int ReadVersion(JsonObject root) =>
        root["SchemaVersion"] is JsonValue value && value.TryGetValue<int>(out var version) ? version : 0;

    /// <summary>
    /// Returns true when the document was changed. Sections missing from an older document take
    /// their defaults on deserialization, so migrating stamps the target version.
    /// </summary>
    public bool Migrate(JsonObject root)
    {
        if (ReadVersion(root) >= TargetVersion)
            return false;
        root["SchemaVersion"] = TargetVersion;
        return true;
    }
}
