/*
 * Pushes firewall security policy (IP rules, blocked apps and the DNS leak guard) to a privileged
 * worker over IPC when one is connected, and otherwise applies it through the in-process firewall
 * manager. Sync and clear calls refresh a non-Connected state once before choosing a path. A
 * usable JSON reply from the service is returned as is. A null or blank reply, or one that
 * deserializes to null, falls through to the local manager. Before syncing, the leak-guard
 * allow-list is filled from the resolver library and the reverse-DNS cache, and that cache can be
 * refreshed from the service through a snapshot pull.
 */
using System.Text;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;
using GarleDex.Core.Security;

namespace GarleDex.Core.Services;

/// <summary>
/// Applies firewall rules through the privileged worker when connected; otherwise uses the in-process
/// <see cref="IWindowsFirewallManager"/>.
/// </summary>
public sealed class FirewallBlocklistCoordinator : IFirewallBlocklistCoordinator
{
    /// <summary>
    /// Upper bound on the UTF-8 size of the serialized sync payload; a larger payload gets a
    /// failure result and is not applied locally either.
    /// </summary>
    private const int MaxSecurityPayloadJsonBytes = 2093056;

    private readonly IServiceClient _serviceClient;
    private readonly IWindowsFirewallManager _localFirewall;
    private readonly INetworkInfoService _networkInfo;
    private readonly IResolverLibraryService _resolverLibrary;
    private readonly ISettingsService _settings;
    private readonly IDnsReverseLookupCache _reverseCache;
    private readonly ILogger<FirewallBlocklistCoordinator> _logger;

    public FirewallBlocklistCoordinator(
        IServiceClient serviceClient,
        IWindowsFirewallManager localFirewall,
        INetworkInfoService networkInfo,
        IResolverLibraryService resolverLibrary,
        ISettingsService settings,
        IDnsReverseLookupCache reverseCache,
        ILogger<FirewallBlocklistCoordinator> logger)
    {
        _serviceClient = serviceClient;
        _localFirewall = localFirewall;
        _networkInfo = networkInfo;
        _resolverLibrary = resolverLibrary;
        _settings = settings;
        _reverseCache = reverseCache;
        _logger = logger;
    }

    /// <summary>
    /// Callers supply only IP rules; blocked apps and the leak-guard flag are read from the current
    /// connection settings at call time.
    /// </summary>
    public Task<FirewallSyncResult> SyncAsync(
        IReadOnlyList<BlockedIpRule> rules,
        CancellationToken cancellationToken = default)
    {
        var c = _settings.Current.Connections;
        var payload = new FirewallSyncRequestPayload(
            rules,
            c.BlockedApps,
            c.EnableDnsLeakGuard);
        return SyncSecurityAsync(payload, cancellationToken);
    }

    public async Task<FirewallSyncResult> SyncSecurityAsync(
        FirewallSyncRequestPayload payload,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);

        // Add the selected resolvers' IPs so the leak guard keeps upstream DNS reachable.
        var enrichedPayload = EnrichAllowedResolverIps(payload);

