/*
 * Declares the core library's service contracts, with no behavior of their own: network snapshots,
 * DNS querying and failover, reverse-DNS caching, firewall, proxy and adapter DNS control, process
 * trust and threat checks, updates, gaming resolver selection, IP enrichment and telemetry. The
 * contracts hold no references to one another. They meet through shared model types, so
 * DnsResolverEndpoint, DnsQueryResult, ProtectedIpContext and FirewallSyncResult are what tie them
 * together. State changes are announced with .NET events, and many mutating members are
 * asynchronous with an optional CancellationToken.
 */
using System;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;
using GarleDex.Core.Security;

namespace GarleDex.Core.Interfaces
{
    public interface INetworkInfoService
    {
        /// <summary>
        /// Raised with plain EventArgs, so a subscriber that needs the new state reads it through
        /// GetSnapshot.
        /// </summary>
        event System.EventHandler NetworkChanged;
        NetworkSnapshot GetSnapshot();
    }

    /// <summary>
    /// QueryWithResilienceAsync takes the transport as queryExecutor, a delegate from one resolver
    /// and a token to that resolver's DnsQueryResult. A caller can therefore pass, for instance, a
    /// lambda over IDnsUpstreamClient.QueryAsync with its timeout bound in. preferredResolver and
    /// GetFailoverChain name the starting point and the resolvers that may follow it.
    /// </summary>
    public interface IDnsFailoverService
    {
        event System.EventHandler<FailoverEventEntry> FailoverOccurred;
        bool IsAutoFailoverEnabled { get; }
        FailoverPolicy CurrentPolicy { get; }
        IReadOnlyList<DnsResolverEndpoint> GetFailoverChain(DnsResolverEndpoint startingResolver);
        IReadOnlyList<FailoverEventEntry> GetFailoverHistory();
        NetworkRestrictionReport LastRestrictionReport { get; }
        /// <summary>
        /// Maps a resolver and a free-text error message onto DnsFailureCategory. Its values
        /// separate timeouts, port 53 over UDP or TCP, DoH, DoT and DNSCrypt handshakes, and IPv4
        /// or IPv6 connectivity.
        /// </summary>
        DnsFailureCategory ClassifyFailure(DnsResolverEndpoint resolver, string errorMessage);
        Task<DnsQueryResult> QueryWithResilienceAsync(ReadOnlyMemory<byte> queryWire, DnsResolverEndpoint preferredResolver, Func<DnsResolverEndpoint, CancellationToken, Task<DnsQueryResult>> queryExecutor, CancellationToken cancellationToken = default);
        Task<NetworkRestrictionReport> DiagnoseNetworkRestrictionsAsync(CancellationToken cancellationToken = default);
        void ClearHistory();
    }

    /// <summary>
    /// Addresses are written as System.Net.IPAddress but looked up by TryResolve as a string.
    /// GetIpsForDomain answers the opposite direction, from domain to addresses.
    /// </summary>
    public interface IDnsReverseLookupCache
    {
        int Count { get; }
        void Record(System.Net.IPAddress ip, string domain, uint ttlSeconds);
        /// <summary>
        /// Bulk form of Record: one queried domain with every answer address and its TTL in
        /// seconds.
        /// </summary>
        void RecordFromDnsPacket(string queryDomain, IReadOnlyList<(System.Net.IPAddress Address, uint TtlSeconds)> answers);
        bool TryResolve(string ip, out string domain);
        IReadOnlyList<string> GetIpsForDomain(string domain);
        /// <summary>
        /// GetSnapshot and ImportSnapshot share ReverseDnsMapping, so one instance's snapshot can
        /// seed another. maxItems caps a snapshot at 800 entries unless the caller passes another
        /// limit.
        /// </summary>
        IReadOnlyList<ReverseDnsMapping> GetSnapshot(int maxItems = 800);
        void ImportSnapshot(IEnumerable<ReverseDnsMapping> mappings);
        void Clear();
    }

