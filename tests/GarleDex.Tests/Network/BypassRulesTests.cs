/*
 * Unit tests, with no network involved, for BypassRuleMatcher's decision order, its host-and-port
 * parsing, TlsClientHelloFragmenter and PacScriptGenerator. Settings always builds RuleListOnly
 * settings that exclude corp.example, so unmatched hosts go Direct unless a rule or hint says
 * otherwise. ClientHello builds a hand-made TLS record, giving the fragmenter tests known byte
 * offsets.
 */
using System.Buffers.Binary;
using System.Text;
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;
using GarleDex.Network.Bypass;

namespace GarleDex.Tests.Network;

public class BypassRulesTests
{
    private static BypassSettings Settings(params BypassRule[] rules) => new()
    {
        CoverageMode = BypassCoverageMode.RuleListOnly,
        Rules = [.. rules],
        DirectExclusionDomains = ["corp.example"],
    };

    /// <summary>
    /// Uses the pattern as the Id and Name, and matches by domain suffix unless told otherwise.
    /// </summary>
    private static BypassRule Rule(string pattern, BypassMode mode, RoutingMatchKind kind = RoutingMatchKind.DomainSuffix) =>
        new() { Id = pattern, Name = pattern, Pattern = pattern, MatchKind = kind, Mode = mode };

    [Fact]
    public void Matcher_sends_local_and_excluded_hosts_direct_then_applies_rules_then_learned_hints()
    {
        var matcher = new BypassRuleMatcher();
        // Even a wildcard rule covering every host must not touch loopback, private or link-local
        // addresses, .local names or the excluded domain.
        var settings = Settings(Rule("*", BypassMode.DpiFragment, RoutingMatchKind.Wildcard));
        foreach (var host in new[] { "localhost", "127.0.0.1", "192.168.1.5", "172.20.0.1", "[fe80::1]", "nas.local", "corp.example" })
            Assert.Equal(BypassMode.Direct, matcher.Evaluate(host, settings));

        settings = Settings(Rule("blocked.example", BypassMode.DpiFragment));
        // Suffix matching ignores case and a trailing dot.
        Assert.Equal(BypassMode.DpiFragment, matcher.Evaluate("WWW.Blocked.Example.", settings));
        Assert.Equal(BypassMode.Direct, matcher.Evaluate("other.example", settings));

        // A learned escalation hint turns a host with no rule into DpiFragment, and the decision
        // reports the hint's strategy.
        matcher.RecordLearnedHost("other.example", LearnedHostStrategy.EscalatedDpi16B, "test");
        Assert.Equal((BypassMode.DpiFragment, LearnedHostStrategy.EscalatedDpi16B), matcher.EvaluateDecision("other.example", settings));
        // A tunnel hint needs a working upstream; without one the host falls through to coverage.
        matcher.RecordAutoFallbackHint("other.example");
        Assert.Equal(BypassMode.Direct, matcher.Evaluate("other.example", settings));
        // With a SOCKS5 upstream enabled, the tunnel hint now applies.
        settings.Upstream = new UpstreamTunnelSettings { Enabled = true, Kind = UpstreamTunnelKind.Socks5 };
        Assert.Equal(BypassMode.UpstreamTunnel, matcher.Evaluate("other.example", settings));
        // Turning off self-healing makes the matcher ignore both hints, leaving the coverage
        // default.
        settings.EnableSmartSelfHealing = false;
        Assert.Equal(BypassMode.Direct, matcher.Evaluate("other.example", settings));
    }

    [Fact]
    public void Host_and_port_parser_keeps_a_port_written_in_a_url_even_when_it_is_the_scheme_default()
    {
        // A port written in the URL is kept and flagged, even the scheme default 80. Without one,
        // the result is 443 and the flag is false.
        Assert.Equal(("example.com", 80, true), BypassRuleMatcher.ParseHostAndPort("http://Example.com:80/path"));
        Assert.Equal(("example.com", 443, false), BypassRuleMatcher.ParseHostAndPort("http://example.com/path"));
    }

