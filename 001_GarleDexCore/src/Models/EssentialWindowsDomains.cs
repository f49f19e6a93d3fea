/*
 * Holds a fixed, case-insensitive set of Windows connectivity, update, sign-in and time domains
 * that callers check through IsProtected.
 */
namespace GarleDex.Core.Models;
public static class EssentialWindowsDomains
{
    public static IReadOnlySet<string> ProtectedDomains { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "www.msftconnecttest.com",
        "msftconnecttest.com",
        "dns.msftncsi.com",
        "www.msftncsi.com",
        "windowsupdate.microsoft.com",
        "update.microsoft.com",
        "download.windowsupdate.com",
        "ctldl.windowsupdate.com",
        "settings-win.data.microsoft.com",
        "login.microsoftonline.com",
        "login.live.com",
        "time.windows.com"
    };
    /// <summary>
    /// Matches whole names only: a.time.windows.com or a trailing-dot form is not protected, so the
    /// argument must already be normalized.
    /// </summary>
    public static bool IsProtected(string normalizedDomain)
        => ProtectedDomains.Contains(normalizedDomain);
}
