/*
 * Immutable record describing a staged update package, with its kind and its expected and actual
 * SHA-256 values.
 */
namespace GarleDex.Core.Models;

public sealed record PreparedUpdatePackage(
    string Version,
    string PackagePath,
    UpdatePackageKind Kind,
    string StagingDirectory,
    bool ChecksumVerified,
    string? ExpectedSha256,
    string? ActualSha256);
