/*
 * Local connectivity levels, ordered from Offline up to a reachable gateway.
 */
using System.Net.NetworkInformation;

namespace GarleDex.Core.Models
{
    public enum LocalConnectivity
    {
        Offline,
        LocalOnly,
        GatewayAvailable
    }
}
