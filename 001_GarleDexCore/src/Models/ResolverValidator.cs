/*
 * Checks a DNS resolver endpoint and reports the first problem it finds as a result carrying a
 * localization-style key and an English message. Validate runs field checks in a fixed order and
 * returns on the first failure. Only after all fields pass does it check the endpoint string by
 * protocol. DNSCrypt endpoints are handed to TryValidateDnsCryptStamp, which can also be called on
 * its own. The two private helpers do the address-family checks.
 */
using System.Net;
using System.Net.Sockets;

namespace GarleDex.Core.Models;

/// <summary>
/// Centralized validation for DNS resolver endpoints and DNSCrypt stamps.
/// </summary>
public static class ResolverValidator
{
    /// <summary>Validates a DNS resolver endpoint configuration.</summary>
    public static ResolverValidationResult Validate(DnsResolverEndpoint resolver)
    {
        // A null resolver throws instead of producing a failed result.
        ArgumentNullException.ThrowIfNull(resolver);

        // Only the first failure is reported, so a resolver with a blank name and a bad port gets
        // just the name error.
        if (string.IsNullOrWhiteSpace(resolver.Name))
            return new ResolverValidationResult(false, "Resolvers_Err_NameRequired", "Resolver name is required.");

        if (string.IsNullOrWhiteSpace(resolver.Provider))
            return new ResolverValidationResult(false, "Resolvers_Err_ProviderRequired", "Provider name is required.");

        if (resolver.Port < 1 || resolver.Port > 65535)
            return new ResolverValidationResult(false, "Resolvers_Err_InvalidPort", "Port must be between 1 and 65535.");

        // The primary IPv4 address is mandatory because a null or blank value fails IsValidIpv4.
        // The secondary IPv4 and primary IPv6 addresses are checked only when they are non-blank.
        if (!IsValidIpv4(resolver.PrimaryIp))
            return new ResolverValidationResult(false, "Resolvers_Err_InvalidIpv4", "Primary IPv4 address is not a valid IPv4 address.");

        if (!string.IsNullOrWhiteSpace(resolver.SecondaryIp) && !IsValidIpv4(resolver.SecondaryIp))
            return new ResolverValidationResult(false, "Resolvers_Err_InvalidSecondaryIpv4", "Secondary IPv4 address is not valid.");

        if (!string.IsNullOrWhiteSpace(resolver.PrimaryIpv6) && !IsValidIpv6(resolver.PrimaryIpv6))
            return new ResolverValidationResult(false, "Resolvers_Err_InvalidIpv6", "Primary IPv6 address is not a valid IPv6 address.");

        // The endpoint is trimmed once here, and every protocol branch tests the trimmed value.
        var endpoint = resolver.Endpoint?.Trim() ?? string.Empty;
        if (string.IsNullOrEmpty(endpoint))
            return new ResolverValidationResult(false, "Resolvers_Err_EndpointRequired", "Endpoint is required.");

        // The switch has no default branch, so a protocol value not listed passes once the
        // endpoint is non-empty.
        switch (resolver.Protocol)
        {
            case DnsProtocol.DnsOverHttps:
                if (!Uri.TryCreate(endpoint, UriKind.Absolute, out var dohUri) ||
                    !string.Equals(dohUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase) ||
                    string.IsNullOrWhiteSpace(dohUri.Host))
                {
                    return new ResolverValidationResult(false, "Resolvers_Err_InvalidDohUri", "DoH endpoint must be a valid https:// URL.");
                }
                break;

            // A DoT endpoint must not contain "://". It passes only if Uri.CheckHostName
            // classifies it as a DNS name, an IPv4 literal or an IPv6 literal.
            case DnsProtocol.DnsOverTls:
                // Hostname validation
                if (endpoint.Contains("://", StringComparison.Ordinal) || Uri.CheckHostName(endpoint) is not (UriHostNameType.Dns or UriHostNameType.IPv4 or UriHostNameType.IPv6))
                    return new ResolverValidationResult(false, "Resolvers_Err_InvalidDotHost", "DoT endpoint must be a valid TLS hostname.");
                break;

            case DnsProtocol.DnsCrypt:
                if (!TryValidateDnsCryptStamp(endpoint, out var stampErrorMessage))
                    return new ResolverValidationResult(false, "Resolvers_Err_InvalidStamp", stampErrorMessage);
                break;

            case DnsProtocol.UdpTcp:
                // This accepts either address family, unlike PrimaryIp, which must be IPv4.
                if (!IPAddress.TryParse(endpoint, out _))
                    return new ResolverValidationResult(false, "Resolvers_Err_InvalidUdpIp", "UDP/TCP endpoint must be a valid IP address.");
                break;
        }

        return new ResolverValidationResult(true);
    }

    /// <summary>Validates DNSCrypt stamp Base64URL length and protocol header.</summary>
    public static bool TryValidateDnsCryptStamp(string stamp, out string? errorMessage)
    {
        if (string.IsNullOrWhiteSpace(stamp) || !stamp.StartsWith("sdns://", StringComparison.OrdinalIgnoreCase))
        {
            errorMessage = "DNSCrypt endpoint must start with sdns://.";
            return false;
        }

        // The payload after the prefix is trimmed and must be at least 12 characters before any
        // decoding is tried.
        var encoded = stamp["sdns://".Length..].Trim();
        if (encoded.Length < 12)
        {
            errorMessage = "DNSCrypt stamp payload is too short.";
            return false;
        }

        // Verify Base64URL length (Should not be 1 mod 4)
        var base64 = encoded.Replace('-', '+').Replace('_', '/');
        // Base64URL omits padding. For example, 14 characters leave a remainder of 2, so "==" is
        // added to reach 16. A remainder of 1, as with 13 characters, can never be valid Base64.
        var padding = base64.Length % 4;
        if (padding == 2)
        {
            base64 += "==";
        }
        else if (padding == 3)
        {
            base64 += "=";
        }
        else if (padding == 1)
        {
            errorMessage = "DNSCrypt stamp has invalid Base64URL length.";
            return false;
        }

        // Decode and validate protocol byte
        try
        {
            // Characters that are invalid after the URL-safe mapping cause a FormatException,
            // which is caught below.
            var bytes = Convert.FromBase64String(base64);
            if (bytes.Length < 9)
            {
                errorMessage = "Decoded DNSCrypt stamp is truncated.";
                return false;
            }

            var protocol = bytes[0];
            // Only the first decoded byte is checked against this fixed set, and the rest of the
            // payload is not parsed.
            if (protocol is 0x01 or 0x02 or 0x03 or 0x05 or 0x81)
            {
                errorMessage = null;
                return true;
            }

            errorMessage = $"Unsupported DNS stamp protocol byte 0x{protocol:X2}.";
            return false;
        }
        catch (FormatException)
        {
            errorMessage = "DNSCrypt stamp contains invalid Base64URL characters.";
            return false;
        }
    }

    /// <summary>
    /// The text is trimmed before parsing, and the parsed address must be in the InterNetwork
    /// family, so "::1" returns false.
    /// </summary>
    private static bool IsValidIpv4(string? text)
        => !string.IsNullOrWhiteSpace(text)
           && IPAddress.TryParse(text.Trim(), out var address)
           && address.AddressFamily == AddressFamily.InterNetwork;

    private static bool IsValidIpv6(string? text)
        => !string.IsNullOrWhiteSpace(text)
           && IPAddress.TryParse(text.Trim(), out var address)
           && address.AddressFamily == AddressFamily.InterNetworkV6;
}
