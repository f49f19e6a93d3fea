/*
 * Stages reported while resolvers are being probed.
 */
using System.Text.Json.Serialization;

namespace GarleDex.Core.Models
{
    public enum ResolverProbeStage
    {
        Started,
        Completed,
        Cancelled
    }
}
