/*
 * Wraps a blocklist source for display, passing its fields through and deriving a category key, a
 * remote-URL flag and a local time text.
 */
using System.Globalization;
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

public sealed class BlocklistItemViewModel
{
    public BlocklistItemViewModel(DnsBlocklistSource source)
    {
        Source = source;
    }

    public DnsBlocklistSource Source { get; }
    public string Id => Source.Id;
    public string Name => Source.Name;

    /// <summary>
    /// A category value News gives the key "BlockCat_News".
    /// </summary>
    public string CategoryKey => $"BlockCat_{Source.Category}";

    public int DomainCount => Source.DomainCount;
    public bool IsEnabled => Source.IsEnabled;
    public bool HasRemoteUrl => !string.IsNullOrWhiteSpace(Source.SourceUrl);

    /// <summary>
    /// With no timestamp, a fixed label is shown.
    /// </summary>
    public string LastUpdatedText =>
        Source.LastUpdatedAt is { } at ? at.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.CurrentCulture) : "Seed / Offline";
}
