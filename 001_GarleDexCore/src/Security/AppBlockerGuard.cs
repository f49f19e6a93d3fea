/*
 * Decides whether an executable path may be the target of a firewall block rule, and returns an
 * AppBlockValidationResult instead of throwing for bad input. Evaluate runs its checks in a fixed
 * order: presence, rootedness, normalization, the .exe suffix, the protected file-name set, and
 * finally containment in the application folder. The first check that fails returns at once.
 * IsProtectedSystemApp is true only for the last two rejections, and NormalizedPath is filled in
 * only from the name check onward.
 */
namespace GarleDex.Core.Security;

/// <summary>
/// Validation result for an application executable blocking request.
/// </summary>
public sealed record AppBlockValidationResult(
    bool IsValid,
    bool IsProtectedSystemApp,
    string? NormalizedPath,
    string? ErrorMessage);

/// <summary>
/// Safety guard preventing other-application firewall blocking rules from breaking critical system stability.
/// </summary>
public static class AppBlockerGuard
{
    /// <summary>
    /// Matched against the file name alone and ignoring case, so a file with one of these names is
    /// refused in any folder.
    /// </summary>
    private static readonly HashSet<string> ProtectedExecutableNames = new(StringComparer.OrdinalIgnoreCase)
    {
        // GarleDex Family
        "GarleDex.exe",
        "GarleDex.Service.exe",
        "dnscrypt-proxy.exe",
        // Windows OS Critical Executables
        "System",
        "System Idle",
        "Registry",
        "smss.exe",
        "csrss.exe",
        "wininit.exe",
        "services.exe",
        "lsass.exe",
        "winlogon.exe",
        "svchost.exe",
        "explorer.exe",
        "dwm.exe",
        "spoolsv.exe",
        "MsMpEng.exe",
        "NisSrv.exe",
        "taskmgr.exe",
        "conhost.exe",
        "RuntimeBroker.exe",
        "sihost.exe"
    };

    /// <summary>
    /// Evaluates whether an executable file path is safe for blocking via Windows Firewall.
    /// </summary>
    public static AppBlockValidationResult Evaluate(string? executablePath, string? appBaseDirectory = null)
    {
        // Null, empty or whitespace-only input is rejected before any path API runs, so no
        // normalized path is returned.
        if (string.IsNullOrWhiteSpace(executablePath))
            return new AppBlockValidationResult(false, false, null, "Executable full path is unavailable for this process.");

        var trimmed = executablePath.Trim();
        // Relative paths are refused here because GetFullPath would otherwise resolve them against
        // the process's current directory.
        if (!Path.IsPathRooted(trimmed))
            return new AppBlockValidationResult(false, false, null, "Executable path must be a rooted full path.");

        string fullPath;
        try
        {
            // Normalization collapses "." and ".." segments, so the later checks see the resolved
            // path; for example, "C:\Tools\..\Windows\explorer.exe" becomes
            // "C:\Windows\explorer.exe" and is caught by the name set.
            fullPath = Path.GetFullPath(trimmed);
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            // Only these three exception types become a result; any other exception propagates to
            // the caller.
            return new AppBlockValidationResult(false, false, null, $"Invalid executable path: {ex.Message}");
        }

        // The suffix is tested on the normalized path and ignores case, so "TOOL.EXE" passes.
        if (!fullPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            return new AppBlockValidationResult(false, false, null, "Only .exe executable files can be blocked by Windows Firewall.");

        var fileName = Path.GetFileName(fullPath);
        if (ProtectedExecutableNames.Contains(fileName))
        {
            return new AppBlockValidationResult(
                IsValid: false,
                IsProtectedSystemApp: true,
                NormalizedPath: fullPath,
                ErrorMessage: $"Critical system or GarleDex executable '{fileName}' cannot be blocked.");
        }

        // Protect apps directly within GarleDex application folders
        var appDir = appBaseDirectory ?? AppContext.BaseDirectory;
        // An explicit appBaseDirectory replaces AppContext.BaseDirectory; a blank value skips the
        // folder check entirely.
        if (!string.IsNullOrWhiteSpace(appDir))
        {
            var normalizedAppDir = Path.GetFullPath(appDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            // Trimming and then appending one separator makes "C:\GarleDex" and "C:\GarleDex\"
            // both "C:\GarleDex\", so a sibling such as "C:\GarleDexOld\a.exe" does not match the
            // prefix.
            var appDirWithSep = normalizedAppDir + Path.DirectorySeparatorChar;
            // A prefix test, so executables in nested subfolders of the application directory are
            // also refused.
            if (fullPath.StartsWith(appDirWithSep, StringComparison.OrdinalIgnoreCase))
            {
                return new AppBlockValidationResult(
                    IsValid: false,
                    IsProtectedSystemApp: true,
                    NormalizedPath: fullPath,
                    ErrorMessage: "Executables inside GarleDex application directory are protected from blocking.");
            }
        }

        return new AppBlockValidationResult(true, false, fullPath, null);
    }
}
