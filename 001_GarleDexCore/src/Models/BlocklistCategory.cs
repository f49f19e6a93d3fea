/*
 * Labels blocklist sources by purpose, with Custom for user-defined ones; values serialize as
 * member names.
 */
using System.Text.Json.Serialization;

namespace GarleDex.Core.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter<BlocklistCategory>))]
    public enum BlocklistCategory
    {
        Advertising,
        Tracking,
        Malware,
        Phishing,
        Telemetry,
        Custom
    }
}
