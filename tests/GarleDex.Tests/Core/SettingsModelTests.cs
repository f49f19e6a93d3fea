/*
 * Checks that Normalize repairs a damaged settings object in place, that Clone copies nested
 * collections, and how SettingsMigrator stamps the schema version.
 */
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;

namespace GarleDex.Tests.Core;

public class SettingsModelTests
{
    [Fact]
    public void Normalize_repairs_missing_sections_and_out_of_range_values()
    {
        // The damage set up here is a missing Dns section, proxy and PAC ports both at 10808, a
        // non-loopback listen address, a cache size of 5, and an undefined enum value of 99.
        var settings = new AppSettings { Dns = null!, Bypass = new BypassSettings { ProxyPort = 10808, PacPort = 10808, ListenAddress = "10.0.0.1" } };
        settings.Cache.MaxEntries = 5;
        settings.Appearance.StatusPulseStyle = (StatusPulseStyle)99;

        var result = settings.Normalize();

        // Normalize mutates and returns the same instance; the colliding PAC port moves one above
        // the proxy port, to 10809.
        Assert.Same(settings, result);
        Assert.Equal("127.0.0.1", settings.Dns.ListenAddress);
        Assert.Equal("cloudflare-doh", settings.Dns.ActiveResolverId);
        Assert.Equal(10809, settings.Bypass.PacPort);
        Assert.Equal("127.0.0.1", settings.Bypass.ListenAddress);
        Assert.Equal(64, settings.Cache.MaxEntries);
        Assert.Equal(StatusPulseStyle.Breathing, settings.Appearance.StatusPulseStyle);
        Assert.NotEmpty(settings.Bypass.Rules);
    }

    [Fact]
    public void Clone_is_deep()
    {
        var settings = new AppSettings().Normalize();
        settings.Filtering.CustomBlockedDomains.Add("ads.example");
        // Setting a Gaming profile checks that dictionary entries reach the copy as well.
        settings.OperationMode.Profiles[AppOperationMode.Gaming] = OperationModeSettings.CreateDefaultProfile(AppOperationMode.Gaming);

        var copy = settings.Clone();
        copy.Filtering.CustomBlockedDomains.Add("more.example");
        copy.Dns.ListenPort = 5454;

        Assert.Single(settings.Filtering.CustomBlockedDomains);
        Assert.Equal(53, settings.Dns.ListenPort);
        Assert.True(copy.OperationMode.GetProfile(AppOperationMode.Gaming).EnableGamingEngine);
        // Changes to the copy's list and port leave the original at one domain and port 53, and
        // the two rule lists are separate objects.
        Assert.NotSame(settings.Bypass.Rules, copy.Bypass.Rules);
    }

    [Fact]
    public void Migrator_stamps_older_documents_and_leaves_current_ones()
    {
        var migrator = new SettingsMigrator();
        var old = new System.Text.Json.Nodes.JsonObject { ["SchemaVersion"] = 3 };
        var current = new System.Text.Json.Nodes.JsonObject { ["SchemaVersion"] = migrator.TargetVersion };

        // Version 3 counts as older and is stamped to the target, reporting a change; a current
        // document reports none, and a document without SchemaVersion reads as 0.
        Assert.True(migrator.Migrate(old));
        Assert.Equal(migrator.TargetVersion, SettingsMigrator.ReadVersion(old));
        Assert.False(migrator.Migrate(current));
        Assert.Equal(0, SettingsMigrator.ReadVersion(new System.Text.Json.Nodes.JsonObject()));
    }
}
