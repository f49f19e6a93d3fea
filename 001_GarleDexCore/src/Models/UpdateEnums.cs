/*
 * Update check states and the two package kinds a release can ship as, both serialized by name;
 * Idle is zero.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using GarleDex.Core.Security;
using GarleDex.Core.Services;

namespace GarleDex.Core.Models;

[JsonConverter(typeof(JsonStringEnumConverter<UpdateCheckStatus>))]
public enum UpdateCheckStatus
{
    Idle,
    Checking,
    UpToDate,
    UpdateAvailable,
    NoReleasesPublished,
    RateLimited,
    Error
}

[JsonConverter(typeof(JsonStringEnumConverter<UpdatePackageKind>))]
public enum UpdatePackageKind
{
    PortableZip,
    InstallerExe
}
