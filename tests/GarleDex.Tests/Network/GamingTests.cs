/*
 * Tests the gaming engine against the stub upstream. A benchmark over two local resolvers, one
 * behind a delaying relay, must rank the direct stub fastest. Turning gaming mode on, or setting
 * an override while it is on, must move the DNS engine's active resolver. Each test starts its own
 * ServiceGraph, where the stub is at first the only enabled resolver, and adds relays as further
 * resolvers that lead to the same stub port.
 */
using System.Net;
using System.Net.Sockets;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.Tests.Network;

public class GamingTests
{
    [Fact]
    public async Task Benchmark_picks_the_faster_resolver_and_gaming_mode_switches_the_engine_to_it()
    {
        // The 60 ms added to every forwarded query is what makes this resolver lose the benchmark.
        using var slowRelay = new DelayedUdpRelay(StubUpstream.UdpPort, TimeSpan.FromMilliseconds(60));
        await using var graph = await ServiceGraph.StartAsync();
        var library = graph.Get<IResolverLibraryService>();
        var slow = await ServiceGraph.AddResolverAsync(library, "Slow relay", slowRelay.Port);
        // With the slow relay made primary, the later assertion can only pass if the choice comes
        // from the benchmark results rather than from the primary.
        await library.SetPrimaryResolverAsync(slow.Id);
        var gaming = graph.Get<IGamingEngineService>();
        Assert.True((await gaming.AddCustomGamingProfileAsync("Stub games", StubUpstream.GameNames)).Success);
        await gaming.SetSelectionProfileAsync(GamingSelectionProfile.LowestLatency);

        var stages = new List<GamingBenchmarkProgressStage>();
        // Reports are collected inline through SyncProgress, so every stage is in the list when
        // the call returns; the lock is there because reports may arrive from several probes at
        // once.
        var results = await gaming.RunBenchmarkAsync(2, new SyncProgress(p => { lock (stages) stages.Add(p.Stage); }));
        Assert.Equal(2, results.Count);
        Assert.All(results, r => Assert.Equal(r.TotalQueries, r.SuccessfulQueries));
        Assert.Equal(graph.Stub.Id, gaming.SelectBestBenchmarkResult(results, gaming.SelectionProfile)!.ResolverId);
        // Two enabled resolvers times three stub game names times the argument 2 gives 2 * 3 * 2 =
        // 12 probe reports, and one completion per resolver.
        Assert.Equal(2 * 3 * 2, stages.Count(s => s == GamingBenchmarkProgressStage.DomainProbed));
        Assert.Equal(2, stages.Count(s => s == GamingBenchmarkProgressStage.ResolverCompleted));

        var (ok, message) = await gaming.SetGamingModeAsync(true);
        Assert.True(ok, message);
        Assert.Equal(graph.Stub.Id, graph.Get<IDnsEngine>().GetStats().ActiveResolverId);
    }

    [Fact]
    public async Task Gaming_mode_with_an_unknown_override_resolver_uses_the_primary()
    {
        // The override names an id the library does not have, so enabling gaming mode must fall
        // back to the primary, which is the stub.
        await using var graph = await ServiceGraph.StartAsync(s => s.Gaming.ManualOverrideResolverId = "removed-resolver");

        var (ok, message) = await graph.Get<IGamingEngineService>().SetGamingModeAsync(true);

        Assert.True(ok, message);
        Assert.Equal(graph.Stub.Id, graph.Get<IDnsEngine>().GetStats().ActiveResolverId);
    }

    [Fact]
    public async Task An_override_set_while_gaming_mode_is_on_takes_the_gaming_routing_and_the_engine()
    {
        // With no delay the relay is just a second resolver id that answers exactly like the stub.
        using var relay = new DelayedUdpRelay(StubUpstream.UdpPort, TimeSpan.Zero);
        await using var graph = await ServiceGraph.StartAsync();
        var other = await ServiceGraph.AddResolverAsync(graph.Get<IResolverLibraryService>(), "Relay", relay.Port);
        var gaming = graph.Get<IGamingEngineService>();
        Assert.True((await gaming.SetGamingModeAsync(true)).Success);

        // Because gaming mode is already on, the override must be written into the gaming
        // profile's fallback entry and must also become the engine's active resolver.
        await gaming.SetManualOverrideResolverAsync(other.Id);

        var routing = graph.Get<GarleDex.Core.Configuration.ISettingsService>().Current.Routing;
        Assert.Equal(other.Id, routing.ProfileFallbackOverrides[BuiltInRoutingProfiles.GamingProfileId]);
        Assert.Equal(other.Id, graph.Get<IDnsEngine>().GetStats().ActiveResolverId);
    }

    /// <summary>
    /// Runs the callback on the reporting thread, unlike Progress&lt;T&gt;, which hands each report
    /// off and could leave some uncounted when the benchmark returns.
    /// </summary>
    private sealed class SyncProgress(Action<GamingBenchmarkProgress> report) : IProgress<GamingBenchmarkProgress>
    {
        public void Report(GamingBenchmarkProgress value) => report(value);
    }

    /// <summary>Forwards each UDP query to the stub upstream after a fixed delay: a slower resolver.</summary>
    private sealed class DelayedUdpRelay : IDisposable
    {
        private readonly UdpClient _socket = new(new IPEndPoint(IPAddress.Loopback, 0));

        public DelayedUdpRelay(int upstreamPort, TimeSpan delay)
        {
            // Each received query gets its own task, so a delayed query does not hold up the next
            // receive; Dispose closes the socket, which makes the pending receive fail and ends
            // this loop's task.
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    var query = await _socket.ReceiveAsync();
                    _ = Task.Run(async () =>
                    {
                        await Task.Delay(delay);
                        // A fresh socket per query pairs each reply with its query before the
                        // reply is returned to the original sender.
                        using var upstream = new UdpClient();
                        await upstream.SendAsync(query.Buffer, new IPEndPoint(IPAddress.Loopback, upstreamPort));
                        var reply = await upstream.ReceiveAsync();
                        await _socket.SendAsync(reply.Buffer, query.RemoteEndPoint);
                    });
                }
            });
        }

        public int Port => ((IPEndPoint)_socket.Client.LocalEndPoint!).Port;

        public void Dispose() => _socket.Dispose();
    }
}
