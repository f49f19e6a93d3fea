/*
 * Reasons an automatic mode switch can cite, with Normal as zero for no trigger.
 */
namespace GarleDex.Core.Services
{
    public enum AutoModeReason
    {
        Normal,
        FullscreenGameDetected,
        KnownGameProcessDetected,
        ActiveThreatDetected,
        HighBlockedQuerySpike,
        UntrustedNetworkDetected
    }
}
