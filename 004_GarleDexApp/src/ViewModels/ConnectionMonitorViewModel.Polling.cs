/*
 * Runs the polling loop that turns socket snapshots into grid rows. A DispatcherTimer tick calls
 * PollOnceAsync, which captures the snapshot and runs signature checks and threat lookups on a
 * worker thread. It then applies the result on the UI thread: sockets are grouped by row key,
 * existing rows are updated, new ones added, missing ones marked Closed, and the list is pruned to
 * MaxTrackedRows. The file also holds the status, domain and organisation lookups, the filter
 * predicate and the protected-address context cache that the commands share.
 */
using System.ComponentModel;
using System.Net;
using Microsoft.Extensions.Logging;
using GarleDex.App.Localization;
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;
using GarleDex.Core.Security;

namespace GarleDex.App.ViewModels;

public sealed partial class ConnectionMonitorViewModel
{
    /// <summary>
    /// async void is what the timer's event signature requires. Ticks are ignored while the page is
    /// not navigated to, the window is hidden, or the object is disposed.
    /// </summary>
    private async void OnPollTimerTick(object? sender, EventArgs e)
    {
        if (!_isNavigatedActive || !_isWindowVisible || _disposed)
        {
            return;
        }

        await PollOnceAsync().ConfigureAwait(false);
    }

