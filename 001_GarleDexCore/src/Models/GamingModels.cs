/*
 * Gaming resolver selection profiles, serialized by name, and benchmark progress stages, which
 * carry no string converter.
 */
using System.Text.Json.Serialization;

namespace GarleDex.Core.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter<GamingSelectionProfile>))]
    public enum GamingSelectionProfile
    {
        LowestLatency,
        Balanced,
        MaximumReliability
    }

    public enum GamingBenchmarkProgressStage
    {
        ResolverStarted,
        DomainProbed,
        ResolverCompleted,
        Cancelled
    }
}
