using System.Diagnostics.CodeAnalysis;

namespace GarleDex.Core.Models;

/// <summary>
/// Lightweight learned-host entry produced by HAR Hunter replay verification.
/// Never contains cookies, headers, bodies, query strings, URL fragments, or tokens.
/// </summary>
/// <param name="Host">Bare hostname (lowercase, no scheme, no path).</param>
/// <param name="Strategy">The cheapest strategy that succeeded during replay.</param>
/// <param name="Reason">
/// Short human-readable reason (e.g. "proxy+dpi", "direct-ok", "bad-tls").
/// Never contains sensitive material.
/// </param>
/// <param name="LearnedAt">UTC timestamp when the host was first learned.</param>
/// <param name="ExpiresAt">UTC timestamp when this entry expires and must be re-verified.</param>
public sealed record LearnedHostEntry(
    string Host,
    LearnedHostStrategy Strategy,
    string Reason,
    DateTimeOffset LearnedAt,
    DateTimeOffset ExpiresAt);

/// <summary>
/// A single bypass rule: a pattern, the routing decision to apply, and bookkeeping.
/// Built-in rules are seeded by <see cref="BuiltInBypassRules"/> and cannot be removed,
/// only disabled. User rules may be added, edited, or deleted.
/// </summary>
public sealed record BypassRule
{
    /// <summary>Stable identifier used for add/edit/remove/enable/disable round-trips.</summary>
    public required string Id { get; init; }

    /// <summary>Display name shown in the bypass rules UI.</summary>
    public required string Name { get; init; }

    /// <summary>Match pattern (host, suffix, keyword, regex, or CIDR - interpreted by <see cref="MatchKind"/>).</summary>
    public required string Pattern { get; init; }

    /// <summary>How <see cref="Pattern"/> should be matched against an incoming destination.</summary>
    public RoutingMatchKind MatchKind { get; init; }

    /// <summary>The <see cref="BypassMode"/> applied when this rule matches.</summary>
    public BypassMode Mode { get; init; } = BypassMode.AutoHybrid;

    /// <summary>User-editable category. Built-in rules use stable categories such as "Blocked".</summary>
    public string Category { get; init; } = "Custom";

    /// <summary>When false, the rule is inert and never matches.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>True for entries seeded by <see cref="BuiltInBypassRules"/>.</summary>
    public bool IsBuiltIn { get; init; }
}

/// <summary>
/// Local upstream tunnel route configuration used by
/// the bypass engine's UpstreamTunnelConnector. Defaults target the Cloudflare WARP
/// local SOCKS proxy on 127.0.0.1:40000.
/// </summary>
public sealed class UpstreamTunnelSettings
{
    /// <summary>Default loopback host for the local WARP SOCKS listener.</summary>
    public const string DefaultHost = "127.0.0.1";

    /// <summary>Default local WARP SOCKS port.</summary>
    public const int DefaultWarpPort = 40000;

    /// <summary>When false, tunnel/fallback paths remain inactive unless Auto Hybrid allows local WARP fallback.</summary>
    public bool Enabled { get; set; }

    /// <summary>Upstream tunnel kind. Defaults to Cloudflare WARP local SOCKS.</summary>
    public UpstreamTunnelKind Kind { get; set; } = UpstreamTunnelKind.CloudflareWarpLocal;

    /// <summary>Optional custom host for <see cref="UpstreamTunnelKind.Socks5"/> and <see cref="UpstreamTunnelKind.HttpConnect"/>.</summary>
    public string Host { get; set; } = DefaultHost;

    /// <summary>
    /// Optional custom port for <see cref="UpstreamTunnelKind.Socks5"/> and <see cref="UpstreamTunnelKind.HttpConnect"/>. Defaults to
    /// <see cref="DefaultWarpPort"/> for the local WARP preset.
    /// </summary>
    public int Port { get; set; } = DefaultWarpPort;

    /// <summary>Optional SOCKS5 username for custom SOCKS5 tunnels. RFC 1929 permits up to 255 bytes.</summary>
    public string? Username { get; set; }

    /// <summary>Optional SOCKS5 password for custom SOCKS5 tunnels. RFC 1929 permits up to 255 bytes.</summary>
    public string? Password { get; set; }