    private async Task PollOnceAsync()
    {
        // _pollInFlight drops a tick that arrives while the previous poll is still awaiting. It is
        // reset in finally, so a failed poll does not block later ones.
        if (_pollInFlight || _disposed)
        {
            return;
        }

        _pollInFlight = true;
        try
        {
            _pollCycle++;
            // Reverse-DNS names are pulled from the service on odd cycles only, so every second
            // poll (1, 3, 5 …).
            if (_pollCycle % 2 == 1)
            {
                await _firewall.PullReverseDnsFromServiceIfConnectedAsync().ConfigureAwait(false);
            }

            // The preference flags are copied into locals before Task.Run, so the worker uses the
            // values that were current when this poll began.
            var verifySigs = VerifyProcessSignatures;
            var checkThreats = EnableThreatIntelligence;
            var snapshot = await Task.Run(() =>
            {
                var rawList = _monitor.CaptureSnapshot();
                // The dictionaries make each executable get inspected once and each address
                // matched once per poll. For example, ten sockets from one process cause a single
                // Inspect call.
                var trustByPath = new Dictionary<string, ProcessTrustInfo>(StringComparer.OrdinalIgnoreCase);
                var threatsByIp = new Dictionary<string, ThreatIntelMatch>(StringComparer.OrdinalIgnoreCase);
                ProtectedIpContext? protectedCtx = null;

                foreach (var raw in rawList)
                {
                    if (verifySigs && !string.IsNullOrWhiteSpace(raw.ExecutablePath) &&
                        !trustByPath.ContainsKey(raw.ExecutablePath))
                    {
                        trustByPath[raw.ExecutablePath] = _trustInspector.Inspect(raw.ExecutablePath, raw.ProcessName);
                    }

                    if (!checkThreats ||
                        raw.RemoteIp == WildcardIp ||
                        threatsByIp.ContainsKey(raw.RemoteIp))
                    {
                        continue;
                    }

                    // The protected context is built lazily, only once an address actually needs a
                    // threat check. GetProtectedIpContext also caches it for ten seconds.
                    protectedCtx ??= GetProtectedIpContext();
                    if (_threatIntel.TryMatch(raw.RemoteIp, protectedCtx, out var threat))
                    {
                        threatsByIp[raw.RemoteIp] = threat;
                    }
                }

                return (rawList, trustByPath, threatsByIp);
            }).ConfigureAwait(false);

            // The UI step rechecks _disposed and navigation, because either may have changed while
            // the worker ran.
            await RunOnUiAsync(() =>
            {
                if (_disposed || !_isNavigatedActive)
                {
                    return;
                }

                ApplySnapshotToUi(snapshot.rawList, snapshot.trustByPath, snapshot.threatsByIp);
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure ends only this poll, and the next tick starts a new one.
            _logger.LogDebug(ex, "Connection poll iteration failed cleanly.");
        }
        finally
        {
            _pollInFlight = false;
        }
    }

    /// <summary>
    /// Merges one snapshot into Connections. The whole snapshot is skipped while a cell or item is
    /// being edited, and the next poll applies a fresh one instead.
    /// </summary>
    private void ApplySnapshotToUi(
        IReadOnlyList<RawSocketConnection> rawList,
        Dictionary<string, ProcessTrustInfo> trustByPath,
        Dictionary<string, ThreatIntelMatch> threatsByIp)
    {
        if (IsEditingCell ||
            ConnectionsView is IEditableCollectionView { IsEditingItem: true } ||
            ConnectionsView is IEditableCollectionView { IsAddingNew: true })
        {
            return;
        }

        var now = DateTimeOffset.Now;
        var persistedNotes = _settings.Current.Connections.IpNotes;
        // Sockets sharing a row key are folded into one entry whose Count is how many there were.
        // Three sockets from one process to the same address and port give Count 3. The first
        // socket seen supplies the other fields.
        var snapshotAggregates = new Dictionary<string, (RawSocketConnection Raw, int Count)>(
            rawList.Count,
            StringComparer.OrdinalIgnoreCase);
        foreach (var raw in rawList)
        {
            var aggKey = BuildRowKey(raw);
            if (snapshotAggregates.TryGetValue(aggKey, out var existing))
            {
                snapshotAggregates[aggKey] = (existing.Raw, existing.Count + 1);
            }
            else
            {
                snapshotAggregates[aggKey] = (raw, 1);
            }
        }

        ConnectionRowViewModel? lastNewVisibleRow = null;
        var anyAdditions = false;
        // At most one threat is auto-blocked per snapshot: the first address that qualifies. The
        // block is applied after the loop, so AddBlockedTarget and its sync run once.
        string? threatBlockIp = null;
        string? threatBlockNote = null;

        foreach (var (key, agg) in snapshotAggregates)
        {
            var raw = agg.Raw;
            var isWildcardPeer = raw.RemoteIp == WildcardIp;
            // Sockets with no remote endpoint ("*", e.g. UDP listeners) are excluded from LAN
            // tagging, alerts and enrichment; every other row is treated as a remote endpoint.
            var isLanNumeric = !isWildcardPeer && CidrNetwork.IsLanOrLocalString(raw.RemoteIp);

            var status = EvaluateRowStatus(raw.RemoteIp, activeInSnapshot: true);
            var domain = ResolveDisplayDomain(raw.RemoteIp);
            var org = ResolveDisplayOrg(raw.RemoteIp, domain);
            var isAppBlocked = !string.IsNullOrWhiteSpace(raw.ExecutablePath) &&
                               _blockedAppPaths.Contains(raw.ExecutablePath);
            // Trust comes from the signature check when one ran for this path. Otherwise processes
            // named System or System Idle get a fixed TrustedSystem entry. Any other process keeps
            // a null trust, which new rows show as Unknown and existing rows leave unchanged.
            ProcessTrustInfo? trust = null;
            if (!string.IsNullOrWhiteSpace(raw.ExecutablePath) &&
                trustByPath.TryGetValue(raw.ExecutablePath, out var sigTrust))
            {
                trust = sigTrust;
            }
            else if (string.Equals(raw.ProcessName, "System", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(raw.ProcessName, "System Idle", StringComparison.OrdinalIgnoreCase))
            {
                trust = new ProcessTrustInfo(
                    raw.ProcessName,
                    ProcessTrustLevel.TrustedSystem,
                    "Microsoft Windows",
                    IsRiskyPath: false,
                    IsMasqueradingSystemBinary: false,
                    null);
            }

            var isThreat = threatsByIp.TryGetValue(raw.RemoteIp, out var threatMatch);
            string? threatLabel = isThreat && threatMatch is not null
                ? $"{threatMatch.Source} ({threatMatch.Category})"
                : null;

            if (isThreat && threatMatch is not null)
            {
                // The threat alert is raised only when the address is first added to
                // _alertedThreats. Later matches only update the row's flag and label.
                if (_alertedThreats.Add(raw.RemoteIp))
                {
                    ThreatAlertText = LocalizationManager.Instance.Format(
                        "Conn_Alert_ThreatDetected",
                        raw.ProcessName,
                        raw.RemoteIp,
                        threatMatch.Source,
                        threatMatch.Category);
                }

                // Auto-block skips addresses that an exact or range rule already covers, and any
                // address the guard rejects or marks as protected.
                if (AutoBlockDetectedThreats &&
                    threatBlockIp is null &&
                    status is not ConnectionDisplayStatus.BlockedIp and not ConnectionDisplayStatus.BlockedRange)
                {
                    var validation = IpBlockerGuard.Evaluate(raw.RemoteIp, GetProtectedIpContext());
                    if (validation.IsValid && !validation.IsProtectedViolation && validation.NormalizedNetwork is { } net)
                    {
                        threatBlockIp = net.CanonicalText;
                        threatBlockNote = $"{threatMatch.Source}: {threatMatch.Category} ({raw.ProcessName})";
                    }
                }
            }

            // The first applied snapshot records processes with external connections silently.
            // After _baselineCaptured is set, a process name not in _knownExternalProcesses raises
            // the new-process alert once and is then remembered. LAN and '*' rows are not counted.
            if (!isWildcardPeer && !isLanNumeric)
            {
                if (_baselineCaptured && AlertNewUnknownProcess && !_knownExternalProcesses.Contains(raw.ProcessName))
                {
                    _knownExternalProcesses.Add(raw.ProcessName);
                    var pretty = string.IsNullOrEmpty(domain) ? $"{raw.RemoteIp}:{raw.RemotePort}" : $"{domain} ({raw.RemoteIp}:{raw.RemotePort})";
                    NewProcessAlertText = LocalizationManager.Instance.Format("Conn_Alert_NewProcess", raw.ProcessName, pretty);
                }
                else
                {
                    _knownExternalProcesses.Add(raw.ProcessName);
                }
            }

            if (_rowsByKey.TryGetValue(key, out var existingRow))
            {
                var wasClosed = existingRow.Status == ConnectionDisplayStatus.Closed;
                existingRow.LastSeen = now;
                if (!string.Equals(existingRow.ProcessName, raw.ProcessName, StringComparison.Ordinal))
                {
                    existingRow.ProcessName = raw.ProcessName;
                }

                if (!string.IsNullOrWhiteSpace(raw.ExecutablePath) &&
                    !string.Equals(existingRow.ExecutablePath, raw.ExecutablePath, StringComparison.Ordinal))
                {
                    existingRow.ExecutablePath = raw.ExecutablePath;
                }

                // A row reopening from Closed adds the new sockets to its total, so 4 then 2 gives
                // 6. An open row keeps the highest count seen, so 4 then 2 stays 4.
                existingRow.ConnectionCount = wasClosed ? existingRow.ConnectionCount + agg.Count : Math.Max(existingRow.ConnectionCount, agg.Count);
                // Domain and organisation are overwritten only by non-empty values, so an earlier
                // lookup result is not blanked.
                if (!string.IsNullOrEmpty(domain))
                {
                    existingRow.Domain = domain;
                }

                if (!string.IsNullOrEmpty(org))
                {
                    existingRow.Organization = org;
                }

                // EvaluateRowStatus with activeInSnapshot true never returns Closed, so this step
                // also reopens a row that was Closed.
                if (existingRow.Status != status)
                {
                    existingRow.Status = status;
                }

                if (trust is not null)
                {
                    existingRow.TrustLevel = trust.Level;
                    existingRow.Publisher = trust.Publisher;
                    existingRow.RiskReason = trust.RiskReason;
                }

                existingRow.IsThreatMatch = isThreat;
                existingRow.ThreatLabel = threatLabel;
                existingRow.IsAppBlocked = isAppBlocked;
            }
            else
            {
                // The row's note callback persists edits under the row's note key. A note stored
                // earlier for that key is loaded right after construction.
                var row = new ConnectionRowViewModel(key, (r, text) => PersistNoteForKey(GetNoteStorageKey(r), text))
                {
                    FirstSeen = now,
                    LastSeen = now,
                    ProcessId = raw.ProcessId,
                    ProcessName = raw.ProcessName,
                    ExecutablePath = raw.ExecutablePath,
                    Protocol = raw.Protocol,
                    RemoteIp = raw.RemoteIp,
                    RemotePort = raw.RemotePort,
                    ConnectionCount = agg.Count,
                    Domain = domain,
                    Organization = org,
                    Status = status,
                    IsLan = isLanNumeric,
                    TrustLevel = trust?.Level ?? ProcessTrustLevel.Unknown,
                    Publisher = trust?.Publisher,
                    RiskReason = trust?.RiskReason,
                    IsThreatMatch = isThreat,
                    ThreatLabel = threatLabel,
                    IsAppBlocked = isAppBlocked,
                };

                var noteKey = GetNoteStorageKey(row);
                if (persistedNotes.TryGetValue(noteKey, out var initialNote))
                {
                    row.SetNoteSilent(initialNote);
                }

                _rowsByKey[key] = row;
                Connections.Add(row);
                anyAdditions = true;
                // Only rows that pass the current filter can be auto-scroll targets, and the last
                // one added wins.
                if (FilterConnection(row))
                {
                    lastNewVisibleRow = row;
                }
            }

            // Public addresses without a cached enrichment result are queued on every poll.
            // EnrichmentReady later fills in the matching rows.
            if (EnableOnlineLookup && !isWildcardPeer && !isLanNumeric && !_enrichment.TryGetCached(raw.RemoteIp, out _))
            {
                _enrichment.EnqueueLookup(raw.RemoteIp);
            }
        }

        // Mark disappeared connections as closed.
        foreach (var (key, row) in _rowsByKey)
        {
            if (!snapshotAggregates.ContainsKey(key) && row.Status != ConnectionDisplayStatus.Closed)
            {
                row.Status = ConnectionDisplayStatus.Closed;
            }
        }

        // The flag is set after the first full pass, so that pass only builds the new-process
        // baseline.
        _baselineCaptured = true;
        // Pruning runs after disappeared rows are marked Closed, so those rows are the first to
        // go.
        PruneHistoryIfNeeded();
        UpdateSummaryCounts();
        if (threatBlockIp is not null)
        {
            AddBlockedTarget(threatBlockIp, threatBlockNote, autoSyncIfRequested: true);
        }

        if (anyAdditions && AutoScroll && lastNewVisibleRow is not null && !IsEditingCell)
        {
            AutoScrollRequested?.Invoke(this, lastNewVisibleRow);
        }
    }

    /// <summary>
    /// Looks first in the reverse-DNS cache, then at the enrichment cache's ReverseDns. Returns
    /// empty when neither has a name, or for '*'.
    /// </summary>
    private string ResolveDisplayDomain(string remoteIp)
    {
        if (remoteIp == WildcardIp)
        {
            return string.Empty;
        }

        if (_reverseCache.TryResolve(remoteIp, out var domain))
        {
            return domain;
        }

        return _enrichment.TryGetCached(remoteIp, out var info) && !string.IsNullOrWhiteSpace(info.ReverseDns)
            ? info.ReverseDns
            : string.Empty;
    }

    /// <summary>
    /// Uses the first source that has a value. First comes the online enrichment organisation with
    /// its country in parentheses, then the offline database by address and domain, then the
    /// enrichment reverse-DNS name. An organisation "X" with country "DE" gives "X (DE)".
    /// </summary>
    private string ResolveDisplayOrg(string remoteIp, string? domain)
    {
        if (remoteIp == WildcardIp)
        {
            return string.Empty;
        }

        if (_enrichment.TryGetCached(remoteIp, out var info) && !string.IsNullOrWhiteSpace(info.Organization))
        {
            return string.IsNullOrWhiteSpace(info.Country)
                ? info.Organization
                : $"{info.Organization} ({info.Country})";
        }

        if (OfflineOrganizationDatabase.TryResolve(remoteIp, domain, out var offline))
        {
            return string.IsNullOrWhiteSpace(offline.CountryCode)
                ? offline.Organization
                : $"{offline.Organization} ({offline.CountryCode})";
        }

        // info is null here when the enrichment cache had no entry.
        return info is not null && !string.IsNullOrWhiteSpace(info.ReverseDns)
            ? info.ReverseDns!
            : string.Empty;
    }

    /// <summary>
    /// A single-host rule wins over ranges. The scan stops at the first single-host match, while
    /// range hits only set a flag, so an address covered by both a range and an exact rule reports
    /// BlockedIp. '*' and unparsable addresses are always Active.
    /// </summary>
    private ConnectionDisplayStatus EvaluateRowStatus(string remoteIp, bool activeInSnapshot)
    {
        if (!activeInSnapshot)
        {
            return ConnectionDisplayStatus.Closed;
        }

        if (remoteIp == WildcardIp || !IPAddress.TryParse(remoteIp, out var addr))
        {
            return ConnectionDisplayStatus.Active;
        }

        var exactHit = false;
        var cidrHit = false;
        foreach (var (_, network) in _compiledRules)
        {
            if (!network.Contains(addr))
            {
                continue;
            }

            if (network.IsSingleHost)
            {
                exactHit = true;
                break;
            }

            cidrHit = true;
        }

        if (exactHit)
        {
            return ConnectionDisplayStatus.BlockedIp;
        }

        return cidrHit ? ConnectionDisplayStatus.BlockedRange : ConnectionDisplayStatus.Active;
    }

    /// <summary>
    /// Closed rows stay Closed, and open rows are re-evaluated against the rebuilt _compiledRules.
    /// The app-block flag is refreshed on every row, open or closed.
    /// </summary>
    private void RecomputeAllRowStatuses()
    {
        foreach (var row in Connections)
        {
            if (row.Status != ConnectionDisplayStatus.Closed)
            {
                row.Status = EvaluateRowStatus(row.RemoteIp, activeInSnapshot: true);
            }

            row.IsAppBlocked = !string.IsNullOrWhiteSpace(row.ExecutablePath) &&
                               _blockedAppPaths.Contains(row.ExecutablePath);
        }

        UpdateSummaryCounts();
    }

    /// <summary>
    /// BlockedRuleCount here is the number of compiled rules, meaning enabled rules whose target
    /// parses.
    /// </summary>
    private void UpdateSummaryCounts()
    {
        TotalCount = Connections.Count;
        ActiveCount = Connections.Count(r => r.Status != ConnectionDisplayStatus.Closed);
        BlockedRuleCount = _compiledRules.Count;
        BlockedAppCount = _blockedAppPaths.Count;
    }

    /// <summary>
    /// Rebuilds the in-memory caches from settings. Enabled rules whose target parses become (rule,
    /// network) pairs, and enabled apps with a path go into the case-insensitive path set. Rules
    /// that fail to parse are skipped silently. This must run after any change to the lists and
    /// before statuses are recomputed.
    /// </summary>
    private void RebuildCompiledRules()
    {
        _compiledRules.Clear();
        foreach (var rule in _settings.Current.Connections.BlockedRules)
        {
            if (!rule.IsEnabled || !CidrNetwork.TryParse(rule.Target, out var network, out _))
            {
                continue;
            }

            _compiledRules.Add((rule, network));
        }

        _blockedAppPaths.Clear();
        foreach (var app in _settings.Current.Connections.BlockedApps)
        {
            if (app.IsEnabled && !string.IsNullOrWhiteSpace(app.ExecutablePath))
            {
                _blockedAppPaths.Add(app.ExecutablePath);
            }
        }

        BlockedRuleCount = _compiledRules.Count;
        BlockedAppCount = _blockedAppPaths.Count;
    }

    /// <summary>
    /// Rebuilds the three modal lists from settings: rules and apps newest first, notes by key
    /// ignoring case. Disabled entries are included.
    /// </summary>
    private void RefreshManagedCollections()
    {
        ManagedBlockedRules.Clear();
        foreach (var rule in _settings.Current.Connections.BlockedRules.OrderByDescending(r => r.AddedAtUtc))
        {
            ManagedBlockedRules.Add(new BlockedRuleItemViewModel(rule.Target, rule.Note, rule.AddedAtUtc, rule.IsEnabled));
        }

        ManagedBlockedApps.Clear();
        foreach (var app in _settings.Current.Connections.BlockedApps.OrderByDescending(a => a.AddedAtUtc))
        {
            ManagedBlockedApps.Add(new BlockedAppItemViewModel(
                app.ExecutablePath,
                app.ProcessName,
                app.Note,
                app.AddedAtUtc,
                app.IsEnabled));
        }

        ManagedNotes.Clear();
        foreach (var kv in _settings.Current.Connections.IpNotes.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
        {
            ManagedNotes.Add(new IpNoteItemViewModel(kv.Key, kv.Value));
        }
    }

    /// <summary>
    /// ThreatFeedSummaryText is a computed property with no generated notification tied to
    /// ThreatIndicatorCount, so it is raised here explicitly.
    /// </summary>
    private void UpdateThreatFeedSummary()
    {
        ThreatIndicatorCount = _threatIntel.GetStatus().IndicatorCount;
        OnPropertyChanged(nameof(ThreatFeedSummaryText));
    }

    /// <summary>
    /// Hides LAN rows when HideLanConnections is on. It then matches the trimmed search text as a
    /// case-insensitive substring of any listed field. An empty search shows every row that passes
    /// the LAN check.
    /// </summary>
    private bool FilterConnection(object obj)
    {
        if (obj is not ConnectionRowViewModel vm)
        {
            return false;
        }

        if (HideLanConnections && vm.IsLan)
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(SearchQuery))
        {
            return true;
        }

        var needle = SearchQuery.Trim();
        return vm.RemoteIp.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || vm.ProcessName.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || vm.Domain.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || vm.PortText.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || vm.ProtocolLabel.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || vm.Organization.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || vm.TrustBadgeText.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || (!string.IsNullOrEmpty(vm.ExecutablePath) &&
                   vm.ExecutablePath.Contains(needle, StringComparison.OrdinalIgnoreCase))
               || (!string.IsNullOrEmpty(vm.ThreatLabel) &&
                   vm.ThreatLabel.Contains(needle, StringComparison.OrdinalIgnoreCase))
               || vm.Note.Contains(needle, StringComparison.OrdinalIgnoreCase)
               || vm.StatusText.Contains(needle, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// ICollectionView.Refresh throws during an AddNew or EditItem transaction. In that case the
    /// refresh is recorded in _pendingFilterRefresh and replayed by NotifyEditingEnded.
    /// </summary>
    private void RefreshFilterSafe()
    {
        if (IsEditingCell)
        {
            _pendingFilterRefresh = true;
            return;
        }

        if (ConnectionsView is IEditableCollectionView { IsEditingItem: true } || ConnectionsView is IEditableCollectionView { IsAddingNew: true })
        {
            _pendingFilterRefresh = true;
            return;
        }

        ConnectionsView.Refresh();
    }

    /// <summary>
    /// When the list exceeds MaxTrackedRows, the excess is removed: Closed rows first, and the
    /// oldest LastSeen first within each group. At 2005 rows, 5 are dropped. Open rows go only when
    /// fewer Closed rows exist than the excess.
    /// </summary>
    private void PruneHistoryIfNeeded()
    {
        if (Connections.Count <= MaxTrackedRows)
        {
            return;
        }

        var removable = Connections
            .OrderBy(r => r.Status != ConnectionDisplayStatus.Closed ? 1 : 0)
            .ThenBy(r => r.LastSeen)
            .Take(Connections.Count - MaxTrackedRows)
            .ToList();

        foreach (var row in removable)
        {
            _rowsByKey.Remove(row.Key);
            Connections.Remove(row);
        }
    }

    /// <summary>
    /// The context is rebuilt at most once every 10 seconds. Changes to the network snapshot,
    /// resolver library, DNS or bypass settings, or the reverse cache show up within that window.
    /// </summary>
    private ProtectedIpContext GetProtectedIpContext()
    {
        if (_cachedProtectedContext is not null &&
            (DateTimeOffset.UtcNow - _protectedContextBuiltAt).TotalSeconds < 10)
        {
            return _cachedProtectedContext;
        }

        var settings = _settings.Current;
        _cachedProtectedContext = ProtectedIpContext.Build(
            _networkInfo.GetSnapshot(),
            _resolverLibrary.GetAll(),
            settings.Dns,
            settings.Bypass,
            _reverseCache);
        _protectedContextBuiltAt = DateTimeOffset.UtcNow;

        return _cachedProtectedContext;
    }

    /// <summary>
    /// Copies the coordinator's firewall, elevation and lockdown state into the view. Failures are
    /// only logged, and the previous values stay.
    /// </summary>
    private async Task RefreshFirewallStatusAsync()
    {
        try
        {
            var status = await _firewall.GetStatusAsync().ConfigureAwait(false);
            await RunOnUiAsync(() =>
            {
                IsWindowsFirewallEnabled = status.IsWindowsFirewallEnabled;
                RequiresElevationHint = status.RequiresElevation;
                IsLockdownActive = status.IsLockdownActive;
            }).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Could not query Windows Firewall status.");
        }
    }

    /// <summary>
    /// The event can arrive on any thread, so the row updates are queued to the UI thread. Rows
    /// with this address get the reverse-DNS name only if they had no domain, and their
    /// organisation is recomputed with the new data.
    /// </summary>
    private void OnEnrichmentReady(object? sender, IpEnrichmentInfo info)
    {
        _ = RunOnUiAsync(() =>
        {
            if (_disposed)
            {
                return;
            }

            foreach (var row in Connections)
            {
                if (!string.Equals(row.RemoteIp, info.Ip, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (string.IsNullOrWhiteSpace(row.Domain) && !string.IsNullOrWhiteSpace(info.ReverseDns))
                {
                    row.Domain = info.ReverseDns!;
                }

                var resolved = ResolveDisplayOrg(info.Ip, row.Domain);
                if (!string.IsNullOrWhiteSpace(resolved))
                {
                    row.Organization = resolved;
                }
            }
        });
    }
}