    /// <summary>
    /// Protocol reports which DnsProtocol a client speaks, so a caller can match clients to
    /// resolvers. The raw wire query, the resolver and the timeout all arrive with each call.
    /// </summary>
    public interface IDnsUpstreamClient
    {
        DnsProtocol Protocol { get; }
        Task<DnsQueryResult> QueryAsync(ReadOnlyMemory<byte> queryWire, DnsResolverEndpoint resolver, TimeSpan timeout, CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// Client-side entry point for firewall work. Unlike the IWindowsFirewallManager methods, these
    /// take no ProtectedIpContext.
    /// </summary>
    public interface IFirewallBlocklistCoordinator
    {
        /// <summary>
        /// Takes just the IP rule list, while SyncSecurityAsync carries the broader
        /// FirewallSyncRequestPayload from the IPC contracts.
        /// </summary>
        Task<FirewallSyncResult> SyncAsync(IReadOnlyList<BlockedIpRule> rules, CancellationToken cancellationToken = default);
        Task<FirewallSyncResult> SyncSecurityAsync(FirewallSyncRequestPayload payload, CancellationToken cancellationToken = default);
        Task<FirewallSyncResult> ClearLockdownAndLeakGuardAsync(CancellationToken cancellationToken = default);
        Task<FirewallSyncResult> ClearAllAsync(CancellationToken cancellationToken = default);
        Task<FirewallStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken = default);
        /// <summary>
        /// Returns no result, so a caller sees only completion or an exception.
        /// </summary>
        Task PullReverseDnsFromServiceIfConnectedAsync(CancellationToken cancellationToken = default);
    }

    public interface IProcessTrustInspector
    {
        /// <summary>
        /// processName is optional, so the executable path is the one required input for a
        /// ProcessTrustInfo.
        /// </summary>
        ProcessTrustInfo Inspect(string executablePath, string? processName = null);
    }

    public interface IStartupService
    {
        bool IsRegistered();
        /// <summary>
        /// Both flags arrive together, so a caller disabling startup still supplies a
        /// startMinimized value.
        /// </summary>
        void SetRegistration(bool enabled, bool startMinimized);
    }

    public interface IThreatIntelligenceService
    {
        ThreatIntelStatus GetStatus();
        /// <summary>
        /// Takes the address as text plus the same ProtectedIpContext type that the firewall
        /// manager's sync methods require.
        /// </summary>
        bool TryMatch(string ipText, ProtectedIpContext protectedContext, out ThreatIntelMatch match);
        Task<ThreatIntelStatus> RefreshFeedsAsync(CancellationToken cancellationToken = default);
    }

    /// <summary>
    /// The model types chain the update steps: CheckForUpdatesAsync yields an UpdateCheckResult,
    /// and DownloadAndPrepareAsync takes an UpdateReleaseInfo and yields a PreparedUpdatePackage.
    /// LaunchPreparedUpdate takes that package and is synchronous, reporting failure through its
    /// bool result and errorMessage.
    /// </summary>
    public interface IUpdateService
    {
        string CurrentVersion { get; }
        Task<UpdateCheckResult> CheckForUpdatesAsync(bool includePrereleases = false, CancellationToken cancellationToken = default);
        Task<PreparedUpdatePackage> DownloadAndPrepareAsync(UpdateReleaseInfo release, IProgress<UpdateDownloadProgress>? progress = null, CancellationToken cancellationToken = default);
        bool LaunchPreparedUpdate(PreparedUpdatePackage package, out string? errorMessage);
        UpdateCheckResult LatestResult { get; }
        event System.EventHandler<UpdateCheckResult>? UpdateCheckCompleted;
    }

