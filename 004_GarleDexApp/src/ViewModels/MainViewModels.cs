/*
 * Holds view-side data for a DNS resolver list: a navigation entry record, an immutable scan-log
 * row, and an observable item per resolver. The item wraps a DnsResolverEndpoint and passes most
 * of its fields straight through. It also turns a ResolverHealthStatus into display strings
 * through ApplyHealth, which the constructor calls once and callers can call again as new health
 * arrives. Several members build string keys from values rather than returning display text.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using GarleDex.Core.Models;
using System.Globalization;

namespace GarleDex.App.ViewModels;

public sealed record NavItem(string Key, string Glyph, string LabelKey, string GroupKey = "");

public sealed record ResolverScanLogEntry
{
    public required DateTimeOffset Timestamp { get; init; }

    public required string ResolverId { get; init; }

    public required string ResolverName { get; init; }

    public required string Provider { get; init; }

    public required string ProtocolBadge { get; init; }

    public required string Endpoint { get; init; }

    public required string Outcome { get; init; }

    public required string LatencyText { get; init; }

    public required string DetailText { get; init; }

    /// <summary>
    /// Appends Outcome to a fixed prefix, so an Outcome of "Timeout" gives
    /// "Resolvers_Scan_Outcome_Timeout".
    /// </summary>
    public string OutcomeKey => "Resolvers_Scan_Outcome_" + Outcome;
}

public sealed partial class ResolverItemViewModel : ObservableObject
{
    [ObservableProperty]
    private DnsResolverEndpoint _resolver;

    [ObservableProperty]
    private bool _isPrimary;

    [ObservableProperty]
    private bool _isSecondary;

    [ObservableProperty]
    private bool? _isAvailable;

    [ObservableProperty]
    private string _latencyText = "—";

    [ObservableProperty]
    private string _reliabilityText = "—";

    [ObservableProperty]
    private string? _lastError;

    [ObservableProperty]
    private bool _isProbing;

    public ResolverItemViewModel(
        DnsResolverEndpoint resolver,
        bool isPrimary,
        bool isSecondary,
        ResolverHealthStatus health)
    {
        // Writes the backing fields directly, so no change events fire for these during
        // construction. ApplyHealth then sets the rest through the generated properties.
        _resolver = resolver;
        _isPrimary = isPrimary;
        _isSecondary = isSecondary;
        ApplyHealth(health);
    }

    /// <summary>
    /// These read Resolver on every call. Replacing Resolver raises a change event only for
    /// Resolver itself, not for these derived members.
    /// </summary>
    public string Id => Resolver.Id;

    public string Name => Resolver.Name;

    public string Provider => Resolver.Provider;

    public DnsProtocol Protocol => Resolver.Protocol;

    public string ProtocolBadge => DnsProtocolNames.ShortName(Resolver.Protocol);

    public string Endpoint => Resolver.Endpoint;

    public string Ipv4Display => FormatIpv4Display(Resolver);

    public string Ipv6Display => FormatIpv6Display(Resolver);

    public bool IsEncrypted => Resolver.IsEncrypted;

    public string FilteringKey => $"FilteringCap_{Resolver.Filtering}";

    public bool SupportsDnssec => Resolver.SupportsDnssec;

    public bool NoLogPolicy => Resolver.NoLogPolicy;

    public bool SupportsEcs => Resolver.SupportsEcs;

    public string GroupName => Resolver.GroupName;

    public bool IsCustom => Resolver.IsCustom;

    public bool IsEnabled => Resolver.IsEnabled;

    /// <summary>
    /// The nullable flag is tri-state, and null means no health result has been recorded yet.
    /// </summary>
    public string AvailabilityKey => IsAvailable switch
    {
        true => "Resolvers_Status_Online",
        false => "Resolvers_Status_Unreachable",
        null => "Resolvers_Status_Untested"
    };

    public void ApplyHealth(ResolverHealthStatus health)
    {
        IsAvailable = health.IsAvailable;
        // The "0.#" format keeps at most one decimal, so 12.34 shows as "12.3 ms" and 20 shows as
        // "20 ms". The invariant culture keeps a dot as the separator, and a missing value shows a
        // dash.
        LatencyText = health.LastLatencyMs.HasValue
            ? string.Create(CultureInfo.InvariantCulture, $"{health.LastLatencyMs.Value:0.#} ms")
            : "—";
        ReliabilityText = health.ReliabilityScore.HasValue
            ? string.Create(CultureInfo.InvariantCulture, $"{health.ReliabilityScore.Value:0.#}%")
            : "—";
        LastError = health.LastError;
        // AvailabilityKey is computed from IsAvailable and has no event of its own, so it is
        // announced here after the update.
        OnPropertyChanged(nameof(AvailabilityKey));
    }

    private static string FormatIpv4Display(DnsResolverEndpoint endpoint) =>
        !string.IsNullOrWhiteSpace(endpoint.SecondaryIp)
            ? $"{endpoint.PrimaryIp} / {endpoint.SecondaryIp} (:{endpoint.Port})"
            : $"{endpoint.PrimaryIp}:{endpoint.Port}";

    private static string FormatIpv6Display(DnsResolverEndpoint endpoint) =>
        !string.IsNullOrWhiteSpace(endpoint.PrimaryIpv6)
            ? endpoint.PrimaryIpv6!
            : "—";
}
