using System.Text.Json;
using GarleDex.Core.Models;

namespace GarleDex.Core.Configuration;

/// <summary>
/// The whole persisted settings document; every section is created with its defaults.
/// </summary>
public sealed class AppSettings
{
    public const int CurrentSchemaVersion = 19;

    public int SchemaVersion { get; set; } = CurrentSchemaVersion;
    public GeneralSettings General { get; set; } = new();
    public DnsSettings Dns { get; set; } = new();
    public AppearanceSettings Appearance { get; set; } = new();
    public FilteringSettings Filtering { get; set; } = new();
    public RoutingSettings Routing { get; set; } = new();
    public BypassSettings Bypass { get; set; } = new();
    public GamingSettings Gaming { get; set; } = new();
    public CacheSettings Cache { get; set; } = new();
    public PerformanceSettings Performance { get; set; } = new();
    public UpdateSettings Updates { get; set; } = new();
    public ResilienceSettings Resilience { get; set; } = new();
    public ConnectionMonitorSettings Connections { get; set; } = new();
    public OperationModeSettings OperationMode { get; set; } = new();

    /// <summary>
    /// A deep copy made through the settings JSON, so no list or nested section is shared.
    /// </summary>
    public AppSettings Clone() =>
        JsonSerializer.Deserialize<AppSettings>(JsonSerializer.SerializeToUtf8Bytes(this, SettingsJson.Options), SettingsJson.Options)!;

    /// <summary>
    /// Repairs values in place (missing sections, out-of-range numbers, undefined enums) and
    /// returns this instance.
    /// </summary>
    public AppSettings Normalize()
    {
        General ??= new();
        Dns ??= new();
        Appearance ??= new();
        Filtering ??= new();
        Routing ??= new();
        Bypass ??= new();
        Gaming ??= new();
        Cache ??= new();
        Performance ??= new();
        Updates ??= new();
        Resilience ??= new();
        Connections ??= new();
        OperationMode ??= new();

        General.Normalize();
        Dns.Normalize();
        Appearance.Normalize();
        Filtering.Normalize();
        Routing.Normalize();
        Bypass.Normalize();
        Gaming.Normalize();
        Cache.Normalize();
        Performance.Normalize();
        Updates.Normalize();
        Resilience.Normalize();
        Connections.Normalize();
        OperationMode.Normalize();
        return this;
    }
}

public sealed class GeneralSettings
{
    public string Language { get; set; } = "en";
    public bool StartWithWindows { get; set; }
    public bool StartMinimized { get; set; }
    public bool AutoStartDnsEngine { get; set; } = true;
    public bool RestorePreviousProfile { get; set; } = true;
    public bool EnableGamingModeOnStartup { get; set; }
    public CloseBehavior CloseBehavior { get; set; } = CloseBehavior.AlwaysAsk;

    internal void Normalize()
    {
        Language = string.IsNullOrWhiteSpace(Language) ? "en" : Language.Trim();
        if (!Enum.IsDefined(CloseBehavior))
            CloseBehavior = CloseBehavior.AlwaysAsk;
    }
}

public sealed class DnsSettings
{
    public string ActiveResolverId { get; set; } = "cloudflare-doh";
    public string SecondaryResolverId { get; set; } = "quad9-doh";
    public int QueryTimeoutMs { get; set; } = 3500;
    public bool BlockFirefoxDohCanary { get; set; } = true;
    public int DnsCryptInternalPort { get; set; } = 5053;
    public string ListenAddress { get; set; } = "127.0.0.1";
    public int ListenPort { get; set; } = 53;
    public bool EnableIpv6 { get; set; }
    public bool ConfigureWindowsAdapter { get; set; } = true;
    public string? TargetAdapterId { get; set; }
    public bool AutoAdaptNetworkChanges { get; set; } = true;
    public bool AutoDeferToVpn { get; set; } = true;

    internal void Normalize()
    {
        if (string.IsNullOrWhiteSpace(ActiveResolverId)) ActiveResolverId = "cloudflare-doh";
        if (string.IsNullOrWhiteSpace(SecondaryResolverId)) SecondaryResolverId = "quad9-doh";
        QueryTimeoutMs = Math.Clamp(QueryTimeoutMs, 500, 15000);
        if (!System.Net.IPAddress.TryParse(ListenAddress, out _))
            ListenAddress = "127.0.0.1";
        ListenPort = Math.Clamp(ListenPort, 1, 65535);
        DnsCryptInternalPort = Math.Clamp(DnsCryptInternalPort, 1, 65535);
        if (string.IsNullOrWhiteSpace(TargetAdapterId)) TargetAdapterId = null;
    }
}