        // Serialize the enriched payload so the service path and the in-process fallback apply the same policy.
        var payloadJson = JsonSerializer.Serialize(enrichedPayload, SettingsJson.Options);
        var payloadBytes = Encoding.UTF8.GetByteCount(payloadJson);
        if (payloadBytes <= MaxSecurityPayloadJsonBytes)
        {
            // A non-Connected state gets one refresh before the code chooses between the service
            // and the local fallback.
            if (_serviceClient.ConnectionState != ServiceConnectionState.Connected)
                await _serviceClient.RefreshStatusAsync(cancellationToken).ConfigureAwait(false);

            if (_serviceClient.ConnectionState == ServiceConnectionState.Connected)
            {
                var response = await _serviceClient.SendAsync(
                    new IpcRequest(IpcRequestKind.SyncFirewallBlocklist, StringValue: payloadJson),
                    cancellationToken).ConfigureAwait(false);

                // A null reply, a blank message, or JSON that deserializes to null skips both
                // returns and drops through to the in-process sync below.
                if (response is not null && !string.IsNullOrWhiteSpace(response.Message))
                {
                    try
                    {
                        var fromService = JsonSerializer.Deserialize<FirewallSyncResult>(response.Message, SettingsJson.Options);
                        if (fromService is not null)
                            return fromService;
                    }
                    catch (JsonException ex)
                    {
                        _logger.LogDebug(ex, "Could not deserialize IPC firewall sync response; falling back to IPC message.");
                        // Malformed JSON is not retried locally: the service's success flag and
                        // raw message are returned with zero counts, the firewall reported as
                        // enabled and no elevation needed.
                        return new FirewallSyncResult(response.Success, 0, 0, 0, true, false, response.Message);
                    }
                }
            }
        }
        else
        {
            // Unlike a disconnected service, an oversized payload does not fall back to the
            // in-process manager.
            return new FirewallSyncResult(
                false,
                0,
                0,
                0,
                IsWindowsFirewallEnabled: true,
                RequiresElevation: false,
                "Security policy payload exceeds IPC frame limit.");
        }

