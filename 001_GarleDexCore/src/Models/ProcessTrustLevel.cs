/*
 * Trust levels for an inspected process; Unknown is zero and the default.
 */
using System.Text.Json.Serialization;

namespace GarleDex.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter<ProcessTrustLevel>))]
public enum ProcessTrustLevel
{
    Unknown,
    TrustedSystem,
    Signed,
    Unsigned,
    Suspicious
}