public sealed class AppearanceSettings
{
    public AppTheme Theme { get; set; } = AppTheme.Dark;
    public AppTheme CustomBaseTheme { get; set; } = AppTheme.Dark;
    public string AccentColor { get; set; } = "#6C5CE7";
    public string CustomTintColor { get; set; } = "#6C5CE7";
    public bool UseSystemAccent { get; set; }
    public AnimationLevel Animations { get; set; } = AnimationLevel.Normal;
    public BackdropPreference Backdrop { get; set; } = BackdropPreference.Auto;
    public BackgroundStyle Background { get; set; } = BackgroundStyle.Subtle;
    public WindowCornerStyle CornerStyle { get; set; } = WindowCornerStyle.Default;
    public CardDensity Density { get; set; } = CardDensity.Normal;
    public TextSize TextSize { get; set; } = TextSize.Normal;
    public bool SidebarCollapsed { get; set; }
    public StatusPulseStyle StatusPulseStyle { get; set; } = StatusPulseStyle.Breathing;
    public int Transparency { get; set; }
    public bool TransparencyEnabled { get; set; } = true;
    public int UiScalePercent { get; set; } = 100;

    internal void Normalize()
    {
        if (!Enum.IsDefined(Theme)) Theme = AppTheme.Dark;
        if (!Enum.IsDefined(CustomBaseTheme) || CustomBaseTheme is AppTheme.Custom or AppTheme.System)
            CustomBaseTheme = AppTheme.Dark;
        AccentColor = ColorText.NormalizeRgb(AccentColor) ?? "#6C5CE7";
        CustomTintColor = ColorText.NormalizeRgb(CustomTintColor) ?? AccentColor;
        if (!Enum.IsDefined(Animations)) Animations = AnimationLevel.Normal;
        if (!Enum.IsDefined(Backdrop)) Backdrop = BackdropPreference.Auto;
        if (!Enum.IsDefined(Background)) Background = BackgroundStyle.Subtle;
        if (!Enum.IsDefined(CornerStyle)) CornerStyle = WindowCornerStyle.Default;
        if (!Enum.IsDefined(Density)) Density = CardDensity.Normal;
        if (!Enum.IsDefined(TextSize)) TextSize = TextSize.Normal;
        if (!Enum.IsDefined(StatusPulseStyle)) StatusPulseStyle = StatusPulseStyle.Breathing;
        Transparency = Math.Clamp(Transparency, 0, 90);
        UiScalePercent = Math.Clamp(UiScalePercent, 75, 200);
    }
}

public sealed class FilteringSettings
{
    public bool IsFilteringEnabled { get; set; } = true;

    /// <summary>
    /// Null means the built-in blocklists; callers fill it with <c>??=</c>.
    /// </summary>
    public List<DnsBlocklistSource>? Blocklists { get; set; }
    public List<string> CustomBlockedDomains { get; set; } = [];
    public List<DnsAllowlistEntry> Allowlist { get; set; } = [];

    internal void Normalize()
    {
        CustomBlockedDomains ??= [];
        Allowlist ??= [];
    }
}

public sealed class RoutingSettings
{
    public bool IsRoutingEnabled { get; set; } = true;
    public string ActiveProfileId { get; set; } = "gaming";
    public List<DnsRoutingProfile> CustomProfiles { get; set; } = [];
    public Dictionary<string, string> ProfileFallbackOverrides { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DnsRoutingRule>? Rules { get; set; }
    public List<LocalDnsRewriteRule>? LocalRewrites { get; set; }

    internal void Normalize()
    {
        if (string.IsNullOrWhiteSpace(ActiveProfileId)) ActiveProfileId = "gaming";
        CustomProfiles ??= [];
        ProfileFallbackOverrides = ProfileFallbackOverrides is null
            ? new(StringComparer.OrdinalIgnoreCase)
            : new(ProfileFallbackOverrides, StringComparer.OrdinalIgnoreCase);
    }
}

public sealed class GamingSettings
{
    public bool IsGamingModeEnabled { get; set; }
    public GamingSelectionProfile SelectionProfile { get; set; }
    public string? ManualOverrideResolverId { get; set; }
    public string ActiveGamingProfileId { get; set; } = BuiltInGamingProfiles.GeneralGamingId;
    public List<GamingPlatformProfile> CustomGamingProfiles { get; set; } = [];

