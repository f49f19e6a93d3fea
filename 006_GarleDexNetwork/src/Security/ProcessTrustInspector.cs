/*
 * Gives an executable a trust level from three checks. The first is whether its name copies a
 * listed system binary while it sits outside the Windows directory. The second is whether its path
 * contains a temp, download, public or recycle-bin folder, and the third is whether WinVerifyTrust
 * accepts its Authenticode signature. Inspect turns away blank or missing paths, then returns the
 * cached verdict while the file's last write time is unchanged, and otherwise runs InspectCore and
 * stores the result. InspectCore calls VerifySignature, and ReadPublisher only for signed files;
 * the two private structs are the native layouts VerifySignature hands to wintrust.dll.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.Network.Security;

/// <summary>
/// Rates an executable by its Authenticode signature (WinVerifyTrust, Windows only) and by where it
/// lives: system binary names outside the Windows directory and unsigned files in temp or download
/// folders are suspicious. Verdicts are cached per path and file write time.
/// </summary>
public sealed class ProcessTrustInspector : IProcessTrustInspector
{
    /// <summary>
    /// Compared against both the file name and processName plus ".exe", ignoring case; a match
    /// outside the Windows directory marks the file as masquerading.
    /// </summary>
    private static readonly string[] SystemBinaryNames =
        ["svchost.exe", "lsass.exe", "csrss.exe", "winlogon.exe", "services.exe", "smss.exe", "explorer.exe", "spoolsv.exe", "wininit.exe", "dwm.exe", "taskhostw.exe", "rundll32.exe"];

    /// <summary>
    /// Matched as substrings anywhere in the path, ignoring case; both Windows and Unix separators
    /// are listed so one table serves either system.
    /// </summary>
    private static readonly string[] RiskyFolders =
        ["\\Temp\\", "\\Downloads\\", "\\AppData\\Local\\Temp\\", "\\Users\\Public\\", "\\$Recycle.Bin\\", "/tmp/", "/var/tmp/", "/dev/shm/"];

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Keyed by path without regard to case, with the write time checked on each lookup, so
    /// rewriting the file forces a fresh inspection; two threads racing on one path both inspect
    /// and the later store wins.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime WrittenAt, ProcessTrustInfo Info)> _cache = new(StringComparer.OrdinalIgnoreCase);

    public ProcessTrustInfo Inspect(string executablePath, string? processName = null)
    {
        // A blank or missing path yields Unknown without touching the cache, so a file that
        // appears later is inspected at that point.
        if (string.IsNullOrWhiteSpace(executablePath) || !File.Exists(executablePath))
            return new ProcessTrustInfo(executablePath ?? string.Empty, ProcessTrustLevel.Unknown, string.Empty, false, false, null);

        var writtenAt = File.GetLastWriteTimeUtc(executablePath);
        if (_cache.TryGetValue(executablePath, out var cached) && cached.WrittenAt == writtenAt)
            return cached.Info;

        var info = InspectCore(executablePath, processName);
        _cache[executablePath] = (writtenAt, info);
        return info;
    }

    private static ProcessTrustInfo InspectCore(string path, string? processName)
    {
        var risky = RiskyFolders.Any(f => path.Contains(f, StringComparison.OrdinalIgnoreCase));
        if (!OperatingSystem.IsWindows())
            return new ProcessTrustInfo(path, ProcessTrustLevel.Unknown, string.Empty, risky, false,
                risky ? "Runs from a temporary or shared folder." : null);

        var windowsDir = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        var inSystemDir = path.StartsWith(windowsDir, StringComparison.OrdinalIgnoreCase);
        var masquerading = !inSystemDir
            && (SystemBinaryNames.Contains(Path.GetFileName(path), StringComparer.OrdinalIgnoreCase)
                || (processName is not null && SystemBinaryNames.Contains(processName + ".exe", StringComparer.OrdinalIgnoreCase)));
        var signed = VerifySignature(path);
        var publisher = signed ? ReadPublisher(path) : string.Empty;
        // Checks apply in priority order. For example, Downloads\svchost.exe is Suspicious for its
        // name whatever its signature, and an unsigned tool.exe is Suspicious in a risky folder
        // but Unsigned elsewhere. A signed file is TrustedSystem only under the Windows directory
        // with a publisher starting "Microsoft"; otherwise it is Signed.
        var level = masquerading ? ProcessTrustLevel.Suspicious
            : !signed ? (risky ? ProcessTrustLevel.Suspicious : ProcessTrustLevel.Unsigned)
            : inSystemDir && publisher.StartsWith("Microsoft", StringComparison.OrdinalIgnoreCase) ? ProcessTrustLevel.TrustedSystem
            : ProcessTrustLevel.Signed;
        // The name reason takes precedence over the folder reason, so a file with both problems
        // reports only the name, though the risky flag is still returned.
        var reason = masquerading ? $"Uses the name of a Windows system binary outside {windowsDir}."
            : risky ? "Runs from a temporary or shared folder."
            : null;
        return new ProcessTrustInfo(path, level, publisher, risky, masquerading, reason);
    }

    private static string ReadPublisher(string path)
    {
        try
        {
#pragma warning disable SYSLIB0057 // X509CertificateLoader cannot read the signer out of a signed PE file.
            // CreateFromSignedFile reads the signer certificate embedded in the file; the
            // X509Certificate2 wrapper provides GetNameInfo and is disposed by the using.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            // Subject simple name (false selects the subject, not the issuer); this is the string
            // InspectCore tests for the "Microsoft" prefix.
            return cert.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (Exception ex) when (ex is System.Security.Cryptography.CryptographicException or IOException)
        {
            // A read failure gives an empty publisher, which leaves a signed file at Signed rather
            // than TrustedSystem.
            return string.Empty;
        }
    }

    /// <summary>WinVerifyTrust with no UI, no revocation fetch and cached URLs only.</summary>
    private static bool VerifySignature(string path)
    {
        // The file info is copied to unmanaged memory because WinTrustData refers to it only
        // through the pFile pointer.
        var fileInfo = new WinTrustFileInfo { cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(), pcwszFilePath = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        try
        {
            Marshal.StructureToPtr(fileInfo, filePtr, false);
            var data = new WinTrustData
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                dwUIChoice = 2,
                fdwRevocationChecks = 0,
                dwUnionChoice = 1,
                pFile = filePtr,
                dwProvFlags = 0x1000,
            };
            var action = GenericVerifyV2;
            // A return of zero means the signature verified; any other result, including the one
            // for a file with no signature, counts as unsigned.
            return WinVerifyTrust(IntPtr.Zero, ref action, ref data) == 0;
        }
        finally
        {
            // DestroyStructure frees the unmanaged copy of the path string made by StructureToPtr,
            // and must run before FreeHGlobal releases the block holding that pointer.
            Marshal.DestroyStructure<WinTrustFileInfo>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }

    /// <summary>
    /// Field order and types mirror the native structure, and cbStruct reports its size to the API,
    /// so fields must not be reordered or removed.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Same rule as above: sequential layout matching the native structure, with the size passed in
    /// cbStruct.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid action, ref WinTrustData data);
}