    [Fact]
    public void Fragmenter_cuts_the_client_hello_inside_the_sni_name()
    {
        var hello = ClientHello("blocked.example");
        // start and length locate the host name in the whole record, 5-byte header included.
        Assert.True(TlsClientHelloFragmenter.TryFindSniHostSpan(hello, out var start, out var length));
        Assert.Equal("blocked.example", Encoding.ASCII.GetString(hello, start, length));

        // The midpoint split gives two records whose bodies join back into the original body, each
        // with a header length matching its body. For "blocked.example" (15 bytes), the first
        // record ends after start + 7 bytes, just after "blocked".
        var records = TlsClientHelloFragmenter.BuildFragmentedTlsRecords(hello, TlsFragmentationStrategy.SniMidpointSplit, 40);
        Assert.Equal(2, records.Count);
        Assert.Equal(hello[5..], records.SelectMany(r => r[5..]).ToArray());
        Assert.All(records, r => Assert.Equal(r.Length - 5, BinaryPrimitives.ReadUInt16BigEndian(r.AsSpan(3))));
        Assert.Equal(start + length / 2, records[0].Length);

        // Chunk splitting limits every body to 1 to 16 bytes, and one chunk still ends exactly at
        // the SNI midpoint, after "blocked".
        var chunks = TlsClientHelloFragmenter.BuildFragmentedTlsRecords(hello, TlsFragmentationStrategy.RecordChunkSplit, 16);
        Assert.All(chunks, r => Assert.InRange(r.Length - 5, 1, 16));
        Assert.Contains(chunks, r => Encoding.ASCII.GetString(r).EndsWith("blocked", StringComparison.Ordinal));
    }

    [Fact]
    public void Pac_script_names_the_proxy_port_and_lists_rules_and_exclusions()
    {
        var settings = Settings(Rule("blocked.example", BypassMode.DpiFragment), Rule("bank.example", BypassMode.Direct, RoutingMatchKind.Exact));
        var pac = PacScriptGenerator.Generate(settings, 12345);
        Assert.Contains("var proxy = 'PROXY 127.0.0.1:12345; DIRECT';", pac);
        // Suffix entries match the exact name or any subdomain via dnsDomainIs with a leading dot,
        // while the Exact rule only tests equality.
        Assert.Contains("if (h === 'corp.example' || dnsDomainIs(h, '.corp.example')) return 'DIRECT';", pac);
        Assert.Contains("if (h === 'bank.example') return 'DIRECT';", pac);
        Assert.Contains("if (h === 'blocked.example' || dnsDomainIs(h, '.blocked.example')) return proxy;", pac);
        // Under RuleListOnly, hosts matching nothing go DIRECT.
        Assert.EndsWith("  return 'DIRECT';\n}\n", pac.ReplaceLineEndings("\n"));

        settings.CoverageMode = BypassCoverageMode.AllWebsitesSmart;
        // AllWebsitesSmart sends unmatched hosts to the proxy instead.
        Assert.EndsWith("  return proxy;\n}\n", PacScriptGenerator.Generate(settings, 0).ReplaceLineEndings("\n"));
        // Passing port 0 makes the script name port 10808.
        Assert.Contains("PROXY 127.0.0.1:10808;", PacScriptGenerator.Generate(settings, 0));
    }

    /// <summary>A minimal TLS 1.2 ClientHello record carrying only the server_name extension.</summary>
    internal static byte[] ClientHello(string host)
    {
        var name = Encoding.ASCII.GetBytes(host);
        // server_name extension: type 0, extension length (name + 5), list length (name + 3), name
        // type 0, name length, then the name.
        var sni = new List<byte> { 0, 0 };
        sni.AddRange(U16(name.Length + 5));
        sni.AddRange(U16(name.Length + 3));
        sni.Add(0);
        sni.AddRange(U16(name.Length));
        sni.AddRange(name);
        // Version 3,3, a 32-byte zero random and an empty session id, then one cipher suite
        // (0x1301) and one null compression method.
        var body = new List<byte> { 3, 3 };
        body.AddRange(new byte[32]);
        body.Add(0);
        body.AddRange(U16(2));
        body.AddRange(new byte[] { 0x13, 0x01 });
        body.AddRange(new byte[] { 1, 0 });
        body.AddRange(U16(sni.Count));
        body.AddRange(sni);
        // Handshake type 1 with a 24-bit length built from a zero byte plus U16, so the body must
        // stay under 65536 bytes.
        var handshake = new List<byte> { 1, 0 };
        handshake.AddRange(U16(body.Count));
        handshake.AddRange(body);
        // Record type 0x16 (handshake), version 3,1, then the 16-bit record length.
        var record = new List<byte> { 0x16, 3, 1 };
        record.AddRange(U16(handshake.Count));
        record.AddRange(handshake);
        return [.. record];
    }

    /// <summary>
    /// Big-endian 16-bit value: only the low 16 bits of value are kept.
    /// </summary>
    private static byte[] U16(int value) => [(byte)(value >> 8), (byte)value];
}
