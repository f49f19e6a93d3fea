/*
 * Runs a real DnsEngineService on a free loopback port against stub upstreams and checks its
 * answers end to end: one answer per upstream protocol, cache hits, blocklist NXDOMAIN, local
 * rewrites, per-domain routing, and failover from a dead primary. DnsEngineFixture builds
 * settings, the resolver library, routing, failover and the engine once for the test class,
 * registers six stub resolvers and starts the engine. AskAsync then sends raw A queries over UDP
 * or TCP. All tests share that one engine, so they compare counters before and after; each test
 * that changes routing or failover settings restores them in a finally block.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.Core.Services;
using GarleDex.DNS.Cache;
using GarleDex.DNS.DNSOverHTTPS;
using GarleDex.DNS.DNSOverTLS;
using GarleDex.DNS.DnsCrypt;
using GarleDex.DNS.Filtering;
using GarleDex.DNS.Proxy;
using GarleDex.DNS.Resolver;
using GarleDex.DNS.Routing;
using GarleDex.DNS.Wire;
using GarleDex.Network.Failover;
using Microsoft.Extensions.Logging.Abstractions;

namespace GarleDex.Tests.Dns;

/// <summary>
/// One DnsEngineService built from the real services, with custom resolvers pointing at the stub
/// upstream (stubs/upstream, started by .ci/run) and the dnscrypt-proxy stand-in in its engine
/// directory.
/// </summary>
public sealed class DnsEngineFixture : IAsyncLifetime
{
    /// <summary>
    /// Udp and Routed use the same port but different loopback addresses, so the stub upstream can
    /// tell the two resolvers apart; Routed's PrimaryIp is set to match.
    /// </summary>
    public static readonly DnsResolverEndpoint Udp = Stub("stub-udp", DnsProtocol.UdpTcp, "127.0.0.1", 5390);
    public static readonly DnsResolverEndpoint Dot = Stub("stub-dot", DnsProtocol.DnsOverTls, "localhost", 8853);
    public static readonly DnsResolverEndpoint Doh = Stub("stub-doh", DnsProtocol.DnsOverHttps, "https://localhost:8443/dns-query", 8443);
    public static readonly DnsResolverEndpoint DnsCrypt = Stub("stub-dnscrypt", DnsProtocol.DnsCrypt, DnsCryptStamp("127.0.0.1:5390"), 443);
    public static readonly DnsResolverEndpoint Routed = Stub("stub-routed", DnsProtocol.UdpTcp, "127.0.0.2", 5390) with { PrimaryIp = "127.0.0.2" };
    /// <summary>
    /// Port 5391 serves as the failing primary in the failover test.
    /// </summary>
    public static readonly DnsResolverEndpoint Dead = Stub("stub-dead", DnsProtocol.UdpTcp, "127.0.0.1", 5391);

    /// <summary>
    /// A fresh temporary directory per fixture keeps settings and engine files apart from other
    /// runs; DisposeAsync deletes it.
    /// </summary>
    private readonly string _dataDirectory = Directory.CreateTempSubdirectory("garledex-dns-").FullName;

    public SettingsService Settings { get; private set; } = null!;
    public ResolverLibraryService Library { get; private set; } = null!;
    public DnsRoutingService Routing { get; private set; } = null!;
    public DnsFailoverService Failover { get; private set; } = null!;
    public DnsEngineService Engine { get; private set; } = null!;

    public async Task InitializeAsync()
    {
        var paths = new AppPaths(_dataDirectory);
        paths.EnsureCreated();
        var stub = Path.Combine(FindRepositoryRoot(), "stubs", "dnscrypt-proxy", "dnscrypt-proxy");
        // Copied into the engine directory that the DnsCryptProxyManager below is built with.
        File.Copy(stub, Path.Combine(paths.EngineDirectory, "dnscrypt-proxy"));

        var initial = new AppSettings();
        // Both ports come from FreePort, so the fixture does not depend on fixed port numbers
        // being free.
        initial.Dns.ListenPort = FreePort();
        initial.Dns.DnsCryptInternalPort = FreePort();
        initial.Dns.ConfigureWindowsAdapter = false;
        initial.Dns.QueryTimeoutMs = 2000;
        // Routing and auto failover start off; the routing and failover tests switch them on and
        // back off in finally blocks.
        initial.Routing.IsRoutingEnabled = false;
        initial.Resilience.EnableAutoFailover = false;
        initial.Resilience.Policy = FailoverPolicy.PrimaryAndSecondaryOnly;
        // The blocked test asks for a subdomain of this entry, ads.blocked.garledex.test, and
        // expects NXDOMAIN.
        initial.Filtering.CustomBlockedDomains = ["blocked.garledex.test"];
        initial.Routing.LocalRewrites = [new() { Id = "rw", Pattern = "rewrite.garledex.test", TargetValue = "10.9.9.9" }];
        // Settings are handed over as an already-loaded result, and the in-memory store turns
        // later saves into no-ops.
        Settings = new SettingsService(new MemorySettingsStore(), NullLogger<SettingsService>.Instance,
            new SettingsLoadResult(initial, SettingsLoadOutcome.NotFound));

        var dnsCrypt = new DnsCryptProxyManager(paths, NullLogger<DnsCryptProxyManager>.Instance);
        // One array of upstream clients is shared by the library, the failover service and the
        // engine; the DnsCrypt client reads the internal port from the current settings each time
        // it asks.
        IDnsUpstreamClient[] upstreams =
        [
            new DohDnsUpstream(), new DotDnsUpstream(), new UdpTcpDnsUpstream(),
            new DnsCryptUpstream(dnsCrypt, () => Settings.Current.Dns.DnsCryptInternalPort)
        ];
        Library = new ResolverLibraryService(Settings, paths, NullLogger<ResolverLibraryService>.Instance, upstreams);
        // The resolver Id is the assertion message, so a failed add names the stub.
        foreach (var resolver in new[] { Udp, Dot, Doh, DnsCrypt, Routed, Dead })
            Assert.True((await Library.AddCustomResolverAsync(resolver)).Success, resolver.Id);
        // Udp is the secondary that the failover test expects to take over from Dead.
        await Library.SetSecondaryResolverAsync(Udp.Id);

        Routing = new DnsRoutingService(Settings, NullLogger<DnsRoutingService>.Instance, Library);
        Failover = new DnsFailoverService(Library, Settings, NullLogger<DnsFailoverService>.Instance, upstreams);
        Engine = new DnsEngineService(
            Settings, NullLogger<DnsEngineService>.Instance, upstreams, Library, Routing,
            new DnsFilteringService(Settings, NullLogger<DnsFilteringService>.Instance, paths),
            new DnsCacheService(Settings), new DnsReverseLookupCache(), Failover, dnsCrypt);
        // A start failure fails the whole class, with the engine's error as the message.
        var (enabled, error) = await Engine.StartAsync();
        Assert.True(enabled, error);
    }

    public async Task DisposeAsync()
    {
        await Engine.DisposeAsync();
        Directory.Delete(_dataDirectory, recursive: true);
    }

    /// <summary>Sends one A query to the engine's listen port and returns the parsed reply.</summary>
    public async Task<DnsPacket> AskAsync(string name, bool tcp)
    {
        var query = DnsPacket.CreateQuery(name, DnsRecordType.A, recursionDesired: true);
        // BoundPort is the port the engine actually listens on.
        var endpoint = new IPEndPoint(IPAddress.Loopback, Engine.GetStats().BoundPort);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        byte[] reply;
        if (tcp)
        {
            using var client = new TcpClient();
            await client.ConnectAsync(endpoint, cts.Token);
            // DNS over TCP prefixes each message with its length as two big-endian bytes, so a
            // 40-byte query becomes 42 bytes starting 0x00 0x28; the reply is read the same way,
            // length first and then exactly that many bytes.
            var framed = new byte[query.Length + 2];
            BinaryPrimitives.WriteUInt16BigEndian(framed, (ushort)query.Length);
            query.CopyTo(framed, 2);
            var stream = client.GetStream();
            await stream.WriteAsync(framed, cts.Token);
            var length = new byte[2];
            await stream.ReadExactlyAsync(length, cts.Token);
            reply = new byte[BinaryPrimitives.ReadUInt16BigEndian(length)];
            await stream.ReadExactlyAsync(reply, cts.Token);
        }
        else
        {
            using var udp = new UdpClient();
            await udp.SendAsync(query, endpoint, cts.Token);
            reply = (await udp.ReceiveAsync(cts.Token)).Buffer;
        }

        Assert.True(DnsPacket.TryParse(reply, out var packet));
        // The first two bytes are the DNS message ID, which the engine must copy from the query
        // into its reply.
        Assert.Equal(query[..2], reply[..2]);
        return packet!;
    }

    private static DnsResolverEndpoint Stub(string id, DnsProtocol protocol, string endpoint, int port) => new()
    {
        Id = id, Name = id, Provider = "Stub", Protocol = protocol, Endpoint = endpoint, PrimaryIp = "127.0.0.1", Port = port
    };

    /// <summary>A DNSCrypt stamp (protocol 0x01) naming the given server address.</summary>
    private static string DnsCryptStamp(string address)
    {
        // Prefixed writes a one-byte length before a value, so each field must stay under 256
        // bytes.
        byte[] Prefixed(byte[] value) => [(byte)value.Length, .. value];
        byte[] stamp = [0x01, 0, 0, 0, 0, 0, 0, 0, 0, .. Prefixed(System.Text.Encoding.ASCII.GetBytes(address)),
            .. Prefixed(new byte[32]), .. Prefixed("2.dnscrypt-cert.garledex.test"u8.ToArray())];
        return "sdns://" + Convert.ToBase64String(stamp).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Binding to port 0 lets the OS choose an unused UDP port; the socket is closed on return and
    /// only the number is kept.
    /// </summary>
    private static int FreePort()
    {
        using var socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
        return ((IPEndPoint)socket.LocalEndPoint!).Port;
    }

    /// <summary>
    /// Walks up from the test output directory until it finds GarleDex.sln.
    /// </summary>
    private static string FindRepositoryRoot()
    {
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(directory!.FullName, "GarleDex.sln")))
            directory = directory.Parent;
        return directory.FullName;
    }

    /// <summary>
    /// Load returns defaults as not found and saves are dropped, so nothing reaches disk.
    /// </summary>
    private sealed class MemorySettingsStore : ISettingsStore
    {
        public SettingsLoadResult Load() => new(new AppSettings(), SettingsLoadOutcome.NotFound);
        public Task SaveAsync(AppSettings settings, CancellationToken cancellationToken = default) => Task.CompletedTask;
    }
}

/// <summary>
/// IClassFixture gives every test here the same started engine.
/// </summary>
public class DnsEngineTests(DnsEngineFixture fixture) : IClassFixture<DnsEngineFixture>
{
    private async Task<DnsPacket> AskThroughAsync(DnsResolverEndpoint resolver, string name, bool tcp)
    {
        // Makes the resolver active before asking; the switch stays in effect for later queries on
        // the shared engine.
        Assert.True((await fixture.Engine.SwitchResolverAsync(resolver.Id)).enabled);
        return await fixture.AskAsync(name, tcp);
    }

    /// <summary>
    /// The tcp flag picks how this client reaches the engine, not the upstream protocol, which is
    /// why the UDP stub is asked both ways.
    /// </summary>
    [Theory]
    [InlineData("stub-udp", "udp.garledex.test", false, "10.53.0.1")]
    [InlineData("stub-udp", "udp.garledex.test", true, "10.53.0.1")]
    [InlineData("stub-dot", "dot.garledex.test", true, "10.53.0.2")]
    [InlineData("stub-doh", "doh.garledex.test", false, "10.53.0.3")]
    [InlineData("stub-dnscrypt", "dnscrypt.garledex.test", false, "10.53.0.4")]
    public async Task Answers_through_each_upstream_protocol(string resolverId, string name, bool tcp, string address)
    {
        var resolver = fixture.Library.GetByIdOrDefault(resolverId);
        var reply = await AskThroughAsync(resolver, name, tcp);

        Assert.Equal(DnsResponseCode.NoError, reply.Header.ResponseCode);
        Assert.Equal(address, Assert.Single(reply.Answers).DataSummary);
    }

    [Fact]
    public async Task Repeated_name_is_answered_from_the_cache()
    {
        // The first query goes over UDP and fills the cache; the second, sent over TCP, must raise
        // CacheHits by exactly one and return the same data.
        var first = await AskThroughAsync(DnsEngineFixture.Udp, "cached.garledex.test", tcp: false);
        var hits = fixture.Engine.GetStats().CacheHits;
        var second = await fixture.AskAsync("cached.garledex.test", tcp: true);

        Assert.Equal(hits + 1, fixture.Engine.GetStats().CacheHits);
        Assert.Equal(first.Answers[0].DataSummary, second.Answers[0].DataSummary);
    }

    [Fact]
    public async Task Blocked_name_gets_nxdomain()
    {
        var blocked = fixture.Engine.GetStats().BlockedQueries;
        // Measured as a delta because earlier tests on the shared engine may have raised the
        // counter.
        var reply = await fixture.AskAsync("ads.blocked.garledex.test", tcp: false);

        Assert.Equal(DnsResponseCode.NxDomain, reply.Header.ResponseCode);
        Assert.Equal(blocked + 1, fixture.Engine.GetStats().BlockedQueries);
    }

    [Fact]
    public async Task Local_rewrite_answers_with_its_address()
    {
        // Answered from the local rewrite configured in the fixture, 10.9.9.9.
        var reply = await fixture.AskAsync("rewrite.garledex.test", tcp: true);

        Assert.Equal("10.9.9.9", Assert.Single(reply.Answers).DataSummary);
    }

    [Fact]
    public async Task Routed_domain_goes_to_the_rules_resolver()
    {
        var profile = fixture.Routing.GetActiveProfile().Id;
        // The profile's fallback resolver is set before the rule is added.
        await fixture.Routing.SetProfileFallbackResolverAsync(profile, DnsEngineFixture.Udp.Id);
        // An empty Id is passed for a new rule; the Exact match sends only routed.garledex.test to
        // the Routed resolver.
        var (saved, _, error) = await fixture.Routing.AddOrUpdateRuleAsync(new DnsRoutingRule
        {
            Id = "", ProfileId = profile, Name = "Routed", Pattern = "routed.garledex.test",
            MatchKind = RoutingMatchKind.Exact, ResolverId = DnsEngineFixture.Routed.Id, Priority = 1
        });
        Assert.True(saved, error);
        await fixture.Routing.SetRoutingEnabledAsync(true);
        try
        {
            // The main stub answers 10.53.0.7 for this name; only the rule's resolver answers 10.53.1.7.
            var reply = await fixture.AskAsync("routed.garledex.test", tcp: false);
            Assert.Equal("10.53.1.7", Assert.Single(reply.Answers).DataSummary);
            // The first entry of the routing log must name the Routed resolver.
            Assert.Equal(DnsEngineFixture.Routed.Name, fixture.Routing.GetRecentLogs()[0].ResolverName);
        }
        finally
        {
            await fixture.Routing.SetRoutingEnabledAsync(false);
        }
    }

    [Fact]
    public async Task Dead_primary_fails_over_to_the_secondary()
    {
        // Auto failover is enabled only for this test and restored afterwards.
        await fixture.Settings.UpdateAsync(s => s.Resilience.EnableAutoFailover = true);
        try
        {
            var reply = await AskThroughAsync(DnsEngineFixture.Dead, "failover.garledex.test", tcp: false);

            Assert.Equal("10.53.0.6", Assert.Single(reply.Answers).DataSummary);
            var failover = fixture.Failover.GetFailoverHistory()[0];
            Assert.Equal((DnsEngineFixture.Dead.Id, DnsEngineFixture.Udp.Id), (failover.FailedResolverId, failover.ActivatedResolverId));
        }
        finally
        {
            await fixture.Settings.UpdateAsync(s => s.Resilience.EnableAutoFailover = false);
        }
    }
}
