namespace GarleDex.Core.Models;

/// <summary>
/// Small release payload consumed by the UI layer after an update check.
/// </summary>
public sealed record UpdateReleaseInfo(
    string TagName,
    string Version,
    string? Name,
    string? ReleaseNotes,
    DateTimeOffset PublishedAtUtc,
    string HtmlUrl,
    bool IsPrerelease,
    UpdateAssetInfo? PreferredAsset);

/// <summary>
/// Chosen asset for download/install.
/// </summary>
public sealed record UpdateAssetInfo(
    string FileName,
    string DownloadUrl,
    long SizeBytes,
    UpdatePackageKind Kind,
    string? ChecksumsUrl);

/// <summary>
/// Normalized status returned by the manual update check service.
/// </summary>
public sealed record UpdateCheckResult(
    UpdateCheckStatus Status,
    string CurrentVersion,
    UpdateReleaseInfo? Release,
    DateTimeOffset CheckedAtUtc,
    string? ErrorMessage = null);
