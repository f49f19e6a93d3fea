/*
 * Sorts a proposed block target into three outcomes: refused (IsValid false), allowed with a
 * confirmation warning, or allowed plainly. Evaluate parses the text with CidrNetwork.TryParse,
 * then refuses overlaps with loopback or unspecified space. Next it refuses overlaps with each
 * entry of an optional ProtectedIpContext. Last, it flags wide prefixes and overlaps with a
 * provider table that is built once when the class initializes. The test throughout is overlap in
 * either direction, not containment, so a broad target that merely includes a protected address is
 * still refused.
 */
using System.Net.Sockets;

namespace GarleDex.Core.Security;

/// <summary>
/// Guards against blocking essential, local, or major infrastructure CIDR ranges.
/// </summary>
public static class IpBlockerGuard
{
    /// <summary>
    /// Built once, in table order; the first overlapping entry gives the provider name used in
    /// warnings.
    /// </summary>
    private static readonly (CidrNetwork Network, string ProviderName)[] MajorInfrastructureRanges = InitializeMajorRanges();

    /// <summary>
    /// Determines whether a target range is blockable, allowed with warning, or protected (blocked).
    /// </summary>
    public static IpBlockValidationResult Evaluate(string? rawTarget, ProtectedIpContext? context)
    {
        // The parser's error text is passed through unchanged as Message, with ErrorCode
        // "InvalidTarget".
        if (!CidrNetwork.TryParse(rawTarget, out var target, out var error))
        {
            return new IpBlockValidationResult(
                IsValid: false,
                IsProtectedViolation: false,
                RequiresConfirmation: false,
                NormalizedNetwork: null,
                ErrorCode: "InvalidTarget",
                Message: error);
        }

        // 1. Protected Thresholds & Hardcoded Essential Range Checks
        var loopbackV4 = CidrNetwork.TryParse("127.0.0.0/8", out var lb4, out _);
        // Each flag guards its overlap test below, so a literal that fails to parse disables only
        // that check and is never compared as a default network.
        var loopbackV6 = CidrNetwork.TryParse("::1/128", out var lb6, out _);
        var unspecV4 = CidrNetwork.TryParse("0.0.0.0/8", out var unspec4, out _);
        var unspecV6 = CidrNetwork.TryParse("::/128", out var unspec6, out _);

        if ((loopbackV4 && target.Overlaps(lb4)) ||
            (loopbackV6 && target.Overlaps(lb6)) ||
            (unspecV4 && target.Overlaps(unspec4)) ||
            (unspecV6 && target.Overlaps(unspec6)))
        {
            return new IpBlockValidationResult(
                IsValid: false,
                IsProtectedViolation: true,
                RequiresConfirmation: false,
                NormalizedNetwork: target,
                ErrorCode: "Loopback",
                Message: "Protected target cannot be blocked: overlaps Loopback or Unspecified address space.");
        }

        // 2. Dynamic Protected IP Context Check
        if (context is not null)
        {
            // Entries are scanned in list order, and the first overlap decides ErrorCode and
            // Message, so the order in which ProtectedIpContext.Build added entries sets the
            // reported reason.
            foreach (var entry in context.Entries)
            {
                if (target.Overlaps(entry.Network))
                {
                    return new IpBlockValidationResult(
                        IsValid: false,
                        IsProtectedViolation: true,
                        RequiresConfirmation: false,
                        NormalizedNetwork: target,
                        ErrorCode: entry.ReasonCode,
                        Message: $"Protected target cannot be blocked: overlaps {entry.Detail}.");
                }
            }
        }

        // 3. Confirmation Warning Categories
        var isWideCidr = target.AddressFamily == AddressFamily.InterNetwork && target.PrefixLength < 20 ||
                         target.AddressFamily == AddressFamily.InterNetworkV6 && target.PrefixLength < 48;

        string? cloudProvider = null;
        // Only the first overlapping provider is kept; later matches are not reported.
        foreach (var (infra, providerName) in MajorInfrastructureRanges)
        {
            if (target.Overlaps(infra))
            {
                cloudProvider = providerName;
                break;
            }
        }

        // Wide means an IPv4 prefix below 20 or an IPv6 prefix below 48. For example, an IPv4 /19
        // (8192 addresses) is wide and a /20 is not.
        if (isWideCidr || cloudProvider is not null)
        {
            // Three codes cover the combinations: both conditions, wide only, or provider overlap
            // only.
            var confirmationReason = isWideCidr && cloudProvider != null ? "WideCidrAndMajorCdn" :
                                     isWideCidr ? "WideCidr" : "MajorCdnOrCloud";

            var msg = isWideCidr && cloudProvider is not null
                ? $"'{target.CanonicalText}' is a wide subnet (/{target.PrefixLength}) overlapping major cloud/CDN infrastructure ({cloudProvider}). Blocking it may interrupt many unrelated services."
                : isWideCidr
                    ? $"'{target.CanonicalText}' is a wide CIDR range (/{target.PrefixLength}) and may block thousands of unrelated hosts."
                    : $"'{target.CanonicalText}' belongs to shared {cloudProvider} cloud/CDN infrastructure. Other websites or services sharing this IP range may stop working.";

            // The target remains valid but RequiresConfirmation is set; the explanation travels in
            // WarningCode and WarningMessage while Message stays null.
            return new IpBlockValidationResult(
                IsValid: true,
                IsProtectedViolation: false,
                RequiresConfirmation: true,
                NormalizedNetwork: target,
                ErrorCode: null,
                Message: null,
                WarningCode: confirmationReason,
                WarningMessage: msg);
        }

        // Reached only by a parsed target that overlaps nothing protected, is not wide, and
        // touches no listed provider.
        return new IpBlockValidationResult(
            IsValid: true,
            IsProtectedViolation: false,
            RequiresConfirmation: false,
            NormalizedNetwork: target,
            ErrorCode: null,
            Message: null);
    }

