/*
 * Declares the bypass enums, all serialized by member name: coverage scope, engine lifecycle,
 * bypass mode and how the Windows proxy is set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Runtime.CompilerServices;

namespace GarleDex.Core.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter<BypassCoverageMode>))]
    public enum BypassCoverageMode
    {
        /// <summary>
        /// AllWebsitesSmart is zero, the default for an unset coverage value.
        /// </summary>
        AllWebsitesSmart,
        RuleListOnly
    }

    [JsonConverter(typeof(JsonStringEnumConverter<BypassEngineState>))]
    public enum BypassEngineState
    {
        Stopped,
        Starting,
        Running,
        Degraded,
        Stopping
    }

    [JsonConverter(typeof(JsonStringEnumConverter<BypassMode>))]
    public enum BypassMode
    {
        Direct,
        DpiFragment,
        UpstreamTunnel,
        AutoHybrid
    }

    [JsonConverter(typeof(JsonStringEnumConverter<WindowsProxyMode>))]
    public enum WindowsProxyMode
    {
        AutoPac,
        GlobalSystemProxy,
        ManualOnly
    }
}
