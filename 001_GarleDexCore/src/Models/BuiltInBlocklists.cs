/*
 * Declares the five DNS blocklist sources that ship with the program, one for each category:
 * advertising, tracking, malware, phishing and telemetry. Each source has an id, a display name, a
 * download URL, an enabled flag, a built-in marker and a few seed domains. Four sources start
 * enabled. The telemetry source starts disabled.
 */
namespace GarleDex.Core.Models;

/// <summary>
/// The class is static and holds no per-instance state, so callers read the same list through the
/// type itself.
/// </summary>
public static class BuiltInBlocklists
{
    /// <summary>
    /// The initializer runs once, and the getter returns that same list on every read, so all
    /// callers share these source objects. IReadOnlyList exposes no add or remove methods.
    /// </summary>
    public static IReadOnlyList<DnsBlocklistSource> All { get; } =
    [
        new DnsBlocklistSource
        {
            // Every id here has the form list, category, name, and each one is distinct. Nothing
            // in this class checks that ids are unique, so any new entry must pick an id that is
            // not already used.
            Id = "list-ads-stevenblack",
            Name = "StevenBlack Adware & Advertising",
            Category = BlocklistCategory.Advertising,
            SourceUrl = "https://raw.githubusercontent.com/StevenBlack/hosts/master/hosts",
            IsEnabled = true,
            IsBuiltIn = true,
            SeedDomains =
            [
                "pagead2.googlesyndication.com",
                "adservice.google.com",
                "ads.pubmatic.com",
                "ad.doubleclick.net",
                "static.ads-twitter.com",
                "ads.yahoo.com"
            ]
        },
        new DnsBlocklistSource
        {
            Id = "list-tracking-easyprivacy",
            Name = "OISD / EasyPrivacy Trackers",
            Category = BlocklistCategory.Tracking,
            SourceUrl = "https://v.firebog.net/hosts/Easyprivacy.txt",
            IsEnabled = true,
            IsBuiltIn = true,
            SeedDomains =
            [
                "pixel.facebook.com",
                "analytics.tiktok.com",
                "bat.bing.com",
                "scorecardresearch.com",
                "sb.scorecardresearch.com",
                "mouseflow.com"
            ]
        },
        new DnsBlocklistSource
        {
            Id = "list-malware-urlhaus",
            Name = "abuse.ch URLhaus Malware Domains",
            Category = BlocklistCategory.Malware,
            SourceUrl = "https://urlhaus.abuse.ch/downloads/hostfile/",
            IsEnabled = true,
            IsBuiltIn = true,
            SeedDomains =
            [
                "malware-distribution.test.invalid",
                "botnet-c2.test.invalid",
                "trojan-dropper.test.invalid"
            ]
        },
        new DnsBlocklistSource
        {
            Id = "list-phishing-openphish",
            Name = "Phishing Army & Anti-Phishing",
            Category = BlocklistCategory.Phishing,
            SourceUrl = "https://phishing.army/download/phishing_army_blocklist.txt",
            IsEnabled = true,
            IsBuiltIn = true,
            SeedDomains =
            [
                "phishing-login-verify.test.invalid",
                "fake-secure-wallet.test.invalid",
                "credential-harvest.test.invalid"
            ]
        },
        new DnsBlocklistSource
        {
            Id = "list-telemetry-thirdparty",
            Name = "Third-Party App Telemetry",
            Category = BlocklistCategory.Telemetry,
            SourceUrl = "https://v.firebog.net/hosts/Prigent-Ads.txt",
            IsEnabled = false,
            IsBuiltIn = true,
            SeedDomains =
            [
                "telemetry.sdk.test.invalid",
                "crashmetrics.example.invalid",
                "app-measurement.com"
            ]
        }
    ];
}