    /// <summary>
    /// Parses the literal table; any row that fails TryParse is dropped, and the remaining rows
    /// keep their order.
    /// </summary>
    private static (CidrNetwork Network, string ProviderName)[] InitializeMajorRanges()
    {
        var rawRanges = new[]
        {
            // Cloudflare
            ("1.1.1.0/24", "Cloudflare"),
            ("1.0.0.0/24", "Cloudflare"),
            ("104.16.0.0/12", "Cloudflare CDN"),
            ("172.64.0.0/13", "Cloudflare CDN"),
            // Google Public DNS & Services
            ("8.8.8.0/24", "Google Public DNS"),
            ("8.8.4.0/24", "Google Public DNS"),
            ("142.250.0.0/15", "Google / YouTube"),
            ("172.217.0.0/16", "Google / YouTube"),
            // Quad9
            ("9.9.9.0/24", "Quad9 DNS"),
            // Microsoft Azure
            ("13.64.0.0/11", "Microsoft Azure"),
            ("20.0.0.0/11", "Microsoft Azure"),
            ("52.96.0.0/12", "Microsoft 365 / Azure"),
            // Amazon AWS
            ("3.0.0.0/9", "Amazon AWS"),
            ("52.0.0.0/11", "Amazon AWS"),
            ("54.0.0.0/10", "Amazon AWS"),
            // Fastly & Akamai
            ("151.101.0.0/16", "Fastly CDN"),
            ("23.0.0.0/12", "Akamai CDN"),
            ("104.64.0.0/10", "Akamai CDN")
        };

        var parsed = new List<(CidrNetwork Network, string ProviderName)>(rawRanges.Length);
        foreach (var (cidr, provider) in rawRanges)
        {
            if (CidrNetwork.TryParse(cidr, out var network, out _))
            {
                parsed.Add((network, provider));
            }
        }
        // The collection expression copies the list into the array stored in the static field.
        return [.. parsed];
    }
}
