/*
 * Keeps Windows Firewall block rules in step with a requested set of IP-block, app-block, DNS leak
 * guard and emergency lockdown policies, through late-bound COM calls on the firewall policy
 * object. A sync builds a name-keyed map of desired rules, lists the firewall rules that belong to
 * the managed groups, removes the ones that are unwanted or changed, and adds the missing ones.
 * The two clear operations remove either the leak-guard and lockdown groups only or all four
 * managed groups, and a status read counts managed rules per group. Every public operation runs
 * the blocking COM work on the thread pool under one semaphore. A status snapshot is cached for 30
 * seconds, and each modifying call clears that cache.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Logging;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;
using GarleDex.Core.Security;

namespace GarleDex.Infrastructure.Windows;

/// <summary>
/// Diff-based Windows Firewall sync via <c>HNetCfg.FwPolicy2</c> COM interfaces.
/// </summary>
public sealed class WindowsFirewallService : IWindowsFirewallManager, IDisposable
{
    /// <summary>
    /// Numeric values of the firewall API enumerations, passed as ints because every property is
    /// set by late binding rather than through typed interop.
    /// </summary>
    private const int NetFwRuleDirIn = 1;
    private const int NetFwRuleDirOut = 2;
    private const int NetFwActionBlock = 0;
    private const int NetFwIpProtocolTcp = 6;
    private const int NetFwIpProtocolUdp = 17;
    private const int NetFwIpProtocolAny = 256;
    /// <summary>
    /// All bits set, so the profile mask covers every firewall profile, including any the API adds
    /// later.
    /// </summary>
    private const int NetFwProfileAll = int.MaxValue;

    // 0x80070005 — E_ACCESSDENIED (COM marshals HRESULT as int)
    private const int AccessDeniedHResult = unchecked((int)0x80070005);

    /// <summary>
    /// One rule the sync wants to exist, stored under its rule name in the desired map. A null
    /// RemoteAddresses, RemotePorts or ApplicationName means that property is never set on the new
    /// rule.
    /// </summary>
    private sealed record DesiredRuleSpec(
        string Grouping,
        string Description,
        int Direction,
        int Protocol,
        string? RemoteAddresses,
        string? RemotePorts,
        string? ApplicationName);

    /// <summary>
    /// Snapshot of a managed rule found in the firewall. Only Enabled and Description are compared
    /// with the desired spec when deciding whether the rule can stay.
    /// </summary>
    private sealed record ExistingManagedRule(
        string Name,
        string Grouping,
        string Description,
        bool Enabled);

    // Cache firewall status snapshots for 30 seconds to avoid repeated COM enumeration
    private const int StatusCacheTtlMs = 30_000;

    private readonly ILogger<WindowsFirewallService> _logger;

    /// <summary>
    /// Last status snapshot, or null once any modifying call has started. It is paired with
    /// _cachedStatusTick and read without the gate on the fast path, hence the Volatile reads and
    /// writes.
    /// </summary>
    private FirewallStatusSnapshot? _cachedStatus;
    /// <summary>
    /// Environment.TickCount64 value at the moment _cachedStatus was filled. It measures the
    /// 30-second cache age and does not change when the wall clock is adjusted.
    /// </summary>
    private long _cachedStatusTick;

    // Serializes FwPolicy2 COM access across sync, clear and status calls
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>
    /// Initializes a new instance of the <see cref="WindowsFirewallService"/> class.
    /// </summary>
    /// <param name="logger">The logger.</param>
    public WindowsFirewallService(ILogger<WindowsFirewallService> logger)
    {
        _logger = logger;
    }

    /// <inheritdoc />
    public Task<FirewallSyncResult> SyncRulesAsync(
        IReadOnlyList<BlockedIpRule> rules,
        ProtectedIpContext protectedContext,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(protectedContext);
        // Builds a payload from the IP rules alone. The sync removes every managed rule it does
        // not rebuild, so the payload's default settings decide whether app-block, leak-guard and
        // lockdown rules survive this call.
        return SyncSecurityPoliciesAsync(new FirewallSyncRequestPayload(rules), protectedContext, cancellationToken);
    }

    /// <inheritdoc />
    public async Task<FirewallSyncResult> SyncSecurityPoliciesAsync(
        FirewallSyncRequestPayload payload,
        ProtectedIpContext protectedContext,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(protectedContext);

        // On other platforms it returns a failure result straight away and never touches the gate
        // or the cache.
        if (!OperatingSystem.IsWindows())
        {
            return new FirewallSyncResult(
                false,
                0,
                0,
                0,
                false,
                false,
                "Windows Firewall is only supported on Windows.");
        }

        // The gate is taken before the cache is cleared. A status read that is waiting on the gate
        // therefore rebuilds the snapshot after this sync, not from rules read before it.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Invalidate cache immediately upon modification attempt so UI never shows stale status
            Volatile.Write(ref _cachedStatus, null);
            // The COM work blocks, so it runs on the thread pool. The core method turns its own
            // failures, including cancellation inside the loops, into a result. Only a token
            // cancelled before the task starts surfaces as an exception here.
            return await Task.Run(() => SyncSecurityPoliciesCore(payload, protectedContext, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<FirewallSyncResult> ClearLockdownAndLeakGuardAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new FirewallSyncResult(
                false,
                0,
                0,
                0,
                false,
                false,
                "Windows Firewall is only supported on Windows.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Invalidate cache immediately upon modification attempt
            Volatile.Write(ref _cachedStatus, null);
            // Passing true removes only the leak-guard and lockdown groups and leaves IP and app
            // blocks in place.
            return await Task.Run(() => ClearMatchingGroupsCore(true, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<FirewallSyncResult> ClearAllManagedRulesAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new FirewallSyncResult(
                false,
                0,
                0,
                0,
                false,
                false,
                "Windows Firewall is only supported on Windows.");
        }

        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Invalidate cache immediately upon modification attempt
            Volatile.Write(ref _cachedStatus, null);
            // Passing false removes every rule of all four managed groups.
            return await Task.Run(() => ClearMatchingGroupsCore(false, cancellationToken), cancellationToken)
                .ConfigureAwait(false);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <inheritdoc />
    public async Task<FirewallStatusSnapshot> GetStatusAsync(CancellationToken cancellationToken = default)
    {
        if (!OperatingSystem.IsWindows())
        {
            return new FirewallStatusSnapshot(
                0,
                false,
                false,
                Array.Empty<string>(),
                "Windows Firewall is only supported on Windows.");
        }

        // Check cache first (no lock contention for dashboard updates)
        var cached = Volatile.Read(ref _cachedStatus);
        // Fast path without the gate. A snapshot younger than 30 seconds is returned as is. For
        // example, one stored at tick 100000 is served until tick 129999.
        if (cached != null &&
            (Environment.TickCount64 - Volatile.Read(ref _cachedStatusTick) < StatusCacheTtlMs))
        {
            return cached;
        }

        // On a cache miss, callers queue on the same gate as the modifying calls, so a status read
        // never enumerates rules while a sync is changing them.
        await _gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Re-check cache inside lock
            cached = Volatile.Read(ref _cachedStatus);
            // Checked again because another caller may have filled the cache while this one waited
            // on the gate.
            if (cached != null &&
                (Environment.TickCount64 - Volatile.Read(ref _cachedStatusTick) < StatusCacheTtlMs))
            {
                return cached;
            }

            // Failure snapshots from GetStatusCore are cached here as well, so an error is
            // reported again for up to 30 seconds without a new COM call.
            var fresh = await Task.Run(() => GetStatusCore(cancellationToken), cancellationToken)
                .ConfigureAwait(false);

            // The tick is written before the snapshot. A lock-free reader that sees the new
            // snapshot then also sees its new timestamp, not the age of an older entry.
            Volatile.Write(ref _cachedStatusTick, Environment.TickCount64);
            Volatile.Write(ref _cachedStatus, fresh);
            return fresh;
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Runs on a pool thread while the gate is held. Any exception ends in one of the two catch
    /// blocks and comes back as a failed result. Rules already removed before a failure or a
    /// cancellation stay removed.
    /// </summary>
    private FirewallSyncResult SyncSecurityPoliciesCore(
        FirewallSyncRequestPayload payload,
        ProtectedIpContext protectedContext,
        CancellationToken cancellationToken)
    {
        object? policy = null;
        object? rules = null;
        var firewallEnabled = true;
        try
        {
            // Late-bound COM types are resolved by ProgID. A missing registration throws and
            // becomes a failure result carrying the exception message.
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
                ?? throw new InvalidOperationException("Windows Firewall COM class HNetCfg.FwPolicy2 is not registered.");
            var ruleType = Type.GetTypeFromProgID("HNetCfg.FWRule")
                ?? throw new InvalidOperationException("Windows Firewall COM class HNetCfg.FWRule is not registered.");

            policy = Activator.CreateInstance(policyType)
                ?? throw new InvalidOperationException("Failed to instantiate HNetCfg.FwPolicy2.");

            // Read before anything else, so even the failure results below report the firewall
            // state whenever the read got that far. ReadIsFirewallEnabled itself never throws.
            firewallEnabled = ReadIsFirewallEnabled(policyType, policy);

            rules = InvokeGet(policyType, policy, "Rules")
                ?? throw new InvalidOperationException("Failed to obtain Windows Firewall rules collection.");
            var rulesType = rules.GetType();

            // Holds the raw targets of rejected entries. Only its count and contents go into the
            // result; no rule is built for them.
            var rejected = new List<string>();

            // 1. Build desired rule map keyed by precise, safe rule names
            var desired = new Dictionary<string, DesiredRuleSpec>(StringComparer.OrdinalIgnoreCase);

            foreach (var rule in payload.Rules)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A disabled entry gets no desired rule, so step 4 removes any rule that exists
                // for it.
                if (rule is null || !rule.IsEnabled) continue;

                // The target must be valid, outside the protected context, and normalized to a
                // network; otherwise it is rejected and logged.
                var result = IpBlockerGuard.Evaluate(rule.Target, protectedContext);
                if (!result.IsValid || result.IsProtectedViolation || result.NormalizedNetwork is not { } cidr)
                {
                    rejected.Add(rule.Target);
                    _logger.LogWarning("Rejected unsafe or invalid block target {Target}: {Reason}", rule.Target, result.Message);
                    continue;
                }

                // The key comes from the canonical network text. Two entries that normalize to the
                // same network write the same two dictionary keys, and the later entry's
                // description wins.
                var keyHash = BuildSafeRuleKey(cidr.CanonicalText);
                var note = string.IsNullOrWhiteSpace(rule.Note)
                    ? string.Empty
                    : rule.Note.Replace("\r", " ", StringComparison.Ordinal)
                               .Replace("\n", " ", StringComparison.Ordinal)
                               .Trim();
                // CR and LF are turned into spaces and the note is cut to 200 characters, so the
                // description stays a single line of bounded length.
                if (note.Length > 200) note = note[..200];

                var descSuffix = string.IsNullOrWhiteSpace(note) ? string.Empty : " - " + note;
                var description = $"Managed by GarleDex IP Blocker ({cidr.CanonicalText}){descSuffix}";

                // Each accepted target yields an outbound and an inbound rule with the same
                // description. appliedPairs below relies on these rules coming in pairs.
                desired[$"GarleDex_IPBlock_Out_{keyHash}"] = new DesiredRuleSpec(
                    "GarleDex_IPBlock",
                    description,
                    NetFwRuleDirOut,
                    NetFwIpProtocolAny,
                    cidr.FirewallRemoteAddress!,
                    null,
                    null);

                desired[$"GarleDex_IPBlock_In_{keyHash}"] = new DesiredRuleSpec(
                    "GarleDex_IPBlock",
                    description,
                    NetFwRuleDirIn,
                    NetFwIpProtocolAny,
                    cidr.FirewallRemoteAddress!,
                    null,
                    null);
            }

            // 2. Add App Block Rules
            if (payload.BlockedApps != null)
            {
                foreach (var appRule in payload.BlockedApps)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (appRule is null || !appRule.IsEnabled) continue;

                    // An entry is rejected when the path fails validation, is flagged as a
                    // protected system app, or normalizes to nothing. The rejected list then holds
                    // the process name, not the path.
                    var result = AppBlockerGuard.Evaluate(appRule.ExecutablePath);
                    if (!result.IsValid || result.IsProtectedSystemApp || string.IsNullOrWhiteSpace(result.NormalizedPath))
                    {
                        rejected.Add(appRule.ProcessName);
                        _logger.LogWarning("Rejected unsafe or invalid app block target {Path}: {Reason}", appRule.ExecutablePath, result.ErrorMessage);
                        continue;
                    }

                    // The hash keeps rule names apart for different paths that share a file name.
                    // The file-name part only makes the rule name readable.
                    var pathHash = ComputeShortHash(result.NormalizedPath);
                    // BuildSafeRuleKey is reused here on the bare file name. For example,
                    // "C:\Tools\my app.exe" gives "my_app" plus the 12-character path hash.
                    var safeName = BuildSafeRuleKey(Path.GetFileNameWithoutExtension(result.NormalizedPath));
                    var description = $"Managed by GarleDex App Blocker ({result.NormalizedPath})";

                    // Block both inbound and outbound for the application
                    desired[$"GarleDex_AppBlock_Out_{safeName}_{pathHash}"] = new DesiredRuleSpec(
                        "GarleDex_AppBlock",
                        description,
                        NetFwRuleDirOut,
                        NetFwIpProtocolAny,
                        null,
                        null,
                        result.NormalizedPath);

                    desired[$"GarleDex_AppBlock_In_{safeName}_{pathHash}"] = new DesiredRuleSpec(
                        "GarleDex_AppBlock",
                        description,
                        NetFwRuleDirIn,
                        NetFwIpProtocolAny,
                        null,
                        null,
                        result.NormalizedPath);
                }
            }

            // 3. Add DNS Leak Guard Rules
            if (payload.EnableDnsLeakGuard)
            {
                // The IPv4 and IPv6 range strings come from the allowed resolver list. An empty
                // string for a family means no leak-guard rules are created for it.
                var v4Ranges = IpRangeComplement.BuildDnsLeakBlockRangesV4(payload.AllowedDnsResolverIps);
                var v6Ranges = IpRangeComplement.BuildDnsLeakBlockRangesV6(payload.AllowedDnsResolverIps);

                // The hash of both range strings goes into the description. When the allowed
                // resolvers change, the description differs, and step 4 replaces the leak-guard
                // rules instead of keeping them.
                var hash = ComputeShortHash(v4Ranges + "|" + v6Ranges);
                var description = $"Managed by GarleDex DNS Leak Guard ({hash})";

                // Fixed rule names are used because there is at most one UDP and one TCP rule per
                // address family, each on remote ports 53 and 853.
                if (!string.IsNullOrWhiteSpace(v4Ranges))
                {
                    desired["GarleDex_DnsLeakGuard_Out_Udp53_V4"] = new DesiredRuleSpec(
                        "GarleDex_DnsLeakGuard",
                        description,
                        NetFwRuleDirOut,
                        NetFwIpProtocolUdp,
                        v4Ranges,
                        "53,853",
                        null);

                    desired["GarleDex_DnsLeakGuard_Out_Tcp53_853_V4"] = new DesiredRuleSpec(
                        "GarleDex_DnsLeakGuard",
                        description,
                        NetFwRuleDirOut,
                        NetFwIpProtocolTcp,
                        v4Ranges,
                        "53,853",
                        null);
                }

                if (!string.IsNullOrWhiteSpace(v6Ranges))
                {
                    desired["GarleDex_DnsLeakGuard_Out_Udp53_V6"] = new DesiredRuleSpec(
                        "GarleDex_DnsLeakGuard",
                        description,
                        NetFwRuleDirOut,
                        NetFwIpProtocolUdp,
                        v6Ranges,
                        "53,853",
                        null);

                    desired["GarleDex_DnsLeakGuard_Out_Tcp53_853_V6"] = new DesiredRuleSpec(
                        "GarleDex_DnsLeakGuard",
                        description,
                        NetFwRuleDirOut,
                        NetFwIpProtocolTcp,
                        v6Ranges,
                        "53,853",
                        null);
                }
            }
            
            // Lockdown adds four rules, inbound and outbound for each address family. Their
            // description is constant, so an unchanged enabled lockdown rule is kept as is by step
            // 4.
            if (payload.EnableEmergencyLockdown)
            {
                var v4 = IpRangeComplement.BuildLockdownBlockRangesV4();
                var v6 = IpRangeComplement.BuildLockdownBlockRangesV6();
                var description = "Managed by GarleDex Emergency Network Lockdown";

                desired["GarleDex_Lockdown_Out_V4"] = new DesiredRuleSpec(
                    "GarleDex_Lockdown",
                    description,
                    NetFwRuleDirOut,
                    NetFwIpProtocolAny,
                    v4,
                    null,
                    null);

                desired["GarleDex_Lockdown_In_V4"] = new DesiredRuleSpec(
                    "GarleDex_Lockdown",
                    description,
                    NetFwRuleDirIn,
                    NetFwIpProtocolAny,
                    v4,
                    null,
                    null);

                desired["GarleDex_Lockdown_Out_V6"] = new DesiredRuleSpec(
                    "GarleDex_Lockdown",
                    description,
                    NetFwRuleDirOut,
                    NetFwIpProtocolAny,
                    v6,
                    null,
                    null);

                desired["GarleDex_Lockdown_In_V6"] = new DesiredRuleSpec(
                    "GarleDex_Lockdown",
                    description,
                    NetFwRuleDirIn,
                    NetFwIpProtocolAny,
                    v6,
                    null,
                    null);
            }

            // 3. Enumerate existing GarleDex managed rules
            var existing = new Dictionary<string, ExistingManagedRule>(StringComparer.OrdinalIgnoreCase);
            // Every firewall rule is enumerated, but only those of the managed groups are
            // recorded. Each enumerated COM item is released in the finally block, whether or not
            // it is kept.
            foreach (var listed in (System.Collections.IEnumerable)rules)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var name = InvokeGet(listed.GetType(), listed, "Name") as string;
                    var grouping = InvokeGet(listed.GetType(), listed, "Grouping") as string;
                    // IsManagedRule can match on the group alone, so the name is checked too; a
                    // nameless rule could not be removed by name.
                    if (!IsManagedRule(name, grouping, transientOnly: false) || string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    // The COM property comes back as a variant. It is converted with a false
                    // fallback, so a null Enabled counts as disabled and the rule gets replaced.
                    var enabled = Convert.ToBoolean(
                        InvokeGet(listed.GetType(), listed, "Enabled") ?? false,
                        CultureInfo.InvariantCulture);
                    var description = InvokeGet(listed.GetType(), listed, "Description") as string;

                    // Names compare case-insensitively, as in the desired map, so a rule differing
                    // only in letter case still matches its spec.
                    existing[name] = new ExistingManagedRule(name, grouping!, description ?? string.Empty, enabled);
                }
                finally
                {
                    ReleaseCom(listed);
                }
            }

            // 4. Remove managed rules no longer desired or whose enabled/description state differs
            var removed = 0;
            var preserved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var (name, info) in existing)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A rule is kept only when its name is desired, it is enabled, and its description
                // matches ordinally. Any other managed rule is removed, even one with the right
                // name.
                if (desired.TryGetValue(name, out var spec) &&
                    info.Enabled &&
                    string.Equals(info.Description, spec.Description, StringComparison.Ordinal))
                {
                    preserved.Add(name);
                    continue;
                }

                // Removal happens after enumeration has finished, so the rules collection is not
                // modified while it is being iterated.
                InvokeMethod(rulesType, rules, "Remove", name);
                removed++;
            }

            // 5. Add missing or changed rules and sync baseline
            var added = 0;
            // Every desired rule not kept by step 4 is created fresh. This covers new names as
            // well as rules that step 4 just removed because they differed.
            foreach (var (ruleName, spec) in desired)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (preserved.Contains(ruleName))
                {
                    continue;
                }

                object? firewallRule = null;
                try
                {
                    // Each rule gets its own COM object, released in the finally block whether or
                    // not Add succeeds.
                    firewallRule = Activator.CreateInstance(ruleType)
                        ?? throw new InvalidOperationException("Failed to instantiate HNetCfg.FWRule.");

                    InvokeSet(ruleType, firewallRule, "Name", ruleName);
                    InvokeSet(ruleType, firewallRule, "Grouping", spec.Grouping);
                    InvokeSet(ruleType, firewallRule, "Description", spec.Description);
                    InvokeSet(ruleType, firewallRule, "Direction", spec.Direction);
                    InvokeSet(ruleType, firewallRule, "Action", NetFwActionBlock);
                    // Protocol is set before RemotePorts because the firewall API accepts ports
                    // only on TCP or UDP rules. The any-protocol rules never set ports.
                    InvokeSet(ruleType, firewallRule, "Protocol", spec.Protocol);

                    if (!string.IsNullOrWhiteSpace(spec.RemotePorts))
                        InvokeSet(ruleType, firewallRule, "RemotePorts", spec.RemotePorts);
                    if (!string.IsNullOrWhiteSpace(spec.RemoteAddresses))
                    {
                        InvokeSet(ruleType, firewallRule, "RemoteAddresses", spec.RemoteAddresses);
                    }
                    if (!string.IsNullOrWhiteSpace(spec.ApplicationName))
                    {
                        InvokeSet(ruleType, firewallRule, "ApplicationName", spec.ApplicationName);
                    }

                    // Every new rule applies to all profiles and all interface types, and it is
                    // enabled so that the next sync can keep it.
                    InvokeSet(ruleType, firewallRule, "Profiles", NetFwProfileAll);
                    InvokeSet(ruleType, firewallRule, "InterfaceTypes", "All");
                    InvokeSet(ruleType, firewallRule, "Enabled", true);

                    // Access denied and cancellation are excluded from the per-rule catch below.
                    // They abort the whole loop and reach the outer handlers, while any other
                    // failure only skips this rule and leaves it out of the added count.
                    InvokeMethod(rulesType, rules, "Add", firewallRule);
                    added++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException && !IsAccessDenied(ex))
                {
                    // Per-rule resilience: one bad rule must not abort the entire sync.
                    _logger.LogWarning(
                        ex,
                        "Failed to add Windows Firewall rule {RuleName}; continuing remaining rules.",
                        ruleName);
                }
                finally
                {
                    ReleaseCom(firewallRule);
                }
            }

            // IP and app specs always come in In/Out pairs, so half their count gives the number
            // of targets. For example, 3 IP targets and 1 app give 8 specs and 4 pairs. The count
            // is taken from the desired map, not from how many Adds succeeded.
            var appliedPairs = desired.Values.Count(v => string.Equals(v.Grouping, "GarleDex_IPBlock", StringComparison.OrdinalIgnoreCase) || string.Equals(v.Grouping, "GarleDex_AppBlock", StringComparison.OrdinalIgnoreCase)) / 2;

            _logger.LogInformation(
                "Windows Firewall security sync: appliedPairs={Pairs}, leakGuard={Leak}, lockdown={Lockdown}, added={Added}, removed={Removed}, rejected={Rejected}",
                appliedPairs, payload.EnableDnsLeakGuard, payload.EnableEmergencyLockdown, added, removed, rejected.Count);

            // The rejected list is attached only when it is non-empty. The added count is logged
            // but not returned.
            return new FirewallSyncResult(true, appliedPairs, removed, rejected.Count, firewallEnabled, false, null, rejected.Count > 0 ? rejected : null);
        }
        catch (Exception ex) when (IsAccessDenied(ex))
        {
            // Reached through IsAccessDenied, including COM errors wrapped by reflection. The true
            // flag in this result is set only in the access-denied branch.
            _logger.LogWarning(ex, "Windows Firewall modification requires Administrator privileges or the GarleDex background service.");
            return new FirewallSyncResult(
                false,
                0,
                0,
                0,
                firewallEnabled,
                true,
                "Administrator privileges or a running GarleDex Windows Service are required to modify Windows Firewall rules.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Windows Firewall sync failed.");
            // Every other failure, including an OperationCanceledException thrown inside the
            // loops, is logged and returned with its message rather than rethrown.
            return new FirewallSyncResult(false, 0, 0, 0, firewallEnabled, false, ex.Message);
        }
        finally
        {
            ReleaseCom(rules);
            ReleaseCom(policy);
        }
    }

    /// <summary>
    /// Collects the names of the matching managed rules in one pass and then removes them by name.
    /// The result reports the number of removed rules in the slot that a sync uses for its removed
    /// count.
    /// </summary>
    private FirewallSyncResult ClearMatchingGroupsCore(bool transientOnly, CancellationToken cancellationToken)
    {
        object? policy = null;
        object? rules = null;
        bool firewallEnabled = true;
        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
                ?? throw new InvalidOperationException("Windows Firewall COM class HNetCfg.FwPolicy2 is not registered.");
            policy = Activator.CreateInstance(policyType)
                ?? throw new InvalidOperationException("Failed to instantiate HNetCfg.FwPolicy2.");

            firewallEnabled = ReadIsFirewallEnabled(policyType, policy);

            rules = InvokeGet(policyType, policy, "Rules")
                ?? throw new InvalidOperationException("Failed to obtain Windows Firewall rules collection.");
            var rulesType = rules.GetType();

            // Names are gathered first and removed afterwards, so the COM collection is not
            // changed while it is being enumerated.
            var victims = new List<string>();
            foreach (var listed in (System.Collections.IEnumerable)rules)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var name = InvokeGet(listed.GetType(), listed, "Name") as string;
                    var grouping = InvokeGet(listed.GetType(), listed, "Grouping") as string;
                    // transientOnly limits the match to the leak-guard and lockdown groups; see
                    // IsManagedRule.
                    if (IsManagedRule(name, grouping, transientOnly) && !string.IsNullOrEmpty(name))
                    {
                        victims.Add(name);
                    }
                }
                finally
                {
                    ReleaseCom(listed);
                }
            }

            // A failure or cancellation here leaves the names already removed gone, and the result
            // reports none of them.
            foreach (var name in victims)
            {
                cancellationToken.ThrowIfCancellationRequested();
                InvokeMethod(rulesType, rules, "Remove", name);
            }

            _logger.LogInformation("Cleared {Count} GarleDex firewall rules (transientOnly={TransientOnly}).", victims.Count, transientOnly);
            // The count is the number of names collected. Since the loop above throws on any
            // failed Remove, reaching this line means all of them were removed.
            return new FirewallSyncResult(true, 0, victims.Count, 0, firewallEnabled, false, null);
        }
        catch (Exception ex) when (IsAccessDenied(ex))
        {
            // The access-denied result carries no log entry, unlike the same branch in the sync.
            return new FirewallSyncResult(
                false,
                0,
                0,
                0,
                firewallEnabled,
                true,
                "Administrator privileges or a running GarleDex Windows Service are required to remove Windows Firewall rules.");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed clearing Windows Firewall rules.");
            return new FirewallSyncResult(false, 0, 0, 0, firewallEnabled, false, ex.Message);
        }
        finally
        {
            ReleaseCom(rules);
            ReleaseCom(policy);
        }
    }

    /// <summary>
    /// Read-only walk of the rules collection. It sorts managed rules into groups and collects the
    /// distinct remote address strings of IP-block rules for display.
    /// </summary>
    private FirewallStatusSnapshot GetStatusCore(CancellationToken cancellationToken)
    {
        object? policy = null;
        object? rules = null;
        try
        {
            var policyType = Type.GetTypeFromProgID("HNetCfg.FwPolicy2")
                ?? throw new InvalidOperationException("Windows Firewall COM class HNetCfg.FwPolicy2 is not registered.");
            policy = Activator.CreateInstance(policyType)
                ?? throw new InvalidOperationException("Failed to instantiate HNetCfg.FwPolicy2.");

            var firewallEnabled = ReadIsFirewallEnabled(policyType, policy);

            rules = InvokeGet(policyType, policy, "Rules")
                ?? throw new InvalidOperationException("Failed to obtain Windows Firewall rules collection.");

            var addresses = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var managedCount = 0;
            var appManagedCount = 0;
            var leakGuardActive = false;
            var lockdownActive = false;

            // Each enumerated COM item is released in the finally block, including the ones
            // skipped as unmanaged.
            foreach (var listed in (System.Collections.IEnumerable)rules)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    var name = InvokeGet(listed.GetType(), listed, "Name") as string;
                    var grouping = InvokeGet(listed.GetType(), listed, "Grouping") as string;
                    if (!IsManagedRule(name, grouping, transientOnly: false) || string.IsNullOrEmpty(name))
                    {
                        continue;
                    }

                    // The checks run in a fixed order. Leak guard and lockdown only set flags, app
                    // blocks are counted, and any remaining managed rule is treated as an IP
                    // block.
                    if (IsGroupMatch(name, grouping, "GarleDex_DnsLeakGuard", "GarleDex_DnsLeakGuard_"))
                    {
                        leakGuardActive = true;
                    }
                    else if (IsGroupMatch(name, grouping, "GarleDex_Lockdown", "GarleDex_Lockdown_"))
                    {
                        lockdownActive = true;
                    }
                    else if (IsGroupMatch(name, grouping, "GarleDex_AppBlock", "GarleDex_AppBlock_"))
                    {
                        appManagedCount++;
                    }
                    else
                    {
                        // This counts rules, not targets. One IP-block target adds 2 here, because
                        // its In and Out rules are listed separately.
                        managedCount++;
                        var remote = InvokeGet(listed.GetType(), listed, "RemoteAddresses") as string;
                        if (!string.IsNullOrWhiteSpace(remote))
                        {
                            // The In and Out rules of one target are created from the same address
                            // string, and the set ignores case, so each target's address is
                            // normally listed once.
                            addresses.Add(remote);
                        }
                    }
                }
                finally
                {
                    ReleaseCom(listed);
                }
            }

            // Each count and flag here is built from the rules that were enumerated in this call.
            return new FirewallStatusSnapshot(managedCount, firewallEnabled, false, addresses.ToList(), null, leakGuardActive, lockdownActive, appManagedCount);
        }
        catch (Exception ex) when (IsAccessDenied(ex))
        {
            // When access is denied, the firewall is reported as enabled, the true flag marks the
            // denial, and no addresses are given.
            return new FirewallStatusSnapshot(0, true, true, Array.Empty<string>(), ex.Message);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Failed reading Windows Firewall status.");
            // Other errors are logged only at debug level, because this path is polled and the
            // snapshot already carries the message.
            return new FirewallStatusSnapshot(0, true, false, Array.Empty<string>(), ex.Message);
        }
        finally
        {
            ReleaseCom(rules);
            ReleaseCom(policy);
        }
    }

    /// <summary>
    /// A rule matches when its grouping equals the group name or its name starts with the group's
    /// prefix. Either one is enough, so a rule whose grouping was changed outside this service is
    /// still recognized by its name.
    /// </summary>
    private static bool IsGroupMatch(string? name, string? grouping, string expectedGroup, string expectedPrefix)
    {
        return string.Equals(grouping, expectedGroup, StringComparison.OrdinalIgnoreCase) ||
               (name != null && name.StartsWith(expectedPrefix, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Decides whether a firewall rule belongs to this service. Leak-guard and lockdown rules
    /// always match, while IP-block and app-block rules match only when transientOnly is false.
    /// </summary>
    private static bool IsManagedRule(string? name, string? grouping, bool transientOnly)
    {
        // Emergency Lockdown and DNS Leak Guard rules are transient,
        // so they are always included, also in transientOnly clears
        if (IsGroupMatch(name, grouping, "GarleDex_DnsLeakGuard", "GarleDex_DnsLeakGuard_") ||
            IsGroupMatch(name, grouping, "GarleDex_Lockdown", "GarleDex_Lockdown_"))
        {
            return true;
        }

        // With transientOnly set, IP-block and app-block rules are left out, so the
        // lockdown/leak-guard clear never touches persistent blocks.
        if (transientOnly)
        {
            return false;
        }

        return IsGroupMatch(name, grouping, "GarleDex_IPBlock", "GarleDex_IPBlock_") ||
               IsGroupMatch(name, grouping, "GarleDex_AppBlock", "GarleDex_AppBlock_");
    }

    /// <summary>
    /// Returns true if the firewall is enabled for any of the currently active profiles. Any
    /// failure, such as a denied read or a missing property, also returns true, so callers never
    /// report the firewall as off on an error.
    /// </summary>
    private static bool ReadIsFirewallEnabled(Type policyType, object policyObj)
    {
        try
        {
            var profiles = Convert.ToInt32(
                InvokeGet(policyType, policyObj, "CurrentProfileTypes") ?? 0,
                CultureInfo.InvariantCulture);
            // When no active profile type is reported, Private and Public are checked instead.
            if (profiles == 0)
            {
                // Private | Public
                profiles = 6;
            }

            // Domain, Private, Public
            var bits = new[]
            {
                1,
                2,
                4,
            };
            // Only the bits set in the active profile mask are queried. For example, a mask of 2
            // checks only the Private profile, and a mask of 5 checks Domain and then Public.
            foreach (var bit in bits)
            {
                // FirewallEnabled is an indexed property, so the profile bit is passed as the
                // index argument of the property get.
                if ((profiles & bit) == 0) continue;
                // Indexed property FirewallEnabled(int)
                if (Convert.ToBoolean(
                        policyType.InvokeMember(
                            "FirewallEnabled",
                            BindingFlags.GetProperty,
                            null,
                            policyObj,
                            new object[] { bit },
                            CultureInfo.InvariantCulture) ?? false,
                        CultureInfo.InvariantCulture))
                {
                    return true;
                }
            }

            return false;
        }
        catch (Exception)
        {
            // Assumes the firewall is enabled when its state cannot be read.
            return true;
        }
    }

    private static string BuildSafeRuleKey(string canonicalTarget)
    {
        var sb = new StringBuilder(canonicalTarget.Length);
        foreach (var ch in canonicalTarget)
        {
            sb.Append(char.IsLetterOrDigit(ch) || ch == '-' ? ch : '_');
        }

        // Strings of 48 characters or fewer are returned whole; longer ones lose everything from
        // the 49th character on.
        if (sb.Length <= 48) return sb.ToString();
        return sb.ToString()[..48];
    }

    /// <summary>
    /// Upper-cases the input so that letter case does not change the result, takes its SHA-256 and
    /// returns the first 6 bytes as 12 upper-case hex characters.
    /// </summary>
    private static string ComputeShortHash(string value)
    {
        var upper = value.ToUpperInvariant();
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(upper));
        return Convert.ToHexString(bytes.AsSpan(0, 6));
    }

    /// <summary>
    /// Late-bound property get on a COM object through IDispatch. Errors raised by the COM call
    /// arrive wrapped in TargetInvocationException, which IsAccessDenied unwraps.
    /// </summary>
    private static object? InvokeGet(Type type, object instance, string propertyName) =>
        type.InvokeMember(
            propertyName,
            BindingFlags.GetProperty,
            null,
            instance,
            null,
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Late-bound property set. The value is boxed into a one-element argument array, so ints and
    /// bools reach COM as variants.
    /// </summary>
    private static void InvokeSet(Type type, object instance, string propertyName, object value) =>
        type.InvokeMember(
            propertyName,
            BindingFlags.SetProperty,
            null,
            instance,
            new[] { value },
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Late-bound method call, used for Add and Remove on the rules collection.
    /// </summary>
    private static void InvokeMethod(Type type, object instance, string methodName, params object?[] args) =>
        type.InvokeMember(
            methodName,
            BindingFlags.InvokeMethod,
            null,
            instance,
            args,
            CultureInfo.InvariantCulture);

    /// <summary>
    /// Treats UnauthorizedAccessException, or a COMException whose code equals the access-denied
    /// HRESULT, as a denial.
    /// </summary>
    private static bool IsAccessDenied(Exception ex)
    {
        if (ex is UnauthorizedAccessException)
        {
            return true;
        }

        if (ex is COMException comEx && comEx.ErrorCode == AccessDeniedHResult)
        {
            return true;
        }

        // Reflection invocation wraps the COM error, so inner exceptions are checked recursively,
        // however many layers of wrapping there are.
        return ex is TargetInvocationException { InnerException: { } inner } && IsAccessDenied(inner);
    }

    /// <summary>
    /// Releases a runtime callable wrapper at once instead of waiting for finalization. Null and
    /// non-COM objects are ignored.
    /// </summary>
    private static void ReleaseCom(object? obj)
    {
        if (obj is not null && Marshal.IsComObject(obj))
        {
            try
            {
                // FinalReleaseComObject drops every reference count held by this wrapper, so the
                // object must not be used after this call. Errors are swallowed because this runs
                // in finally blocks.
                Marshal.FinalReleaseComObject(obj);
            }
            catch (Exception)
            {
                // best-effort
            }
        }
    }

    /// <inheritdoc />
    public void Dispose() => _gate.Dispose();
}
