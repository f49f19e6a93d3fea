/*
 * Lists the areas a bug report can be filed under, serialized by name, with Other for anything
 * outside the listed features.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarleDex.Core.Models
{
    [JsonConverter(typeof(JsonStringEnumConverter<BugReportCategory>))]
    public enum BugReportCategory
    {
        DnsEngine,
        DpiBypass,
        Gaming,
        UiAppearance,
        AutoUpdate,
        Other
    }
}
