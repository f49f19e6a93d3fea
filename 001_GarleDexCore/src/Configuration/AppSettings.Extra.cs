/*
 * Holds several groups of application settings, each with an internal Normalize method that
 * repairs its own values in place after loading. Across the classes, undefined enum values fall
 * back to fixed members, numbers are clamped into ranges, null collections are recreated, and list
 * entries are trimmed, validated and deduplicated. BypassSettings passes normalization on to its
 * Upstream object, and OperationModeProfile takes a fallback profile to fill blank values.
 * ColorText provides static hex colour checks. OperationBaselineSnapshot copies selected values
 * out of a full AppSettings into a standalone object that can be normalized on its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GarleDex.Core.Models;

namespace GarleDex.Core.Configuration;

/// <summary>
/// Local proxy and TLS fragmentation options; Normalize must run after deserialization because
/// Rules has no initializer and stays null until then.
/// </summary>
public sealed class BypassSettings
{
    public const string DefaultListenAddress = "127.0.0.1";
    public const int DefaultProxyPort = 10808;
    public const int DefaultPacPort = 10809;

    public bool IsBypassEnabled { get; set; } = true;
    public bool AutoStartWithDnsEngine { get; set; }
    /// <summary>
    /// No initializer, so a fresh instance holds the enum's zero value; Normalize only replaces
    /// values that are not defined members.
    /// </summary>
    public BypassCoverageMode CoverageMode { get; set; }
    public BypassMode DefaultUnmatchedMode { get; set; } = BypassMode.AutoHybrid;
    public bool EnableSmartSelfHealing { get; set; } = true;
    public string ListenAddress { get; set; } = DefaultListenAddress;
    public int ProxyPort { get; set; } = DefaultProxyPort;
    public int PacPort { get; set; } = DefaultPacPort;
    public bool ApplyWindowsProxyAutomatically { get; set; } = true;
    public WindowsProxyMode WindowsProxyMode { get; set; }
    public TlsFragmentationStrategy FragmentationStrategy { get; set; }
    public int FragmentSizeBytes { get; set; } = 40;
    public int FragmentDelayMs { get; set; } = 0;
    public bool FragmentHttpHostHeader { get; set; } = true;
    public bool AutoFallbackToTunnelOnDpiFailure { get; set; } = true;
    public int ConnectTimeoutMs { get; set; } = 5000;
    public bool ResolveTargetViaLocalDns { get; set; } = true;
    public UpstreamTunnelSettings Upstream { get; set; } = new();
    public List<BypassRule> Rules { get; set; }
    public List<string> DirectExclusionDomains { get; set; } = new();

    /// <summary>
    /// Validates and repairs every field that has a range or a null case, and cascades into
    /// Upstream.Normalize.
    /// </summary>
    internal void Normalize()
    {
        // Anything that fails to parse or is not a loopback address is replaced, so after
        // Normalize the listener address is always a loopback address.
        if (!System.Net.IPAddress.TryParse(ListenAddress, out var parsedListenAddress)
            || !System.Net.IPAddress.IsLoopback(parsedListenAddress))
            ListenAddress = DefaultListenAddress;
        ProxyPort = Math.Clamp(ProxyPort, 0, 65535);
        PacPort = Math.Clamp(PacPort, 0, 65535);
        // Keeps the two listeners on different ports, e.g. both 10808 moves PacPort to 10809, and
        // both 65535 moves it down to 65534; a ProxyPort of 0 skips the check, so two zero ports
        // can coexist.
        if (ProxyPort > 0 && PacPort == ProxyPort)
            PacPort = ProxyPort == 65535 ? 65534 : ProxyPort + 1;
        if (!Enum.IsDefined<BypassCoverageMode>(CoverageMode))
            CoverageMode = BypassCoverageMode.AllWebsitesSmart;
        if (!Enum.IsDefined<BypassMode>(DefaultUnmatchedMode))
            DefaultUnmatchedMode = BypassMode.AutoHybrid;
        if (!Enum.IsDefined<WindowsProxyMode>(WindowsProxyMode))
            WindowsProxyMode = WindowsProxyMode.AutoPac;
        if (!Enum.IsDefined<TlsFragmentationStrategy>(FragmentationStrategy))
            FragmentationStrategy = TlsFragmentationStrategy.RecordChunkSplit;
        // Clamps the fragment size to 8–256 bytes, the fragment delay to 0–50 ms and the connect
        // timeout to 1–20 seconds.
        FragmentSizeBytes = Math.Clamp(FragmentSizeBytes, 8, 256);
        FragmentDelayMs = Math.Clamp(FragmentDelayMs, 0, 50);
        ConnectTimeoutMs = Math.Clamp(ConnectTimeoutMs, 1000, 20000);
        // Replaced before the Normalize call below, which would otherwise throw
        // NullReferenceException on a null Upstream.
        Upstream ??= new UpstreamTunnelSettings();
        Upstream.Normalize();
        // Only a null list receives the built-in defaults; an empty list is kept as empty.
        Rules ??= BuiltInBypassRules.CreateDefaultRules().ToList();
        DirectExclusionDomains ??= new List<string>();
    }
}

public sealed class UpdateSettings
{
    public const string DefaultRepositoryOwner = "";
    public const string DefaultRepositoryName = "GarleDex";

    public bool AutoCheckOnStartup { get; set; } = true;
    public string RepositoryOwner { get; set; } = DefaultRepositoryOwner;
    public string RepositoryName { get; set; } = DefaultRepositoryName;
    public bool IncludePrereleases { get; set; }
    public DateTimeOffset? LastCheckedUtc { get; set; }

    /// <summary>
    /// Null or whitespace values fall back to the constants, and any other value is only trimmed;
    /// LastCheckedUtc is left as loaded.
    /// </summary>
    internal void Normalize()
    {
        RepositoryOwner = string.IsNullOrWhiteSpace(RepositoryOwner)
            ? DefaultRepositoryOwner : RepositoryOwner.Trim();
        RepositoryName = string.IsNullOrWhiteSpace(RepositoryName)
            ? DefaultRepositoryName : RepositoryName.Trim();
    }
}

public sealed class ConnectionMonitorSettings
{
    public List<BlockedIpRule> BlockedRules { get; set; } = [];
    public List<BlockedAppRule> BlockedApps { get; set; } = [];
    public bool HideLanConnections { get; set; } = true;
    public bool EnableOnlineLookup { get; set; }
    public bool AlertNewUnknownProcess { get; set; }
    public bool AutoScroll { get; set; } = true;
    public bool HasUnsyncedFirewallChanges { get; set; }
    public int PollIntervalMs { get; set; } = 1000;
    public Dictionary<string, string> IpNotes { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public bool EnableThreatIntelligence { get; set; } = true;
    public bool VerifyProcessSignatures { get; set; } = true;
    public bool EnableDnsLeakGuard { get; set; }
    public bool AutoBlockDetectedThreats { get; set; }

    /// <summary>
    /// Rebuilds BlockedRules, BlockedApps and IpNotes into new collections instead of editing them
    /// in place, then clamps the poll interval to 500–5000 ms.
    /// </summary>
    internal void Normalize()
    {
        BlockedRules ??= [];
        var normalizedRules = new List<BlockedIpRule>(BlockedRules.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var rule in BlockedRules)
        {
            if (rule is null)
                continue;
            // Targets that fail CIDR parsing are dropped, and duplicates are detected by canonical
            // text without regard to case, so the first occurrence wins.
            if (!GarleDex.Core.Security.CidrNetwork.TryParse(rule.Target, out var cidr, out _)
                || !seen.Add(cidr.CanonicalText))
                continue;
            // The with expression makes a copy of the record that holds the canonical target, with
            // notes trimmed and blank notes turned into null.
            normalizedRules.Add(rule with
            {
                Target = cidr.CanonicalText,
                Note = string.IsNullOrWhiteSpace(rule.Note) ? null : rule.Note.Trim()
            });
        }
        BlockedRules = normalizedRules;

        BlockedApps ??= [];
        var normalizedApps = new List<BlockedAppRule>(BlockedApps.Count);
        var seenApps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var app in BlockedApps)
        {
            if (app is null || string.IsNullOrWhiteSpace(app.ExecutablePath))
                continue;
            // Each path goes through AppBlockerGuard.Evaluate; an entry is kept only if it is
            // valid, has a non-blank normalized path, and that path has not been seen before,
            // ignoring case.
            var validation = GarleDex.Core.Security.AppBlockerGuard.Evaluate(app.ExecutablePath, null);
            if (!validation.IsValid || string.IsNullOrWhiteSpace(validation.NormalizedPath)
                || !seenApps.Add(validation.NormalizedPath))
                continue;
            // A missing process name is taken from the normalized path, e.g. a path ending in
            // x.exe gives "x.exe" with the extension kept, unlike AutoModeRulesSettings, which
            // strips ".exe".
            var processName = string.IsNullOrWhiteSpace(app.ProcessName)
                ? System.IO.Path.GetFileName(validation.NormalizedPath) : app.ProcessName.Trim();
            normalizedApps.Add(app with
            {
                ExecutablePath = validation.NormalizedPath,
                ProcessName = processName,
                Note = string.IsNullOrWhiteSpace(app.Note) ? null : app.Note.Trim()
            });
        }
        BlockedApps = normalizedApps;

        // Entries with a blank IP or blank note are dropped; keys that become equal after trimming
        // or under case-insensitive comparison collapse into one entry, and the later one wins.
        var notes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (IpNotes is not null)
        {
            foreach (var (ip, note) in IpNotes)
            {
                if (string.IsNullOrWhiteSpace(ip) || string.IsNullOrWhiteSpace(note)) continue;
                notes[ip.Trim()] = note.Trim();
            }
        }
        IpNotes = notes;
        PollIntervalMs = Math.Clamp(PollIntervalMs, 500, 5000);
    }
}

public static class ColorText
{
    /// <summary>
    /// Accepts only '#' followed by exactly six hex digits in either case; shorthand and alpha
    /// forms are rejected.
    /// </summary>
    public static bool IsValidRgb(string? value)
    {
        if (value is null || value.Length != 7 || value[0] != '#')
            return false;
        for (var i = 1; i < 7; i++)
        {
            if (!Uri.IsHexDigit(value[i]))
                return false;
        }
        return true;
    }

    public static bool IsPaletteColor(string hex)
    {
        if (!IsValidRgb(hex))
            return false;
        // Safe to parse because IsValidRgb has already confirmed six hex digits, which always fit
        // in an int.
        var value = Convert.ToInt32(hex[1..], 16);
        int r = value >> 16 & 0xFF, g = value >> 8 & 0xFF, b = value & 0xFF;
        // Requires blue >= red >= green, and the red–green gap times six must be at least the
        // blue–green gap; e.g. #8040C0 gives r=128, g=64, b=192, and 384 is not below 128, so the
        // result is true.
        return b >= r && r >= g && !(6 * (r - g) < b - g);
    }

    /// <summary>
    /// Trims the input, adds a missing '#', and expands three-digit shorthand, so "f0a" becomes
    /// "#FF00AA"; returns null for blank or invalid input and upper-cases valid results.
    /// </summary>
    public static string? NormalizeRgb(string? value)
    {
        if (string.IsNullOrWhiteSpace(value))
            return null;

        var normalized = value.Trim();
        if (!normalized.StartsWith('#'))
            normalized = "#" + normalized;

        // The check runs after the '#' is added, so "abc" and "#abc" both expand.
        if (normalized.Length == 4)
            normalized = "#" + normalized[1] + normalized[1] + normalized[2] + normalized[2] + normalized[3] + normalized[3];

        if (!IsValidRgb(normalized))
            return null;
        return normalized.ToUpperInvariant();
    }
}

public sealed record SettingsLoadResult(AppSettings Settings, SettingsLoadOutcome Outcome, string? Detail = null);

/// <summary>
/// Per-mode bundle of resolver, cache and security options, with its own defaults that differ from
/// OperationBaselineSnapshot, e.g. a 2500 ms query timeout instead of 3500 ms.
/// </summary>
public sealed class OperationModeProfile
{
    public string ResolverId { get; set; } = "cloudflare-doh";
    public string SecondaryResolverId { get; set; } = "quad9-doh";
    public bool EnableFiltering { get; set; } = true;
    public bool EnableAllBuiltInBlocklists { get; set; }
    public bool EnableGamingEngine { get; set; }
    public bool ForceEncryptedOnly { get; set; }
    public int QueryTimeoutMs { get; set; } = 2500;
    public int CacheMaxEntries { get; set; } = 6144;
    public bool EnableCachePrefetch { get; set; } = true;
    public bool EnableServeStale { get; set; } = true;
    public bool EnableDnsLeakGuard { get; set; }
    public bool EnableThreatIntelligence { get; set; } = true;
    public bool AutoBlockDetectedThreats { get; set; }
    public bool VerifyProcessSignatures { get; set; } = true;
    public bool BlockFirefoxDohCanary { get; set; } = true;
    public MonitoringMode MonitoringMode { get; set; } = MonitoringMode.Balanced;
    public bool MinimizeVisualEffects { get; set; }

    /// <summary>
    /// Copies each of the seventeen properties, all strings, ints, bools or an enum, so the copy
    /// shares no mutable state; a property added later must also be added here.
    /// </summary>
    public OperationModeProfile Clone() => new()
    {
        ResolverId = ResolverId,
        SecondaryResolverId = SecondaryResolverId,
        EnableFiltering = EnableFiltering,
        EnableAllBuiltInBlocklists = EnableAllBuiltInBlocklists,
        EnableGamingEngine = EnableGamingEngine,
        ForceEncryptedOnly = ForceEncryptedOnly,
        QueryTimeoutMs = QueryTimeoutMs,
        CacheMaxEntries = CacheMaxEntries,
        EnableCachePrefetch = EnableCachePrefetch,
        EnableServeStale = EnableServeStale,
        EnableDnsLeakGuard = EnableDnsLeakGuard,
        EnableThreatIntelligence = EnableThreatIntelligence,
        AutoBlockDetectedThreats = AutoBlockDetectedThreats,
        VerifyProcessSignatures = VerifyProcessSignatures,
        BlockFirefoxDohCanary = BlockFirefoxDohCanary,
        MonitoringMode = MonitoringMode,
        MinimizeVisualEffects = MinimizeVisualEffects
    };

    /// <summary>
    /// Fallback supplies blank resolver ids and an undefined monitoring mode, and is only read when
    /// a value needs replacing; boolean flags are never changed.
    /// </summary>
    internal void Normalize(OperationModeProfile fallback)
    {
        ResolverId = string.IsNullOrWhiteSpace(ResolverId) ? fallback.ResolverId : ResolverId.Trim();
        SecondaryResolverId = string.IsNullOrWhiteSpace(SecondaryResolverId)
            ? fallback.SecondaryResolverId : SecondaryResolverId.Trim();
        // Timeout range is 0.5–15 s; the cache floor of 256 entries is higher than the 64 used in
        // OperationBaselineSnapshot.
        QueryTimeoutMs = Math.Clamp(QueryTimeoutMs, 500, 15000);
        CacheMaxEntries = Math.Clamp(CacheMaxEntries, 256, 65536);
        if (!Enum.IsDefined<MonitoringMode>(MonitoringMode))
            MonitoringMode = fallback.MonitoringMode;
    }
}

public sealed class AutoModeRulesSettings
{
    /// <summary>
    /// Built-in names are lowercase and have no ".exe"; IsKnownGameProcess compares them without
    /// regard to case after stripping the suffix from its input.
    /// </summary>
    public static readonly IReadOnlyList<string> DefaultGameProcesses = new[]
    {
        "valorant", "valorant-win64-shipping", "league of legends",
        "cs2", "csgo", "dota2", "tslgame", "fortniteclient-win64-shipping",
        "r5apex", "overwatch", "genshinimpact", "starrail", "gta5",
        "cyberpunk2077", "eldenring", "minecraft", "javaw", "robloxplayerbeta",
        "cod", "bf2042", "pubg", "naraka"
    };

    public bool SwitchToGamingOnFullscreenGame { get; set; } = true;
    public bool SwitchToSecurityOnThreatOrSpike { get; set; } = true;
    public int HighBlockRateThresholdPerMinute { get; set; } = 40;
    public int CooldownSeconds { get; set; } = 20;
    public List<string> CustomGameProcessNames { get; set; } = [];

    /// <summary>
    /// The custom name list is copied into a new list, so editing the clone's list leaves the
    /// original unchanged.
    /// </summary>
    public AutoModeRulesSettings Clone() => new()
    {
        SwitchToGamingOnFullscreenGame = SwitchToGamingOnFullscreenGame,
        SwitchToSecurityOnThreatOrSpike = SwitchToSecurityOnThreatOrSpike,
        HighBlockRateThresholdPerMinute = HighBlockRateThresholdPerMinute,
        CooldownSeconds = CooldownSeconds,
        CustomGameProcessNames = new List<string>(CustomGameProcessNames)
    };

    /// <summary>
    /// Clamps the block-rate threshold to 10–500 per minute and the cooldown to 5–120 seconds, then
    /// cleans the custom names.
    /// </summary>
    internal void Normalize()
    {
        HighBlockRateThresholdPerMinute = Math.Clamp(HighBlockRateThresholdPerMinute, 10, 500);
        CooldownSeconds = Math.Clamp(CooldownSeconds, 5, 120);
        CustomGameProcessNames ??= [];
        var cleaned = new List<string>(CustomGameProcessNames.Count);
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in CustomGameProcessNames)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var name = raw.Trim();
            // Strips a trailing ".exe" in any case, e.g. " Game.EXE " becomes "Game"; an entry
            // that is just ".exe" becomes empty and is dropped.
            if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                name = name[..^4];
            // Deduplication ignores case and keeps the first spelling seen.
            if (name.Length > 0 && seen.Add(name))
                cleaned.Add(name);
        }
        CustomGameProcessNames = cleaned;
    }

    /// <summary>
    /// Applies the same trim and ".exe" stripping as Normalize, so "R5Apex.exe" matches "r5apex";
    /// it expects CustomGameProcessNames to be non-null, as Normalize guarantees.
    /// </summary>
    public bool IsKnownGameProcess(string? processName)
    {
        if (string.IsNullOrWhiteSpace(processName))
            return false;
        var normalized = processName.Trim();
        if (normalized.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            normalized = normalized[..^4];

        // Custom names are checked before built-ins, but either match returns true, so the order
        // does not change the result.
        foreach (var custom in CustomGameProcessNames)
        {
            if (string.Equals(custom, normalized, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        foreach (var builtIn in DefaultGameProcesses)
        {
            if (string.Equals(builtIn, normalized, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }
}

/// <summary>
/// Standalone copy of appearance, DNS, filtering, cache, resilience and connection values taken
/// from a full AppSettings.
/// </summary>
public sealed class OperationBaselineSnapshot
{
    public AnimationLevel Animations { get; set; } = AnimationLevel.Normal;
    public bool TransparencyEnabled { get; set; } = true;
    public int Transparency { get; set; }
    public StatusPulseStyle StatusPulseStyle { get; set; } = StatusPulseStyle.Breathing;
    public MonitoringMode MonitoringMode { get; set; } = MonitoringMode.Balanced;

    public string ActiveResolverId { get; set; } = "cloudflare-doh";
    public string SecondaryResolverId { get; set; } = "quad9-doh";
    public int QueryTimeoutMs { get; set; } = 3500;
    public bool BlockFirefoxDohCanary { get; set; } = true;

    public bool IsFilteringEnabled { get; set; } = true;
    public List<string> EnabledBuiltInBlocklistIds { get; set; } = [];

    public int CacheMaxEntries { get; set; } = 4096;
    public bool EnableServeStale { get; set; } = true;
    public bool EnablePrefetch { get; set; } = true;

    /// <summary>
    /// No initializer, so this holds the enum's zero value until CaptureFrom or Normalize sets it.
    /// </summary>
    public FailoverPolicy ResiliencePolicy { get; set; }

    public bool EnableDnsLeakGuard { get; set; }
    public bool EnableThreatIntelligence { get; set; } = true;
    public bool AutoBlockDetectedThreats { get; set; }
    public bool VerifyProcessSignatures { get; set; } = true;

    /// <summary>
    /// Throws ArgumentNullException for null settings; reads each value from its settings section
    /// and builds a new list of ids, so the snapshot does not share that list with the settings.
    /// </summary>
    public static OperationBaselineSnapshot CaptureFrom(AppSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Null Blocklists are treated as empty, and only entries that are both built-in and
        // enabled contribute their ids.
        return new OperationBaselineSnapshot
        {
            Animations = settings.Appearance.Animations,
            TransparencyEnabled = settings.Appearance.TransparencyEnabled,
            Transparency = settings.Appearance.Transparency,
            StatusPulseStyle = settings.Appearance.StatusPulseStyle,
            MonitoringMode = settings.Performance.MonitoringMode,
            ActiveResolverId = settings.Dns.ActiveResolverId,
            SecondaryResolverId = settings.Dns.SecondaryResolverId,
            QueryTimeoutMs = settings.Dns.QueryTimeoutMs,
            BlockFirefoxDohCanary = settings.Dns.BlockFirefoxDohCanary,
            IsFilteringEnabled = settings.Filtering.IsFilteringEnabled,
            EnabledBuiltInBlocklistIds = (settings.Filtering.Blocklists ?? [])
                .Where(b => b.IsBuiltIn && b.IsEnabled).Select(b => b.Id).ToList(),
            CacheMaxEntries = settings.Cache.MaxEntries,
            EnableServeStale = settings.Cache.EnableServeStale,
            EnablePrefetch = settings.Cache.EnablePrefetch,
            ResiliencePolicy = settings.Resilience.Policy,
            EnableDnsLeakGuard = settings.Connections.EnableDnsLeakGuard,
            EnableThreatIntelligence = settings.Connections.EnableThreatIntelligence,
            AutoBlockDetectedThreats = settings.Connections.AutoBlockDetectedThreats,
            VerifyProcessSignatures = settings.Connections.VerifyProcessSignatures
        };
    }

    /// <summary>
    /// Repairs values loaded from storage: undefined enums return to fixed members, blank resolver
    /// ids return to the default ids, numbers are clamped, and a null blocklist id list becomes
    /// empty.
    /// </summary>
    internal void Normalize()
    {
        if (!Enum.IsDefined<AnimationLevel>(Animations))
            Animations = AnimationLevel.Normal;
        // Transparency is clamped to 0–90, so a stored 100 becomes 90.
        Transparency = Math.Clamp(Transparency, 0, 90);
        if (!Enum.IsDefined<StatusPulseStyle>(StatusPulseStyle))
            StatusPulseStyle = StatusPulseStyle.Breathing;
        if (!Enum.IsDefined<MonitoringMode>(MonitoringMode))
            MonitoringMode = MonitoringMode.Balanced;
        if (string.IsNullOrWhiteSpace(ActiveResolverId)) ActiveResolverId = "cloudflare-doh";
        if (string.IsNullOrWhiteSpace(SecondaryResolverId)) SecondaryResolverId = "quad9-doh";
        QueryTimeoutMs = Math.Clamp(QueryTimeoutMs, 500, 15000);
        CacheMaxEntries = Math.Clamp(CacheMaxEntries, 64, 65536);
        if (!Enum.IsDefined<FailoverPolicy>(ResiliencePolicy))
            ResiliencePolicy = FailoverPolicy.EncryptedOnly;
        EnabledBuiltInBlocklistIds ??= [];
    }
}
