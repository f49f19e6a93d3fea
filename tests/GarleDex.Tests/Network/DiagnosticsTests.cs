/*
 * Drives the diagnostics service against the stub resolver a ServiceGraph provides: a direct
 * lookup, a resolver comparison with progress reporting, then a query sent to the started DNS
 * engine's listener. That last query must raise QueryObserved, show up in the monitor entries and
 * be counted in the query analytics.
 */
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.DNS.Resolver;
using GarleDex.DNS.Wire;
using System.Net;

namespace GarleDex.Tests.Network;

public class DiagnosticsTests
{
    [Fact]
    public async Task Lookup_comparison_and_live_monitor_come_from_real_queries_to_the_stub()
    {
        await using var graph = await ServiceGraph.StartAsync();
        var diagnostics = graph.Get<INetworkDiagnosticsService>();

        var lookup = await diagnostics.LookupAsync(ServiceGraph.StubName, "A");
        Assert.True(lookup.Success, lookup.ErrorMessage);
        Assert.Equal((graph.Stub.Name, "NOERROR"), (lookup.ResolverName, lookup.ResponseCode));
        Assert.Contains(lookup.Records, r => r.RecordType == "A" && r.Value == "127.0.0.1");

        var steps = new List<DiagnosticStepProgress>();
        // SyncProgress reports on the calling thread, so steps is filled by the time the
        // comparison returns. Progress<T> would post reports asynchronously.
        var comparison = await diagnostics.CompareResolversAsync(ServiceGraph.StubName, "A", new SyncProgress<DiagnosticStepProgress>(steps.Add));
        var entry = Assert.Single(comparison);
        Assert.Equal((graph.Stub.Name, true, "127.0.0.1"), (entry.ResolverName, entry.Success, entry.PrimaryAnswerSummary));
        Assert.Equal(DiagnosticStepOutcome.Pass, Assert.Single(steps).Outcome);

        // A query through the running engine's listener shows up in the live monitor.
        var engine = graph.Get<IDnsEngine>();
        var (enabled, error) = await engine.StartAsync();
        Assert.True(enabled, error);
        // The handler uses TrySetResult, so events after the first are ignored. It is attached
        // before the query is sent, so the event cannot be missed.
        var observed = new TaskCompletionSource<LiveQueryMonitorEntry>();
        diagnostics.QueryObserved += (_, e) => observed.TrySetResult(e);
        var settings = graph.Get<GarleDex.Core.Configuration.ISettingsService>().Current.Dns;
        var answer = await UdpTcpDnsUpstream.QueryEndpointAsync(DnsPacket.CreateQuery(ServiceGraph.StubName, DnsRecordType.A),
            new IPEndPoint(IPAddress.Loopback, settings.ListenPort), "engine", DnsProtocol.UdpTcp, TimeSpan.FromSeconds(5), default);
        Assert.True(answer.Success, answer.Error);
        var seen = await observed.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(ServiceGraph.StubName, seen.Domain);
        Assert.Contains(diagnostics.GetMonitorEntries(), e => e.SequenceId == seen.SequenceId && e.RecordType == "A");
        // The count of 1 shows the analytics counted only the query through the engine, not the
        // earlier lookup and comparison.
        Assert.Equal(1, diagnostics.GetQueryAnalyticsSnapshot().TopQueried.Single(a => a.Domain == ServiceGraph.StubName).TotalCount);
    }

    /// <summary>
    /// IProgress implementation that runs the callback at once on the reporting thread.
    /// </summary>
    private sealed class SyncProgress<T>(Action<T> report) : IProgress<T>
    {
        public void Report(T value) => report(value);
    }
}
