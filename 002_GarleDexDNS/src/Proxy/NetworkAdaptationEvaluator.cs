/*
 * Supplies two independent network checks. DetectActiveVpnAdapter scans a network snapshot for an
 * up adapter that has an address and passes IsVpnAdapter, which tests the adapter's name and
 * description against marker substrings plus a TUN/PPP rule. CheckCaptivePortalAsync fetches a
 * fixed connectivity-test URL and classifies the result with IsCaptivePortalHttpResponse. When the
 * probe cannot complete, it reports no captive portal instead of throwing.
 */
using System.Net;
using System.Text.RegularExpressions;
using GarleDex.Core.Models;

namespace GarleDex.DNS.Proxy;

/// <summary>Transport-layer assists: VPN adapter detection and captive portal probe.</summary>
public static class NetworkAdaptationEvaluator
{
    /// <summary>
    /// The probe depends on seeing redirects, so the client created internally disables automatic
    /// redirects. A client passed in by the caller is used with its own settings.
    /// </summary>
    public const string CaptivePortalProbeUrl = "http://www.msftconnecttest.com/connecttest.txt";

    public const string ExpectedConnectTestBody = "Microsoft Connect Test";

    /// <summary>
    /// Matched case-insensitively as substrings anywhere, so the generic "VPN" entry also catches a
    /// description such as "Corporate VPN Client".
    /// </summary>
    private static readonly string[] VpnMarkers =
    [
        "WireGuard",
        "CloudflareWARP",
        "Wintun",
        "OpenVPN",
        "TAP-Windows",
        "Tailscale",
        "ZeroTier",
        "AnyConnect",
        "Fortinet",
        "NordLynx",
        "ProtonVPN",
        "Mullvad",
        "Surfshark",
        "ExpressVPN",
        "WARP",
        "VPN"
    ];

    /// <summary>
    /// Returns the first qualifying adapter in snapshot order; null when the snapshot is null or
    /// nothing matches.
    /// </summary>
    public static NetworkAdapterInfo? DetectActiveVpnAdapter(NetworkSnapshot? snapshot)
    {
        if (snapshot is null)
            return null;

        foreach (var adapter in snapshot.Adapters)
        {
            if (!adapter.IsUp)
                continue;
            if (adapter.IPv4Addresses.Count == 0 && adapter.IPv6Addresses.Count == 0)
                continue;
            if (IsVpnAdapter(adapter))
                return adapter;
        }

        return null;
    }

    public static bool IsVpnAdapter(NetworkAdapterInfo adapter)
    {
        ArgumentNullException.ThrowIfNull(adapter);

        // Name and description are joined with a space so a marker can match in either field.
        var hay = $"{adapter.Name} {adapter.Description}";
        foreach (var marker in VpnMarkers)
        {
            if (hay.Contains(marker, StringComparison.OrdinalIgnoreCase))
                return true;
        }

        // Generic TUN or PPP names count only on VirtualPrivate adapters, and never for Hyper-V,
        // VirtualBox or VMware adapters.
        if (adapter.Kind == AdapterKind.VirtualPrivate &&
            (Regex.IsMatch(hay, "TUN(?![a-z])", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant) ||
             hay.Contains("PPP", StringComparison.OrdinalIgnoreCase)) &&
            !hay.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase) &&
            !hay.Contains("VirtualBox", StringComparison.OrdinalIgnoreCase) &&
            !hay.Contains("VMware", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any 3xx counts as a portal. A 200 counts as a portal unless the trimmed body equals the
    /// expected text exactly, so a login page or a null body returns true. Every other status, such
    /// as 404 or 500, returns false.
    /// </summary>
    public static bool IsCaptivePortalHttpResponse(HttpStatusCode statusCode, string? body)
    {
        var code = (int)statusCode;
        if (code is >= 300 and < 400)
            return true;

        if (statusCode == HttpStatusCode.OK)
            return !string.Equals(body?.Trim(), ExpectedConnectTestBody, StringComparison.Ordinal);

        return false;
    }

    public static async Task<bool> CheckCaptivePortalAsync(
        HttpClient? httpClient = null,
        CancellationToken cancellationToken = default)
    {
        HttpClientHandler? ownedHandler = null;
        HttpClient? ownedClient = null;
        try
        {
            // A caller's client is never disposed here; only the client and handler created
            // internally are disposed in finally.
            var client = httpClient;
            if (client is null)
            {
                ownedHandler = new HttpClientHandler { AllowAutoRedirect = false };
                ownedClient = new HttpClient(ownedHandler) { Timeout = TimeSpan.FromMilliseconds(2500) };
                client = ownedClient;
            }

            using var cts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            // A 2.5-second cap applies even to a caller's client with a longer timeout. Cancelling
            // the caller's token also stops the probe.
            cts.CancelAfter(TimeSpan.FromMilliseconds(2500));

            using var response = await client.GetAsync(
                    CaptivePortalProbeUrl,
                    HttpCompletionOption.ResponseContentRead,
                    cts.Token)
                .ConfigureAwait(false);

            string? body = null;
            if (response.StatusCode == HttpStatusCode.OK)
                body = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);

            return IsCaptivePortalHttpResponse(response.StatusCode, body);
        }
        catch (Exception ex) when (ex is HttpRequestException
                                     or TaskCanceledException
                                     or OperationCanceledException
                                     or InvalidOperationException)
        {
            // Network errors, timeouts, caller cancellation and invalid-operation errors all yield
            // false, meaning no portal was detected.
            return false;
        }
        finally
        {
            ownedClient?.Dispose();
            ownedHandler?.Dispose();
        }
    }
}
