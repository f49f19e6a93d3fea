/*
 * Exercises resolver validation, the auto operation-mode evaluator and its cooldown, semantic
 * version comparison, IPC length framing, and bug report Markdown with its privacy rules.
 */
using GarleDex.Core.Configuration;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;
using GarleDex.Core.Services;

namespace GarleDex.Tests.Core;

public class ServicesTests
{
    /// <summary>
    /// Only protocol, endpoint and primary IP vary between cases; the other fields are fixed
    /// filler.
    /// </summary>
    private static DnsResolverEndpoint Resolver(DnsProtocol protocol, string endpoint, string ip = "127.0.0.1") => new()
    {
        Id = "t", Name = "Test", Provider = "Local", Protocol = protocol, Endpoint = endpoint, PrimaryIp = ip
    };

    [Fact]
    public void Resolver_validator_accepts_good_and_names_the_fault_of_bad()
    {
        // An http DoH URI fails with a key, and a UdpTcp resolver with an IPv6 primary IP fails
        // with the IPv4 key; the localization test scans this validator for such keys.
        Assert.True(ResolverValidator.Validate(Resolver(DnsProtocol.DnsOverHttps, "https://localhost/dns-query")).IsValid);
        Assert.Equal("Resolvers_Err_InvalidDohUri", ResolverValidator.Validate(Resolver(DnsProtocol.DnsOverHttps, "http://localhost/dns-query")).ErrorKey);
        Assert.Equal("Resolvers_Err_InvalidIpv4", ResolverValidator.Validate(Resolver(DnsProtocol.UdpTcp, "127.0.0.1", "::1")).ErrorKey);
    }

    [Fact]
    public void Operation_mode_evaluator_escalates_at_once_and_holds_for_the_cooldown()
    {
        // The evaluator keeps state between calls, so the timestamps below form one timeline:
        // Gaming at 0 s, still Gaming at 5 s inside the 20 s cooldown, Balanced at 25 s, and a new
        // reason at 30 s.
        var evaluator = new OperationModeEvaluator();
        var rules = new AutoModeRulesSettings { CooldownSeconds = 20 };
        var now = DateTimeOffset.UtcNow;

        var game = evaluator.Evaluate(new AutoModeSignals(false, "CS2.exe", true, 0, false), rules, now);
        Assert.Equal(AppOperationMode.Gaming, game.EffectiveMode);
        Assert.Equal(AutoModeReason.KnownGameProcessDetected, game.Reason);
        Assert.True(game.Changed);

        var quiet = new AutoModeSignals(false, "notepad", false, 0, false);
        Assert.Equal(AppOperationMode.Gaming, evaluator.Evaluate(quiet, rules, now.AddSeconds(5)).EffectiveMode);
        var after = evaluator.Evaluate(quiet, rules, now.AddSeconds(25));
        Assert.Equal(AppOperationMode.Balanced, after.EffectiveMode);
        Assert.True(after.Changed);

        // Only the fourth signal changes, 100 instead of 0, and that alone produces the
        // blocked-query spike reason.
        var spike = evaluator.Evaluate(new AutoModeSignals(false, null, false, 100, false), rules, now.AddSeconds(30));
        Assert.Equal(AutoModeReason.HighBlockedQuerySpike, spike.Reason);
    }

    /// <summary>
    /// The rows show that a leading v is accepted, a release beats its own prerelease, alpha is
    /// older than alpha.1, and build metadata after + is ignored, so equal versions are not newer.
    /// </summary>
    [Theory]
    [InlineData("v1.2.0", "1.1.9", true)]
    [InlineData("1.0.0", "1.0.0-beta", true)]
    [InlineData("1.0.0-alpha", "1.0.0-alpha.1", false)]
    [InlineData("0.3.1+abc", "0.3.1", false)]
    public void Version_comparer_follows_semver(string candidate, string current, bool newer) =>
        Assert.Equal(newer, AppVersionComparer.IsNewer(candidate, current));

    [Fact]
    public async Task Ipc_framing_round_trips_and_refuses_oversized_frames()
    {
        using var stream = new MemoryStream();
        await IpcFraming.WriteMessageAsync(stream, new IpcRequest(IpcRequestKind.SetBypassEnabled, BoolValue: true, StringValue: "x"));
        stream.Position = 0;
        var read = await IpcFraming.ReadMessageAsync<IpcRequest>(stream);
        Assert.Equal(new IpcRequest(IpcRequestKind.SetBypassEnabled, true, "x"), read);

        stream.Position = 0;
        // Rereading the same frame with a limit of 8 must throw because the serialized request is
        // larger; an empty stream reads as null rather than an error.
        await Assert.ThrowsAnyAsync<InvalidDataException>(() => IpcFraming.ReadMessageAsync<IpcRequest>(stream, 8));
        Assert.Null(await IpcFraming.ReadMessageAsync<IpcRequest>(new MemoryStream()));
    }

    [Fact]
    public void Bug_report_markdown_includes_environment_only_when_opted_in_and_hides_user_names()
    {
        var diagnostics = new BugDiagnosticsSnapshot("1.0", "Windows 11", "Running", "cloudflare-doh", "Stopped", "AllWebsitesSmart", "Ethernet",
            [@"error at C:\Users\Ann\app.log"]);
        // The fourth draft argument opts into the environment section; log lines have the user
        // folder replaced with <user>, and attachments appear by file name only.
        var withDiagnostics = BugReportBuilder.BuildMarkdown(
            new BugReportDraft(BugReportCategory.DnsEngine, "Title", "Steps", true, ["/home/ann/shot.png"]), diagnostics);
        Assert.Contains("### Environment", withDiagnostics);
        Assert.Contains(@"C:\Users\<user>\app.log", withDiagnostics);
        Assert.Contains("`shot.png`", withDiagnostics);
        Assert.DoesNotContain("Ann", withDiagnostics);

        var without = BugReportBuilder.BuildMarkdown(new BugReportDraft(BugReportCategory.DnsEngine, "Title", "", false), diagnostics);
        Assert.DoesNotContain("### Environment", without);
    }
}