    /// <summary>
    /// Normalizes any unknown enum drift (e.g. after deserializing a future build's settings on
    /// an older one) and trims host/credential whitespace. Does not validate remote host names;
    /// that is performed when a custom tunnel is actually selected.
    /// </summary>
    public void Normalize()
    {
        // Enum.IsDefined catches numeric values that deserialize without complaint but match no
        // named member, such as a kind written by a newer build. Without this check an unnamed
        // Kind would flow into routing code that switches on it.
        if (!Enum.IsDefined(Kind))
        {
            // Unknown kinds fall back to the local WARP preset rather than Custom. This keeps the
            // route on the loopback defaults instead of pointing at an unverified host.
            Kind = UpstreamTunnelKind.CloudflareWarpLocal;
        }

        // Null, empty and whitespace-only hosts all collapse to the loopback default, so Host is
        // never null or blank after this method runs.
        if (string.IsNullOrWhiteSpace(Host))
        {
            Host = DefaultHost;
        }
        else
        {
            // Trimming only removes surrounding whitespace. Inner spaces or malformed names are
            // left for validation when a custom tunnel is selected.
            Host = Host.Trim();
        }

        // Valid TCP ports are 1 through 65535, and 0 is rejected along with negatives. An
        // out-of-range value falls back to the WARP port even when Kind is Custom, so 70000
        // becomes 40000 rather than raising an error.
        if (Port is <= 0 or > 65535)
        {
            // The port is repaired independently of Host and Kind, so a custom host can end up
            // paired with the WARP default port.
            Port = DefaultWarpPort;
        }

        // Unlike the password, the username is trimmed, and a whitespace-only username becomes
        // null. So "  " is treated as no username at all, and " bob " is stored as "bob".
        Username = string.IsNullOrWhiteSpace(Username) ? null : Username.Trim();
        // Passwords are deliberately not trimmed, because leading or trailing spaces can be part
        // of a real secret. Only null or empty becomes null, so a whitespace-only password is kept
        // as given. The 255-byte limit from RFC 1929 is not enforced here.
        Password = string.IsNullOrEmpty(Password) ? null : Password;
    }
}

/// <summary>
/// Snapshot of <see cref="Interfaces.IBypassEngineService"/> runtime state and per-session counters.
/// Counters reset every time the engine starts; <see cref="BypassEngineState"/> resets on stop.
/// Never contains full URLs, query strings, cookies, headers, bodies, or tokens.
/// </summary>
public sealed record BypassRuntimeStats
{
    /// <summary>Current lifecycle state of the engine.</summary>
    public BypassEngineState State { get; init; } = BypassEngineState.Stopped;

    /// <summary>Human-readable proxy endpoint shown in the UI when Running or Starting.</summary>
    public string ProxyEndpoint { get; init; } = "127.0.0.1:10808";

    /// <summary>Human-readable PAC URL shown in the UI when Running or Starting.</summary>
    public string PacUrl { get; init; } = "http://127.0.0.1:10809/proxy.pac";

    /// <summary>Actual TCP port bound by the proxy listener after startup.</summary>
    public int BoundProxyPort { get; init; }

    /// <summary>Actual TCP port bound by the PAC/WPAD server after startup.</summary>
    public int BoundPacPort { get; init; }

    /// <summary>True when DnsBridge owns the current per-user Windows Internet Settings proxy hijack.</summary>
    public bool WindowsProxyApplied { get; init; }

    /// <summary>Selected mode when Windows proxy supervision applied settings, or ManualOnly when not applied.</summary>
    public WindowsProxyMode ActiveWindowsProxyMode { get; init; } = WindowsProxyMode.ManualOnly;

    /// <summary>Total proxied connections handled in this session.</summary>
    public long TotalConnections { get; init; }

    /// <summary>Connections bypassed via <see cref="BypassMode.DpiFragment"/>.</summary>
    public long DpiBypassedConnections { get; init; }

    /// <summary>Connections routed via <see cref="BypassMode.UpstreamTunnel"/>.</summary>
    public long TunneledConnections { get; init; }

    /// <summary>Connections routed via <see cref="BypassMode.Direct"/>.</summary>
    public long DirectConnections { get; init; }

    /// <summary>Connections that failed (timeout, refused, no upstream, etc.) before being completed.</summary>
    public long FailedConnections { get; init; }

    /// <summary>
    /// Times <see cref="BypassMode.AutoHybrid"/> transitioned to the TLS ClientHello fragment path after a direct
    /// first-flight failure, or escalated after an app-fragment peer failure.
    /// </summary>
    public long AutoFallbackCount { get; init; }

    /// <summary>Number of in-flight relays currently bound by the engine.</summary>
    public int ActiveTunnels { get; init; }

    /// <summary>True when an upstream tunnel host/port has been configured in settings.</summary>
    public bool UpstreamConfigured { get; init; }

    /// <summary>
    /// Short, sanitized summary of the configured upstream tunnel (e.g.
    /// "local WARP SOCKS 127.0.0.1:40000"). May be empty when no upstream is configured.
    /// </summary>
    public string UpstreamSummary { get; init; } = string.Empty;

    /// <summary>Most recent user-facing error from the engine, or null when none.</summary>
    public string? LastError { get; init; }

    /// <summary>True when a previous proxy-settings snapshot is held for restore on stop.</summary>
    public bool HasProxyBackup { get; init; }

    /// <summary>Selected whole-PC bypass coverage mode.</summary>
    public BypassCoverageMode CoverageMode { get; init; } = BypassCoverageMode.RuleListOnly;

    /// <summary>Number of still-valid learned host entries.</summary>
    public int LearnedHostCount { get; init; }

    /// <summary>Direct connections that were retried via the cheap DPI path and succeeded.</summary>
    public long SelfHealedDirectCount { get; init; }

    /// <summary>Connections that escalated to a stronger DPI strategy.</summary>
    public long EscalatedDpiCount { get; init; }
}
