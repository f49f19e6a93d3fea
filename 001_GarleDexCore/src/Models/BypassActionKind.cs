/*
 * Names bypass outcomes, from fragmenting or escalating DPI to tunneling, passthrough or failure,
 * serialized by name.
 */
namespace GarleDex.Core.Models;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<BypassActionKind>))]
public enum BypassActionKind
{
    DpiFragmented,
    EscalatedDpi16B,
    SelfHealedDirect,
    UpstreamTunneled,
    AutoFallbackTunnel,
    DirectPassthrough,
    Failed
}
