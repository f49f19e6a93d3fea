/*
 * Prepares the shared data tree's ACLs on Windows: data, logs and block-list folders are opened to
 * BUILTIN\Users with Modify, while engine, update and DNS-backup paths are locked so only SYSTEM
 * and Administrators can write. EnsureSharedDirectoryWritable is the entry point; it calls the
 * three TryApply helpers, each of which first uses IsReparsePoint and returns false instead of
 * throwing on access, I/O or identity errors. The admin-only locks run only when
 * IsCurrentProcessElevatedOrSystem reports SYSTEM or an Administrator token, since rewriting a
 * protected DACL needs those rights.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;

namespace GarleDex.Infrastructure.Storage;

/// <summary>
/// ACL helpers for the fixed C:\ProgramData\GarleDex tree.
/// Adds scoped BUILTIN\Users Modify on data folders and locks engine/update folders to admin-only writes.
/// </summary>
[SupportedOSPlatform("windows")]
public static class SharedDataAclHelper
{
    /// <summary>
    /// Ensures the dual-drive data directory exists and is writable by elevated writers and Users
    /// (without granting Users control over ACLs or resetting directory-wide inheritance).
    /// </summary>
    public static bool EnsureSharedDirectoryWritable(IAppPaths paths, ILogger? logger = null)
    {
        // A null paths argument throws here; every later failure is reported through the bool
        // result instead.
        ArgumentNullException.ThrowIfNull(paths);

        paths.EnsureCreated();
        // Portable mode counts as success without touching any ACL.
        if (paths.IsPortableMode)
        {
            return true;
        }

        // A trailing separator is appended to both paths before the prefix test, so a root of
        // C:\ProgramData\ does not match a sibling such as C:\ProgramDataOther\ by plain string
        // prefix.
        string normalizedRoot = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData))) +
            Path.DirectorySeparatorChar;
        string normalizedData = Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths.DataDirectory)) +
                                Path.DirectorySeparatorChar;
        // Data directories outside the common application data folder are left with their existing
        // ACLs and reported as writable.
        if (!normalizedData.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Only the data-directory result decides the return value; the logs and blocklists grants
        // are best effort and their results are discarded.
        bool dataOk = TryApplyUsersModifyAcl(paths.DataDirectory, logger);
        _ = TryApplyUsersModifyAcl(paths.LogsDirectory, logger);
        _ = TryApplyUsersModifyAcl(Path.Combine(paths.DataDirectory, "blocklists"), logger);

        // Without SYSTEM or an Administrator token the engine, update and DNS-backup locks are
        // skipped entirely, and the method still returns dataOk.
        if (IsCurrentProcessElevatedOrSystem())
        {
            _ = TryApplyAdminOnlyWriteAcl(paths.EngineDirectory, logger);

            string normalizedUpdates = Path.TrimEndingDirectorySeparator(Path.GetFullPath(paths.UpdatesDirectory)) +
                                     Path.DirectorySeparatorChar;
            // The updates folder is locked only when it resolves under the same root, using the
            // same separator-terminated prefix test as the data directory.
            if (normalizedUpdates.StartsWith(normalizedRoot, StringComparison.OrdinalIgnoreCase))
            {
                _ = TryApplyAdminOnlyWriteAcl(paths.UpdatesDirectory, logger);
            }

            _ = TryApplyAdminOnlyWriteFileAcl(paths.DnsBackupFile, logger);
        }

        return dataOk;
    }

    /// <summary>
    /// Grants BUILTIN\Users Modify (inheritable) + SYSTEM / Administrators FullControl on the directory.
    /// Does not set protected DACL or strip other inherited admin ACEs.
    /// </summary>
    public static bool TryApplyUsersModifyAcl(string directoryPath, ILogger? logger = null)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
            return false;

        try
        {
            // Checked before CreateDirectory so an existing junction or symlink is never followed
            // and its target's ACL never rewritten.
            if (IsReparsePoint(directoryPath))
            {
                logger?.LogWarning("Refusing to apply Users:Modify ACL on reparse point '{DirectoryPath}'.", directoryPath);
                return false;
            }

            Directory.CreateDirectory(directoryPath);

            var dirInfo = new DirectoryInfo(directoryPath);
            // Re-checked after creation because the first test returns false for a path that did
            // not exist yet.
            if ((dirInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            // The current DACL is read and extended, so existing explicit and inherited entries
            // stay in place alongside the three added rules.
            DirectorySecurity security = dirInfo.GetAccessControl();

            var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

            // Modify lets Users create, change and delete content but not change permissions or
            // take ownership; the inherit flags carry the grant to new subfolders and files.
            security.AddAccessRule(new FileSystemAccessRule(
                usersSid,
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            security.AddAccessRule(new FileSystemAccessRule(
                adminsSid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            security.AddAccessRule(new FileSystemAccessRule(
                systemSid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // Nothing reaches disk until this call, so an exception thrown earlier leaves the
            // directory's ACL unchanged.
            dirInfo.SetAccessControl(security);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or
                                    IdentityNotMappedException or PlatformNotSupportedException)
        {
            // Failures are logged only at Debug level, because callers treat these grants as best
            // effort.
            logger?.LogDebug(ex, "Could not update shared data ACL on '{DirectoryPath}'.", directoryPath);
            return false;
        }
    }

    /// <summary>Protected DACL: Administrators FullControl, Users ReadAndExecute only (for staged engine).</summary>
    public static bool TryApplyAdminOnlyWriteAcl(string directoryPath, ILogger? logger = null)
    {
        if (string.IsNullOrWhiteSpace(directoryPath))
            return false;

        try
        {
            if (IsReparsePoint(directoryPath))
            {
                logger?.LogWarning("Refusing to apply admin-only ACL on reparse point '{DirectoryPath}'.", directoryPath);
                return false;
            }

            Directory.CreateDirectory(directoryPath);

            var dirInfo = new DirectoryInfo(directoryPath);
            if ((dirInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            // Starting from an empty DirectorySecurity, rather than reading the current one, means
            // the written DACL holds just the three rules added below.
            var security = new DirectorySecurity();
            // Protecting the DACL without preserving inheritance drops every entry inherited from
            // the parent, including any broader Users write access.
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

            security.AddAccessRule(new FileSystemAccessRule(
                systemSid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            security.AddAccessRule(new FileSystemAccessRule(
                adminsSid,
                FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            // Users keep ReadAndExecute, so they can still list and run the staged engine but
            // cannot modify it.
            security.AddAccessRule(new FileSystemAccessRule(
                usersSid,
                FileSystemRights.ReadAndExecute,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow));

            dirInfo.SetAccessControl(security);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or
                                    IdentityNotMappedException or PlatformNotSupportedException)
        {
            logger?.LogDebug(ex, "Could not lock admin-only ACL on '{DirectoryPath}'.", directoryPath);
            return false;
        }
    }

    public static bool TryApplyAdminOnlyWriteFileAcl(string filePath, ILogger? logger = null)
    {
        // A missing file is returned as false rather than created, unlike the directory helpers.
        if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            return false;

        try
        {
            var fileInfo = new FileInfo(filePath);
            // A single attribute check suffices here because the file is known to exist at this
            // point.
            if ((fileInfo.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                return false;
            }

            var security = new FileSecurity();
            security.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);

            var usersSid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
            var adminsSid = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            var systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);

            // File rules take no inheritance or propagation flags, since a file has no children to
            // pass them to.
            security.AddAccessRule(new FileSystemAccessRule(
                systemSid,
                FileSystemRights.FullControl,
                AccessControlType.Allow));

            security.AddAccessRule(new FileSystemAccessRule(
                adminsSid,
                FileSystemRights.FullControl,
                AccessControlType.Allow));

            // Users get only Read here, narrower than the ReadAndExecute granted on the engine
            // directory.
            security.AddAccessRule(new FileSystemAccessRule(
                usersSid,
                FileSystemRights.Read,
                AccessControlType.Allow));

            fileInfo.SetAccessControl(security);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or
                                    IdentityNotMappedException or PlatformNotSupportedException)
        {
            logger?.LogDebug(ex, "Could not lock admin-only file ACL on '{FilePath}'.", filePath);
            return false;
        }
    }

    internal static bool IsReparsePoint(string path)
    {
        try
        {
            // A path that does not exist reports false, which lets callers go on to create it.
            if (!File.Exists(path) && !Directory.Exists(path))
            {
                return false;
            }

            FileAttributes attributes = File.GetAttributes(path);
            return (attributes & FileAttributes.ReparsePoint) != 0;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Unreadable attributes or an invalid path also report false, so the caller proceeds
            // to its own later checks.
            return false;
        }
    }

    private static bool IsCurrentProcessElevatedOrSystem()
    {
        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // The local SYSTEM account is accepted directly; any other identity must hold the
            // Administrators role in its token.
            if (identity.IsSystem)
            {
                return true;
            }

            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            // Any failure resolving the identity counts as not elevated, so the admin-only locks
            // are skipped.
            return false;
        }
    }
}
