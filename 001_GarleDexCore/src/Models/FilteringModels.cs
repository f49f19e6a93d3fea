/*
 * Records why a DNS query was allowed or blocked, and which record types a local rewrite can
 * answer with.
 */
namespace GarleDex.Core.Models;

using System.Text.Json.Serialization;

[JsonConverter(typeof(JsonStringEnumConverter<FilterAction>))]
public enum FilterAction
{
    Allowed,
    AllowedByEssentialWindowsGuard,
    AllowedByUserAllowlist,
    AllowedByTemporaryException,
    BlockedByCustomRule,
    BlockedByBlocklist
}

[JsonConverter(typeof(JsonStringEnumConverter<LocalDnsRewriteRecordType>))]
public enum LocalDnsRewriteRecordType
{
    A,
    AAAA,
    CNAME
}
