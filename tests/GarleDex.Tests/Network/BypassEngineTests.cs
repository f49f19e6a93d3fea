/*
 * Runs the bypass engine from a ServiceGraph end to end against LocalTlsServer on loopback. A
 * client sends CONNECT to the engine's proxy port and the engine relays to the server. The server
 * records the sizes of the TLS records carrying the first handshake message, then replays those
 * bytes into an SslStream to finish the handshake and echo one message back. The tests check the
 * PAC script, the record sizes the engine produced, the recorded event and stats, learned hosts,
 * and rules saved into settings.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.Tests.Network;

public class BypassEngineTests
{
    /// <summary>
    /// A rule matching ServiceGraph.StubName exactly, so only connections to that host are affected
    /// by the given mode.
    /// </summary>
    private static BypassRule Rule(BypassMode mode) => new()
    {
        Id = "test", Name = "test", Pattern = ServiceGraph.StubName, MatchKind = RoutingMatchKind.Exact, Mode = mode,
    };

    [Fact]
    public async Task Engine_serves_the_pac_for_its_port_and_relays_connect_with_a_fragmented_client_hello()
    {
        // A zero reply delay lets the handshake finish at once, so the fragmenting strategy counts
        // as working.
        using var server = new LocalTlsServer(TimeSpan.Zero);
        await using var graph = await ServiceGraph.StartAsync(s =>
        {
            // RuleListOnly proxies only hosts with a rule. With a 40-byte fragment size every
            // first-flight record must hold between 1 and 40 bytes.
            s.Bypass.CoverageMode = BypassCoverageMode.RuleListOnly;
            s.Bypass.Rules = [Rule(BypassMode.DpiFragment)];
            s.Bypass.FragmentSizeBytes = 40;
        });
        var engine = graph.Get<IBypassEngineService>();
        var (started, message) = await engine.StartAsync();
        Assert.True(started, message);
        var stats = engine.GetStats();
        Assert.Equal(BypassEngineState.Running, stats.State);

        using var http = new HttpClient();
        var pac = await http.GetStringAsync(stats.PacUrl);
        // The PAC points at the port the proxy actually bound and sends the rule's host to it.
        Assert.Contains($"PROXY 127.0.0.1:{stats.BoundProxyPort}; DIRECT", pac);
        Assert.Contains($"if (h === '{ServiceGraph.StubName}') return proxy;", pac);

        Assert.Equal("pong", await server.ConnectThroughProxyAsync(stats.BoundProxyPort, "pong"));
        // More than one record shows the ClientHello was split rather than forwarded as a single
        // record.
        Assert.True(server.FirstFlightRecords.Count > 1);
        Assert.All(server.FirstFlightRecords, size => Assert.InRange(size, 1, 40));
        // Exactly one event is expected for the single connection, naming the strategy with the
        // configured 40-byte size.
        var evt = Assert.Single(engine.GetRecentEvents());
        Assert.Equal((BypassActionKind.DpiFragmented, "TLS 40B Split", ServiceGraph.StubName), (evt.Action, evt.StrategyUsed, evt.Host));
        Assert.Equal(1, engine.GetStats().DpiBypassedConnections);
    }

    [Fact]
    public async Task A_saved_rule_and_a_promoted_learned_host_are_in_the_settings()
    {
        // The server answers the fragmented ClientHello after a second, so the proxy learns that
        // the host prefers plain TLS.
        using var server = new LocalTlsServer(TimeSpan.FromSeconds(1.2));
        // No fragment size is set here, so the engine's default applies.
        await using var graph = await ServiceGraph.StartAsync(s =>
        {
            s.Bypass.CoverageMode = BypassCoverageMode.RuleListOnly;
            s.Bypass.Rules = [Rule(BypassMode.DpiFragment)];
        });
        var engine = graph.Get<IBypassEngineService>();
        Assert.True((await engine.StartAsync()).Success);
        Assert.Equal("ok", await server.ConnectThroughProxyAsync(engine.GetStats().BoundProxyPort, "ok"));

        // After the slow reply the engine has learned one host, with strategy Direct.
        var learned = Assert.Single(engine.GetLearnedHosts());
        Assert.Equal((ServiceGraph.StubName, LearnedHostStrategy.Direct), (learned.Host, learned.Strategy));
        // Promoting the learned host saves a new Direct rule for it with an Id other than "test",
        // as checked below.
        Assert.True((await engine.PromoteLearnedHostAsync(learned.Host, learned.Strategy)).Success);
        // The with-expression clears the Id and uses a mixed-case pattern with a trailing dot. The
        // saved rule gets an assigned Id and the pattern "blocked.example".
        var (saved, rule, _) = await engine.SaveRuleAsync(Rule(BypassMode.UpstreamTunnel) with { Id = "", Pattern = "Blocked.Example." });
        Assert.True(saved);

        var rules = graph.Get<GarleDex.Core.Configuration.ISettingsService>().Current.Bypass.Rules;
        Assert.Contains(rules, r => r.Pattern == ServiceGraph.StubName && r.Mode == BypassMode.Direct && r.Id != "test");
        Assert.Contains(rules, r => r.Id == rule.Id && r.Pattern == "blocked.example" && r.Mode == BypassMode.UpstreamTunnel);
        Assert.Equal(BypassMode.UpstreamTunnel, engine.ResolveModeForHost("blocked.example"));
    }

    /// <summary>
    /// A TLS echo server on loopback that records the TLS record sizes of the ClientHello it
    /// receives, then completes the handshake on the same bytes.
    /// </summary>
    private sealed class LocalTlsServer : IDisposable
    {
        /// <summary>
        /// Port 0 lets the OS choose, and Port reads the chosen port back.
        /// </summary>
        private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
        private readonly X509Certificate2 _certificate;
        private readonly Task _serve;

        public LocalTlsServer(TimeSpan replyDelay)
        {
            // A self-signed RSA certificate for StubName, valid from a day before now to a day
            // after. The client's validation callback accepts it.
            using var rsa = RSA.Create(2048);
            var request = new CertificateRequest("CN=" + ServiceGraph.StubName, rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            _certificate = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            _listener.Start();
            // Serving starts in the constructor and handles a single connection.
            _serve = ServeOnceAsync(replyDelay);
        }

        /// <summary>
        /// Body length of each TLS record received until the first handshake message is complete.
        /// </summary>
        public List<int> FirstFlightRecords { get; } = [];

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public async Task<string> ConnectThroughProxyAsync(int proxyPort, string text)
        {
            using var client = new TcpClient();
            await client.ConnectAsync(IPAddress.Loopback, proxyPort);
            var stream = client.GetStream();
            await stream.WriteAsync(Encoding.ASCII.GetBytes($"CONNECT {ServiceGraph.StubName}:{Port} HTTP/1.1\r\nHost: {ServiceGraph.StubName}:{Port}\r\n\r\n"));
            // Reads exactly 39 bytes as the proxy's CONNECT reply and checks only its status line
            // before TLS starts on the same stream.
            var reply = new byte[39];
            await stream.ReadExactlyAsync(reply);
            Assert.StartsWith("HTTP/1.1 200", Encoding.ASCII.GetString(reply));
            await using var tls = new SslStream(stream, false, (_, _, _, _) => true);
            await tls.AuthenticateAsClientAsync(ServiceGraph.StubName);
            await tls.WriteAsync(Encoding.ASCII.GetBytes(text));
            var buffer = new byte[64];
            var read = await tls.ReadAsync(buffer).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            // Awaiting the server task rethrows any failure on the server side and ensures
            // FirstFlightRecords is complete before the caller inspects it.
            await _serve.WaitAsync(TimeSpan.FromSeconds(10));
            return Encoding.ASCII.GetString(buffer, 0, read);
        }

        private async Task ServeOnceAsync(TimeSpan replyDelay)
        {
            using var client = await _listener.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var seen = new MemoryStream();
            // need starts at int.MaxValue so the first record is always read. The first record's
            // body then gives the handshake length (24 bits after the type byte) plus the 4-byte
            // handshake header. For example, a length of 0x000050 gives need = 84, and reading
            // stops once 84 body bytes have arrived across however many records.
            for (int need = int.MaxValue, got = 0; got < need;)
            {
                var header = new byte[5];
                await stream.ReadExactlyAsync(header);
                // The record length is big-endian in header bytes 3 and 4.
                var body = new byte[(header[3] << 8) | header[4]];
                await stream.ReadExactlyAsync(body);
                FirstFlightRecords.Add(body.Length);
                seen.Write(header);
                seen.Write(body);
                if (got == 0)
                    need = 4 + ((body[1] << 16) | (body[2] << 8) | body[3]);
                got += body.Length;
            }

            // With a long enough delay, the engine sees the fragmented attempt stall and learns
            // the host as Direct.
            await Task.Delay(replyDelay);
            // The first-flight bytes were already consumed from the socket, so ReplayStream feeds
            // them to SslStream before any further socket reads.
            await using var tls = new SslStream(new ReplayStream(seen.ToArray(), stream));
            await tls.AuthenticateAsServerAsync(_certificate);
            var buffer = new byte[64];
            var read = await tls.ReadAsync(buffer);
            // Echoes back what was read, which ConnectThroughProxyAsync returns.
            await tls.WriteAsync(buffer.AsMemory(0, read));
        }

        public void Dispose()
        {
            _listener.Stop();
            _certificate.Dispose();
        }
    }

    /// <summary>Gives back bytes already read off the socket before reading on.</summary>
    private sealed class ReplayStream(byte[] replay, Stream inner) : Stream
    {
        /// <summary>
        /// Index of the next unread byte in replay.
        /// </summary>
        private int _position;

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() => inner.Flush();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => inner.Write(buffer, offset, count);
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => inner.WriteAsync(buffer, cancellationToken);
        /// <summary>
        /// The synchronous Read blocks on the async path, so both paths share the replay logic.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => ReadAsync(buffer.AsMemory(offset, count)).AsTask().GetAwaiter().GetResult();

        public override ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken cancellationToken = default)
        {
            // Once the replay is used up, reads go to the socket. A single read never mixes
            // replayed and socket bytes.
            if (_position >= replay.Length)
                return inner.ReadAsync(buffer, cancellationToken);
            var count = Math.Min(buffer.Length, replay.Length - _position);
            replay.AsSpan(_position, count).CopyTo(buffer.Span);
            _position += count;
            return ValueTask.FromResult(count);
        }
    }
}
