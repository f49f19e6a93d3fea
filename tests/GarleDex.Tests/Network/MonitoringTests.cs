/*
 * Exercises the network monitoring services directly, with no host. The adapter snapshot is
 * compared with what the OS reports, and telemetry runs until it publishes two samples. Threat
 * intelligence loads two feeds from a fake HTTP handler and matches addresses against them.
 */
using System.Net;
using System.Net.NetworkInformation;
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;
using GarleDex.Core.Security;
using GarleDex.Network.Monitoring;
using GarleDex.Network.Security;
using Microsoft.Extensions.Logging.Abstractions;

namespace GarleDex.Tests.Network;

public class MonitoringTests
{
    [Fact]
    public void Network_snapshot_lists_this_machines_adapters()
    {
        using var info = new NetworkInfoService(NullLogger<NetworkInfoService>.Instance);
        var snapshot = info.GetSnapshot();
        // Loopback interfaces are left out because the snapshot should hold only the others; both
        // sides are sorted, so order does not matter.
        var expected = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(n => n.Id).Order();
        Assert.Equal(expected, snapshot.Adapters.Select(a => a.Id).Order());
        Assert.NotNull(snapshot.PrimaryAdapter);
    }

    [Fact]
    public async Task Telemetry_publishes_samples_into_its_history()
    {
        // The ping goes to this machine's own adapter address, so no packet leaves the host.
        using var info = new NetworkInfoService(NullLogger<NetworkInfoService>.Instance);
        // Needs an adapter that is up and has an IPv4 address; First throws if the machine has
        // none.
        var adapter = info.GetSnapshot().Adapters.First(a => a.IsUp && a.IPv4Addresses.Count > 0);
        using var telemetry = new NetworkTelemetryService();
        telemetry.ConfigureTargets(adapter.Id, adapter.IPv4Addresses[0].ToString());
        var received = new TaskCompletionSource<NetworkTelemetrySample>();
        var count = 0;
        // The handler completes on the second sample, so at least two have been published when the
        // wait ends; the 10-second timeout bounds a stalled sampler.
        telemetry.SampleReceived += (_, s) => { if (++count == 2) received.TrySetResult(s); };
        telemetry.Resume();
        var second = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
        telemetry.Pause();
        Assert.True(telemetry.GetRecentSamples().Count >= 2);
        Assert.Contains(second, telemetry.GetRecentSamples());
        // The oldest sample in the history is expected to have made exactly one ping probe.
        Assert.Equal(1, telemetry.GetRecentSamples()[0].TotalPingProbes);
    }

    [Fact]
    public async Task Threat_intelligence_matches_an_ip_and_a_cidr_from_the_feeds()
    {
        var dir = Directory.CreateTempSubdirectory("garledex-ti").FullName;
        using var http = new HttpClient(new FeedHandler());
        using var service = new ThreatIntelligenceService(new AppPaths(dir), NullLogger<ThreatIntelligenceService>.Instance, http);
        var status = await service.RefreshFeedsAsync();
        // Each fake feed holds one entry, one plain IP and one CIDR range, hence the counts (1,
        // 1).
        Assert.Equal((1, 1), (status.IpCount, status.CidrCount));
        var context = ProtectedIpContext.Build();

        Assert.True(service.TryMatch("203.0.113.7", context, out var ip));
        Assert.Equal("203.0.113.7", ip!.Indicator);
        Assert.True(service.TryMatch("198.51.100.200", context, out var range));
        Assert.Equal("198.51.100.0/24", range!.Indicator);
        Assert.False(service.TryMatch("203.0.113.8", context, out _));
    }

    private sealed class FeedHandler : HttpMessageHandler
    {
        /// <summary>
        /// Serves the single-IP feed only for the Feodo URL; every other request gets the CIDR list
        /// with its trailing comment.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(request.RequestUri!.AbsoluteUri == ThreatIntelligenceService.FeodoFeedUrl
                    ? "# Feodo\n203.0.113.7\n"
                    : "; Spamhaus DROP\n198.51.100.0/24 ; SBL000001\n"),
            });
    }
}
