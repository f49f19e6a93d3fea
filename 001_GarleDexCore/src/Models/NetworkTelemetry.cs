using System.Net.NetworkInformation;

namespace GarleDex.Core.Models
{
    /// <summary>
    /// No string converter, so any serialized value depends on member order.
    /// </summary>
    public enum AdapterKind
    {
        Ethernet,
        WiFi,
        Cellular,
        Virtual,
        Other
    }

    /// <summary>
    /// Ordered from least to most reachability, so comparisons depend on this order.
    /// </summary>
    public enum LocalConnectivity
    {
        Offline,
        LocalOnly,
        GatewayAvailable
    }
}