    internal void Normalize()
    {
        if (!Enum.IsDefined(SelectionProfile)) SelectionProfile = default;
        if (string.IsNullOrWhiteSpace(ManualOverrideResolverId)) ManualOverrideResolverId = null;
        if (string.IsNullOrWhiteSpace(ActiveGamingProfileId)) ActiveGamingProfileId = BuiltInGamingProfiles.GeneralGamingId;
        CustomGamingProfiles ??= [];
    }
}

public sealed class CacheSettings
{
    public bool IsCacheEnabled { get; set; } = true;
    public int MaxEntries { get; set; } = 4096;
    public bool EnablePrefetch { get; set; } = true;
    public bool EnableServeStale { get; set; } = true;
    public int MinPositiveTtlSeconds { get; set; } = 30;
    public int MaxPositiveTtlSeconds { get; set; } = 86400;
    public int NegativeTtlSeconds { get; set; } = 300;
    public int ServeStaleGraceSeconds { get; set; } = 3600;

    internal void Normalize()
    {
        MaxEntries = Math.Clamp(MaxEntries, 64, 65536);
        MinPositiveTtlSeconds = Math.Clamp(MinPositiveTtlSeconds, 0, 3600);
        MaxPositiveTtlSeconds = Math.Clamp(MaxPositiveTtlSeconds, MinPositiveTtlSeconds, 604800);
        NegativeTtlSeconds = Math.Clamp(NegativeTtlSeconds, 0, 86400);
        ServeStaleGraceSeconds = Math.Clamp(ServeStaleGraceSeconds, 0, 86400);
    }
}

public sealed class PerformanceSettings
{
    public MonitoringMode MonitoringMode { get; set; } = MonitoringMode.Balanced;
    public bool EnablePerformanceDiagnostics { get; set; }
    public LogLevelSetting LogLevel { get; set; } = LogLevelSetting.Information;
    public int LogRetentionDays { get; set; } = 7;

    internal void Normalize()
    {
        if (!Enum.IsDefined(MonitoringMode)) MonitoringMode = MonitoringMode.Balanced;
        if (!Enum.IsDefined(LogLevel)) LogLevel = LogLevelSetting.Information;
        LogRetentionDays = Math.Clamp(LogRetentionDays, 1, 90);
    }
}

public sealed class ResilienceSettings
{
    public FailoverPolicy Policy { get; set; } = FailoverPolicy.EncryptedOnly;
    public bool EnableAutoFailover { get; set; } = true;

    internal void Normalize()
    {
        if (!Enum.IsDefined(Policy)) Policy = FailoverPolicy.EncryptedOnly;
    }
}

public sealed class OperationModeSettings
{
    public AppOperationMode ActiveMode { get; set; } = AppOperationMode.Balanced;
    public AutoModeRulesSettings AutoRules { get; set; } = new();
    public Dictionary<AppOperationMode, OperationModeProfile> Profiles { get; set; } = [];

    /// <summary>
    /// The saved profile of a mode, or its default when none was saved. Auto has no profile of its
    /// own and reads Balanced's.
    /// </summary>
    public OperationModeProfile GetProfile(AppOperationMode mode)
    {
        if (mode == AppOperationMode.Auto)
            mode = AppOperationMode.Balanced;
        return Profiles.TryGetValue(mode, out var profile) && profile is not null ? profile : CreateDefaultProfile(mode);
    }

    public static OperationModeProfile CreateDefaultProfile(AppOperationMode mode)
    {
        var profile = new OperationModeProfile();
        switch (mode)
        {
            case AppOperationMode.Gaming:
                profile.EnableGamingEngine = true;
                profile.QueryTimeoutMs = 1500;
                profile.MonitoringMode = MonitoringMode.Silent;
                profile.MinimizeVisualEffects = true;
                break;
            case AppOperationMode.Security:
                profile.EnableAllBuiltInBlocklists = true;
                profile.ForceEncryptedOnly = true;
                profile.EnableDnsLeakGuard = true;
                profile.AutoBlockDetectedThreats = true;
                profile.MonitoringMode = MonitoringMode.Debug;
                break;
            case AppOperationMode.HighSpeed:
                profile.QueryTimeoutMs = 1200;
                profile.CacheMaxEntries = 16384;
                profile.VerifyProcessSignatures = false;
                profile.MonitoringMode = MonitoringMode.Silent;
                profile.MinimizeVisualEffects = true;
                break;
        }
        return profile;
    }

    internal void Normalize()
    {
        if (!Enum.IsDefined(ActiveMode)) ActiveMode = AppOperationMode.Balanced;
        AutoRules ??= new();
        AutoRules.Normalize();
        Profiles ??= [];
        foreach (var (mode, profile) in Profiles.ToList())
        {
            if (!Enum.IsDefined(mode) || mode == AppOperationMode.Auto || profile is null)
                Profiles.Remove(mode);
            else
                profile.Normalize(CreateDefaultProfile(mode));
        }
    }
}
