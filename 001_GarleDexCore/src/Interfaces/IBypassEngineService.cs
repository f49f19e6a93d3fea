using GarleDex.Core.Models;

namespace GarleDex.Core.Interfaces;

/// <summary>
/// The smart bypass engine: a local proxy with a PAC server, its rules, direct exclusions and
/// learned hosts, and the tests the app runs against it.
/// </summary>
public interface IBypassEngineService
{
    event EventHandler<BypassRuntimeStats>? StateChanged;

    event EventHandler<BypassConnectionEvent>? ConnectionProcessed;

    BypassRuntimeStats GetStats();

    Task<(bool Success, string Message)> StartAsync(CancellationToken cancellationToken = default);

    Task StopAsync(CancellationToken cancellationToken = default);

    Task<(bool Success, string Message)> RestartAsync(CancellationToken cancellationToken = default);

    BypassMode ResolveModeForHost(string host);

    string GeneratePacScript();

    IReadOnlyList<BypassConnectionEvent> GetRecentEvents();

    void ClearRecentEvents();

    Task<BypassTestResult> TestDomainBypassAsync(string host, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<BypassTestResult>> TestMultipleDomainsAsync(IEnumerable<string> hosts, CancellationToken cancellationToken = default);

    Task<(bool Success, string Message)> DetectCloudflareWarpAsync(CancellationToken cancellationToken = default);

    Task<(bool Success, double LatencyMs, string Message)> TestUpstreamTunnelAsync(CancellationToken cancellationToken = default);

    IReadOnlyList<BypassRule> GetRules();

    Task<(bool Success, BypassRule Rule, string Message)> SaveRuleAsync(BypassRule rule, CancellationToken cancellationToken = default);

    Task<bool> DeleteRuleAsync(string ruleId, CancellationToken cancellationToken = default);

    Task SetRuleEnabledAsync(string ruleId, bool enabled, CancellationToken cancellationToken = default);

    Task ResetBuiltInRulesAsync(CancellationToken cancellationToken = default);

    IReadOnlyList<string> GetDirectExclusions();

    Task<(bool Success, string Message)> AddDirectExclusionAsync(string pattern, CancellationToken cancellationToken = default);

    Task<bool> RemoveDirectExclusionAsync(string pattern, CancellationToken cancellationToken = default);

    IReadOnlyList<LearnedHostEntry> GetLearnedHosts();

    void ClearLearnedHosts();

    Task<(bool Success, string Message)> PromoteLearnedHostAsync(string host, LearnedHostStrategy strategy, CancellationToken cancellationToken = default);

    Task RefreshSystemPacAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// Reads the machine's TCP and UDP connection tables with the owning process of each entry.
/// </summary>
public interface IConnectionMonitorService
{
    IReadOnlyList<RawSocketConnection> CaptureSnapshot();
}

/// <summary>
/// Arms a one-shot recovery entry that runs at the next boot if the program dies while it holds
/// system state (the key names the state, e.g. "dns"); disarmed once the state is restored.
/// </summary>
public interface IBootRecoveryRegistrar
{
    void Arm(string key);

    void Disarm(string key);

    void ClearAll();
}

/// <summary>
/// Lists browser policies that force the browser's own DNS-over-HTTPS past the local resolver.
/// </summary>
public interface IBrowserPolicyInspector
{
    IReadOnlyList<string> InspectConfiguredBrowserDohPolicies();
}

/// <summary>
/// Captures the machine and engine facts attached to a bug report.
/// </summary>
public interface IBugDiagnosticsCollector
{
    BugDiagnosticsSnapshot Capture();
}