    /// <summary>
    /// RunBenchmarkAsync returns lists of ResolverBenchmarkResult, the type that BenchmarkCompleted
    /// carries. SelectBestBenchmarkResult picks one such result for a given GamingSelectionProfile,
    /// or returns null.
    /// </summary>
    public interface IGamingEngineService
    {
        event System.EventHandler GamingStateChanged;
        event System.EventHandler<IReadOnlyList<ResolverBenchmarkResult>>? BenchmarkCompleted;
        bool IsGamingModeEnabled { get; }
        bool IsSessionPinned { get; }
        GamingSelectionProfile SelectionProfile { get; }
        string? ManualOverrideResolverId { get; }
        GamingPlatformProfile GetActiveGamingProfile();
        IReadOnlyList<GamingPlatformProfile> GetGamingProfiles();
        IReadOnlyList<ResolverBenchmarkResult> GetLastBenchmarkResults();
        DnsResolverEndpoint GetSelectedGamingResolver();
        Task SetSelectionProfileAsync(GamingSelectionProfile profile, CancellationToken cancellationToken = default);
        Task SetManualOverrideResolverAsync(string? resolverId, CancellationToken cancellationToken = default);
        Task SetActiveGamingProfileAsync(string profileId, CancellationToken cancellationToken = default);
        /// <summary>
        /// The outcome comes back in the tuple, where Profile and ErrorMessage are both nullable.
        /// </summary>
        Task<(bool Success, GamingPlatformProfile? Profile, string? ErrorMessage)> AddCustomGamingProfileAsync(string name, IReadOnlyList<string> domains, string? preferredResolverId = null, CancellationToken cancellationToken = default);
        Task<bool> RemoveCustomGamingProfileAsync(string profileId, CancellationToken cancellationToken = default);
        /// <summary>
        /// Defaults to two rounds per domain. This overload's progress reports an unnamed (int,
        /// int, string) tuple, while the overload below reports a GamingBenchmarkProgress.
        /// </summary>
        Task<IReadOnlyList<ResolverBenchmarkResult>> RunBenchmarkAsync(int roundsPerDomain = 2, IProgress<(int, int, string)>? progress = null, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<ResolverBenchmarkResult>> RunBenchmarkAsync(int roundsPerDomain, IProgress<GamingBenchmarkProgress>? detailedProgress, CancellationToken cancellationToken = default);
        /// <summary>
        /// The profile is a parameter rather than being read from SelectionProfile, so a caller can
        /// score results under any profile.
        /// </summary>
        ResolverBenchmarkResult? SelectBestBenchmarkResult(IReadOnlyList<ResolverBenchmarkResult> results, GamingSelectionProfile profile);
        Task<(bool Success, string Message)> SetGamingModeAsync(bool enabled, CancellationToken cancellationToken = default);
    }

    public interface IIpEnrichmentService : IDisposable
    {
        event System.EventHandler<IpEnrichmentInfo> EnrichmentReady;
        bool TryGetCached(string ip, out IpEnrichmentInfo? info);
        /// <summary>
        /// EnqueueLookup returns nothing, so a lookup's outcome reaches callers only through
        /// EnrichmentReady or a later TryGetCached.
        /// </summary>
        void EnqueueLookup(string ip);

        void Pause();
        void Resume();
    }

    /// <summary>
    /// The primary and secondary getters return a non-null endpoint. GetByIdOrDefault accepts a
    /// null id and may return null.
    /// </summary>
    public interface IResolverLibraryService
    {
        event System.EventHandler LibraryChanged;
        event System.EventHandler<ResolverHealthStatus>? HealthUpdated;

        IReadOnlyList<DnsResolverEndpoint> GetAll();
        IReadOnlyList<DnsResolverEndpoint> GetEnabled();
        DnsResolverEndpoint? GetByIdOrDefault(string? resolverId);
        DnsResolverEndpoint GetPrimaryResolver();
        DnsResolverEndpoint GetSecondaryResolver();
        IReadOnlyList<string> GetGroups();
        ResolverHealthStatus GetHealth(string resolverId);
        IReadOnlyDictionary<string, ResolverHealthStatus> GetAllHealth();

        /// <summary>
        /// Add and update return the ResolverValidationResult alongside Success, and the returned
        /// Resolver is nullable for the failure case.
        /// </summary>
        Task<(bool Success, DnsResolverEndpoint? Resolver, ResolverValidationResult Validation)> AddCustomResolverAsync(DnsResolverEndpoint resolver, CancellationToken cancellationToken = default);
        Task<(bool Success, DnsResolverEndpoint? Resolver, ResolverValidationResult Validation)> UpdateResolverAsync(DnsResolverEndpoint resolver, CancellationToken cancellationToken = default);
        Task<bool> RemoveCustomResolverAsync(string resolverId, CancellationToken cancellationToken = default);
        Task SetResolverEnabledAsync(string resolverId, bool enabled, CancellationToken cancellationToken = default);
        Task SetResolverGroupAsync(string resolverId, string groupName, CancellationToken cancellationToken = default);
        Task AddGroupAsync(string groupName, CancellationToken cancellationToken = default);
        Task<(bool Success, string Message)> SetPrimaryResolverAsync(string resolverId, CancellationToken cancellationToken = default);
        Task<(bool Success, string Message)> SetSecondaryResolverAsync(string resolverId, CancellationToken cancellationToken = default);

