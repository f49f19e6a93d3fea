/*
 * Checks CIDR parsing and matching, the IP and app blocker guards' refusals and warnings, and the
 * IPv6 complement built around excluded networks.
 */
using System.Net;
using GarleDex.Core.Security;

namespace GarleDex.Tests.Core;

public class SecurityTests
{
    [Theory]
    [InlineData("10.1.2.3/8", "10.0.0.0/8", "10.255.0.1", "11.0.0.1")]
    [InlineData("2001:db8::1/32", "2001:db8::/32", "2001:db8:ffff::1", "2001:db9::1")]
    [InlineData(" 192.0.2.7 ", "192.0.2.7", "192.0.2.7", "192.0.2.8")]
    public void Cidr_parses_masks_and_contains(string text, string canonical, string inside, string outside)
    {
        Assert.True(CidrNetwork.TryParse(text, out var network, out var error));
        Assert.Null(error);
        Assert.Equal(canonical, network.CanonicalText);
        Assert.True(network.Contains(IPAddress.Parse(inside)));
        Assert.False(network.Contains(IPAddress.Parse(outside)));
    }

    /// <summary>
    /// Covers empty text, a non-address, prefixes above 32 and 128, and a negative prefix; each
    /// must fail with a non-empty reason.
    /// </summary>
    [Theory]
    [InlineData("")]
    [InlineData("not-an-ip")]
    [InlineData("10.0.0.0/33")]
    [InlineData("::1/129")]
    [InlineData("10.0.0.0/-1")]
    public void Cidr_rejects_bad_input_with_a_reason(string text)
    {
        Assert.False(CidrNetwork.TryParse(text, out _, out var error));
        Assert.False(string.IsNullOrWhiteSpace(error));
    }

    [Fact]
    public void Ip_blocker_refuses_protected_and_warns_on_wide_ranges()
    {
        var loopback = IpBlockerGuard.Evaluate("127.0.0.1", null);
        Assert.False(loopback.IsValid);
        Assert.True(loopback.IsProtectedViolation);

        // A /24 is accepted but needs confirmation, while the single address checked below does
        // not.
        var wide = IpBlockerGuard.Evaluate("1.1.1.0/24", null);
        Assert.True(wide.IsValid);
        Assert.True(wide.RequiresConfirmation);

        // Unparsable text is invalid without being reported as a protected-address violation.
        var invalid = IpBlockerGuard.Evaluate("nonsense", null);
        Assert.False(invalid.IsValid);
        Assert.False(invalid.IsProtectedViolation);

        Assert.False(IpBlockerGuard.Evaluate("203.0.113.9", null).RequiresConfirmation);
    }

    [Fact]
    public void App_blocker_refuses_protected_system_executables()
    {
        // Both paths are in the same temp folder, so the refusal rests on the svchost.exe name
        // rather than the location.
        var result = AppBlockerGuard.Evaluate(Path.Combine(Path.GetTempPath(), "svchost.exe"));
        Assert.True(AppBlockerGuard.Evaluate(Path.Combine(Path.GetTempPath(), "game.exe")).IsValid);
        Assert.False(result.IsValid);
        Assert.True(result.IsProtectedSystemApp);
    }

    [Fact]
    public void Ipv6_complement_leaves_out_excluded_networks()
    {
        CidrNetwork.TryParse("2001:db8::/32", out var excluded, out _);
        // The exclusion is given with host bits set and still cuts 2001:db8::/32 out of the span
        // 2000:: to 3fff:ffff:…, leaving one range below it and one above it.
        var text = IpRangeComplement.BuildDnsLeakBlockRangesV6(["2001:db8::1/32"]);
        Assert.Equal("2000::-2001:db7:ffff:ffff:ffff:ffff:ffff:ffff,2001:db9::-3fff:ffff:ffff:ffff:ffff:ffff:ffff:ffff", text);
        Assert.True(excluded.Contains(IPAddress.Parse("2001:db8::5")));
    }
}
