/*
 * Strategies a learned host can be assigned; Direct is zero and the default.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarleDex.Core.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter<LearnedHostStrategy>))]
    public enum LearnedHostStrategy
    {
        Direct,
        EscalatedDpi16B,
        UpstreamTunnel
    }
}