        // Reached when the service is unavailable or gave no usable reply. The protected-IP
        // context is built from network, resolver, DNS and bypass data on a thread-pool thread,
        // and only this local path needs it.
        var context = await Task.Run(BuildProtectedContext, cancellationToken).ConfigureAwait(false);
        return await _localFirewall.SyncSecurityPoliciesAsync(enrichedPayload, context, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Routes clears through the privileged worker when connected; otherwise falls back to the in-process
    /// firewall manager.
    /// </summary>
    public Task<FirewallSyncResult> ClearLockdownAndLeakGuardAsync(CancellationToken cancellationToken = default)
        => ClearCoreAsync(transientOnly: true, cancellationToken);

    public Task<FirewallSyncResult> ClearAllAsync(CancellationToken cancellationToken = default)
        => ClearCoreAsync(transientOnly: false, cancellationToken);

    /// <summary>
    /// Same service-first pattern as SyncSecurityAsync; transientOnly travels to the service as the
    /// request's BoolValue and, on fallback, selects which local clear method runs.
    /// </summary>
    private async Task<FirewallSyncResult> ClearCoreAsync(bool transientOnly, CancellationToken cancellationToken)
    {
        if (_serviceClient.ConnectionState != ServiceConnectionState.Connected)
            await _serviceClient.RefreshStatusAsync(cancellationToken).ConfigureAwait(false);

        if (_serviceClient.ConnectionState == ServiceConnectionState.Connected)
        {
            var response = await _serviceClient.SendAsync(
                new IpcRequest(
                    IpcRequestKind.ClearFirewallBlocklist,
                    BoolValue: transientOnly),
                cancellationToken).ConfigureAwait(false);

            if (response is not null && !string.IsNullOrWhiteSpace(response.Message))
            {
                try
                {
                    var result = JsonSerializer.Deserialize<FirewallSyncResult>(response.Message, SettingsJson.Options);
                    if (result is not null)
                        return result;
                }
                catch (JsonException)
                {
                    return new FirewallSyncResult(response.Success, 0, 0, 0, true, false, response.Message);
                }
            }
        }

        return transientOnly
            ? await _localFirewall.ClearLockdownAndLeakGuardAsync(cancellationToken).ConfigureAwait(false)
            : await _localFirewall.ClearAllManagedRulesAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Unlike sync and clear, no refresh is attempted here. Only an already-connected service with
    /// a successful, deserializable reply is used; anything else, including malformed JSON, is
    /// answered by the local manager.
    /// </summary>
    public async Task<FirewallStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        if (_serviceClient.ConnectionState == ServiceConnectionState.Connected)
        {
            var response = await _serviceClient.SendAsync(
                new IpcRequest(IpcRequestKind.GetFirewallBlocklistStatus),
                cancellationToken).ConfigureAwait(false);

            if (response?.Success == true && !string.IsNullOrWhiteSpace(response.Message))
            {
                try
                {
                    var snapshot = JsonSerializer.Deserialize<FirewallStatusSnapshot>(response.Message, SettingsJson.Options);
                    if (snapshot is not null)
                        return snapshot;
                }
                catch (JsonException)
                {
                }
            }
        }

        return await _localFirewall.GetStatusAsync(cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Does nothing when disconnected and has no local fallback; it only imports mappings into the
    /// cache.
    /// </summary>
    public async Task PullReverseDnsFromServiceIfConnectedAsync(CancellationToken cancellationToken = default)
    {
        if (_serviceClient.ConnectionState != ServiceConnectionState.Connected)
            return;

        var response = await _serviceClient.SendAsync(
            new IpcRequest(IpcRequestKind.GetReverseDnsSnapshot),
            cancellationToken).ConfigureAwait(false);

        // The length check skips trivial bodies: an empty JSON array "[]" has length 2 and is
        // ignored.
        if (response?.Success == true && response.Message is { Length: > 2 } json)
        {
            try
            {
                var mappings = JsonSerializer.Deserialize<List<ReverseDnsMapping>>(json, SettingsJson.Options);
                if (mappings is not null && mappings.Count > 0)
                    _reverseCache.ImportSnapshot(mappings);
            }
            catch (JsonException ex)
            {
                _logger.LogDebug(ex, "Failed to parse reverse DNS snapshot from service.");
            }
        }
    }

    /// <summary>
    /// When the leak guard is on and no resolver IPs were supplied, allows the primary and secondary
    /// resolvers' addresses plus up to two cached addresses for each resolver's endpoint host.
    /// Deduplicates and normalizes to canonical string forms.
    /// </summary>
    private FirewallSyncRequestPayload EnrichAllowedResolverIps(FirewallSyncRequestPayload payload)
    {
        // Leaves the payload alone when the guard is off or the caller already gave resolver IPs;
        // a null list makes the comparison null, which is not greater than zero, so it proceeds
        // like an empty list.
        if (!payload.EnableDnsLeakGuard || payload.AllowedDnsResolverIps?.Count > 0)
            return payload;

        var resolverIps = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        void Add(string? raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return;
            if (System.Net.IPAddress.TryParse(raw.Trim(), out var ip) && seen.Add(ip.ToString()))
                resolverIps.Add(ip.ToString());
        }

        // 1. Addresses configured on the primary and secondary resolvers.
        var primaryResolver = _resolverLibrary.GetPrimaryResolver();
        var secondaryResolver = _resolverLibrary.GetSecondaryResolver();
        foreach (var resolver in new[] { primaryResolver, secondaryResolver })
        {
            Add(resolver.PrimaryIp);
            Add(resolver.SecondaryIp);
            Add(resolver.PrimaryIpv6);
        }

        // 2. Addresses recorded in the reverse-DNS cache for each resolver's endpoint host.
        foreach (var resolver in new[] { primaryResolver, secondaryResolver })
        {
            if (System.Uri.TryCreate(resolver.Endpoint, UriKind.Absolute, out var endpointUri))
            {
                foreach (var ip in _reverseCache.GetIpsForDomain(endpointUri.Host).Take(2))
                    Add(ip);
            }
            else if (!string.IsNullOrWhiteSpace(resolver.Endpoint))
            {
                foreach (var ip in _reverseCache.GetIpsForDomain(resolver.Endpoint).Take(2))
                    Add(ip);
            }
        }

        // Returns a copy whose list is never null but may be empty when nothing parsed.
        return payload with { AllowedDnsResolverIps = resolverIps };
    }

    private ProtectedIpContext BuildProtectedContext()
    {
        var settings = _settings.Current;
        return ProtectedIpContext.Build(
            _networkInfo.GetSnapshot(),
            _resolverLibrary.GetAll(),
            settings.Dns,
            settings.Bypass,
            _reverseCache);
    }
}