        Task<ResolverHealthStatus> CheckHealthAsync(string resolverId, CancellationToken cancellationToken = default);
        Task<IReadOnlyList<ResolverHealthStatus>> CheckAllEnabledHealthAsync(CancellationToken cancellationToken = default);
        Task<IReadOnlyList<ResolverHealthStatus>> CheckAllEnabledHealthAsync(IProgress<ResolverProbeProgress>? progress, CancellationToken cancellationToken = default);

        /// <summary>
        /// Import returns an ImportedCount and a message along with Success; export returns the
        /// profile as a JSON string.
        /// </summary>
        string ExportProfileJson();
        Task<(bool Success, int ImportedCount, string Message)> ImportProfileJsonAsync(string json, CancellationToken cancellationToken = default);
    }

    public interface INetworkTelemetryService : IDisposable
    {
        event EventHandler<NetworkTelemetrySample> SampleReceived;
        bool IsActive { get; }
        void ConfigureTargets(string? primaryAdapterId, string? preferredPingHost);
        void Resume();
        void Pause();
        IReadOnlyList<NetworkTelemetrySample> GetRecentSamples();
    }

    public interface IWindowsDnsManager
    {
        bool HasActiveBackup();
        AdapterDnsBackupDocument? ReadBackup();
        /// <summary>
        /// connectivityProbe is an optional async check that yields a bool. The DNS and proxy
        /// managers share the same backup, restore and crash-recovery shape, here keyed by an
        /// optional adapter id.
        /// </summary>
        Task<WindowsDnsOperationResult> ApplyLocalProxyDnsAsync(string? targetAdapterId, string? ipv4Dns, string? ipv6Dns, Func<CancellationToken, Task<bool>>? connectivityProbe, CancellationToken cancellationToken = default);
        Task<WindowsDnsOperationResult> RestoreOriginalDnsAsync(string? targetAdapterId = null, CancellationToken cancellationToken = default);
        Task RecoverAfterCrashIfNeededAsync(bool proxyIsRunning, CancellationToken cancellationToken = default);
    }

    public interface IWindowsFirewallManager
    {
        /// <summary>
        /// Each managed rule family has a group name and a rule-name prefix that equals the group
        /// plus an underscore, for example GarleDex_Lockdown and GarleDex_Lockdown_. Constants
        /// inside an interface need C# 8 or later.
        /// </summary>
        const string RuleGroup = "GarleDex_IPBlock";
        const string RuleNamePrefix = "GarleDex_IPBlock_";
        const string AppRuleGroup = "GarleDex_AppBlock";
        const string AppRuleNamePrefix = "GarleDex_AppBlock_";
        const string DnsLeakRuleGroup = "GarleDex_DnsLeakGuard";
        const string DnsLeakRuleNamePrefix = "GarleDex_DnsLeakGuard_";
        const string LockdownRuleGroup = "GarleDex_Lockdown";
        const string LockdownRuleNamePrefix = "GarleDex_Lockdown_";

        Task<FirewallSyncResult> SyncRulesAsync(IReadOnlyList<BlockedIpRule> rules, ProtectedIpContext protectedContext, CancellationToken cancellationToken = default);
        Task<FirewallSyncResult> SyncSecurityPoliciesAsync(FirewallSyncRequestPayload payload, ProtectedIpContext protectedContext, CancellationToken cancellationToken = default);
        Task<FirewallSyncResult> ClearLockdownAndLeakGuardAsync(CancellationToken cancellationToken = default);
        Task<FirewallSyncResult> ClearAllManagedRulesAsync(CancellationToken cancellationToken = default);
        Task<FirewallStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken = default);
    }

    public interface IWindowsProxyManager
    {
        /// <summary>
        /// CanModifyCurrentUserProxy lets a caller check before applying. The PAC and manual modes
        /// both return WindowsProxyOperationResult and share the single RestoreOriginalProxyAsync.
        /// </summary>
        bool CanModifyCurrentUserProxy { get; }
        bool HasActiveBackup();
        WindowsProxyBackup? ReadBackup();
        Task<WindowsProxyOperationResult> ApplyPacProxyAsync(string pacUrl, CancellationToken cancellationToken = default);
        Task<WindowsProxyOperationResult> ApplyManualProxyAsync(string proxyServer, string? bypassList, CancellationToken cancellationToken = default);
        Task<WindowsProxyOperationResult> RestoreOriginalProxyAsync(CancellationToken cancellationToken = default);
        Task RecoverAfterCrashIfNeededAsync(bool proxyIsRunning, CancellationToken cancellationToken = default);
    }
}
