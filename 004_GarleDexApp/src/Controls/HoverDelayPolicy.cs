/*
 * Holds the hover popup rules: the delay is clamped to 0.5–30 seconds, with NaN or infinity
 * falling back to 3. A popup may open only when the pointer is over the element, the element and
 * host are visible, and the host is not minimized.
 */
using System;

namespace GarleDex.App.Controls
{
    public static class HoverDelayPolicy
    {
        public const double DefaultDelaySeconds = 3d;

        public static double ClampDelaySeconds(double seconds)
        {
            if (double.IsNaN(seconds) || double.IsInfinity(seconds))
                return DefaultDelaySeconds;

            return Math.Clamp(seconds, 0.5d, 30d);
        }

        public static bool ShouldTrigger(
            bool isMouseOver,
            bool isElementVisible,
            bool isHostVisible,
            bool isHostMinimized)
            => isMouseOver && isElementVisible && isHostVisible && !isHostMinimized;
    }
}
