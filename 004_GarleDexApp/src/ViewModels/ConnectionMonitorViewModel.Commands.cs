/*
 * Implements the page's user commands. These block and unblock remote addresses, CIDR ranges and
 * executables, undo blocks by website name, manage notes and modal dialogs, sync or clear firewall
 * rules, refresh threat feeds and export rows to CSV. Most block-list edits follow one sequence.
 * Settings.Connections is changed through UpdateDeferred and HasUnsyncedFirewallChanges is set.
 * UnsyncedCount is bumped, then RebuildCompiledRules, RefreshManagedCollections and
 * RecomputeAllRowStatuses run so that the cached rules, the modal lists and each row's status
 * match settings. Rule edits are stored locally and reach Windows Firewall through _firewall when
 * a sync runs. Async commands set IsBusy, await off the UI thread and write results back through
 * RunOnUiAsync.
 */
using System.Globalization;
using System.Net;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GarleDex.App.Localization;
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;
using GarleDex.Core.Security;

namespace GarleDex.App.ViewModels;

public sealed partial class ConnectionMonitorViewModel
{
    /// <summary>
    /// Blocks the selected row's remote address. IpBlockerGuard checks it against the protected
    /// context built from the network snapshot, resolver library, DNS and bypass settings. A
    /// rejected or protected target only gets an error banner. A target that needs confirmation
    /// opens the CIDR modal prefilled instead of being blocked. Any other target goes straight to
    /// AddBlockedTarget.
    /// </summary>
    [RelayCommand]
    private void BlockSelectedIp()
    {
        if (SelectedConnection is null)
        {
            SetBanner(LocalizationManager.Instance.Get("Conn_Msg_NoSelection"), isError: true);
            return;
        }

        // '*' rows and text that IPAddress cannot parse are turned away here with the wildcard
        // message, so the guard below always gets a real address.
        if (SelectedConnection.RemoteIp == WildcardIp || !IPAddress.TryParse(SelectedConnection.RemoteIp, out _))
        {
            SetBanner(LocalizationManager.Instance.Get("Conn_Msg_CannotBlockUdpWildcard"), isError: true);
            return;
        }

        // The default note is the process name, or "Domain (Process)" when a domain is known. A
        // note already on the row takes precedence over it below.
        var noteCandidate = string.IsNullOrWhiteSpace(SelectedConnection.Domain)
            ? SelectedConnection.ProcessName
            : $"{SelectedConnection.Domain} ({SelectedConnection.ProcessName})";

        var protectedCtx = GetProtectedIpContext();
        var validation = IpBlockerGuard.Evaluate(SelectedConnection.RemoteIp, protectedCtx);
        // The "is not { } network" pattern both tests NormalizedNetwork for null and binds it. A
        // null network is treated as a rejection even when IsValid is true.
        if (!validation.IsValid || validation.IsProtectedViolation || validation.NormalizedNetwork is not { } network)
        {
            var reason = validation.Message ?? "Invalid target.";
            SetBanner(LocalizationManager.Instance.Format("Conn_Msg_ProtectedRejected", reason), isError: true);
            return;
        }

        // Risky targets are not blocked here. The modal opens with the canonical text, and
        // ConfirmBlockCidr adds the rule once the user sets IsRiskConfirmed. CancelModals runs
        // first, so this is the only open modal.
        if (validation.RequiresConfirmation)
        {
            CancelModals();
            // Setting CustomCidrInput runs OnCustomCidrInputChanged, which clears
            // PendingRiskWarning and IsRiskConfirmed. That is why the warning is assigned after
            // this line and not before it.
            CustomCidrInput = network.CanonicalText;
            CustomCidrNote = string.IsNullOrWhiteSpace(SelectedConnection.Note) ? noteCandidate : SelectedConnection.Note;
            PendingRiskWarning = validation.WarningMessage;
            IsRiskConfirmed = false;
            IsBlockCidrModalOpen = true;
            NotifyModalFlagsChanged();
            return;
        }

        var note = string.IsNullOrWhiteSpace(SelectedConnection.Note) ? noteCandidate : SelectedConnection.Note;
        AddBlockedTarget(network.CanonicalText, note);
    }

    [RelayCommand]
    private void UnblockSelectedIp()
    {
        if (SelectedConnection is null)
        {
            SetBanner(LocalizationManager.Instance.Get("Conn_Msg_NoSelection"), isError: true);
            return;
        }

        var target = SelectedConnection.RemoteIp;
        // RemoveExactTarget canonicalises the text through CidrNetwork and shows its own banner
        // when it removes a rule.
        if (RemoveExactTarget(target))
        {
            return;
        }

        // No exact rule matched. Next the code checks whether an enabled range still covers the
        // address, because removing a single-host rule would not unblock it.
        if (IPAddress.TryParse(target, out var parsedAddr))
        {
            // _compiledRules holds value tuples, so FirstOrDefault returns a default tuple with a
            // null Rule when nothing matches. The null check on Rule is the not-found test.
            var covering = _compiledRules.FirstOrDefault(r => r.Network.Contains(parsedAddr));
            if (covering.Rule is not null)
            {
                // The user is told which range covers the address, and the blocked-list modal
                // opens so that range can be removed there.
                SetBanner(LocalizationManager.Instance.Format("Conn_Msg_CoveredByCidr", target, covering.Rule.Target), isError: true);
                OpenBlockedListModal();
                return;
            }
        }

        SetBanner(
            LocalizationManager.Instance.Format("Conn_Modal_UnblockWeb_NoneFound", target, target),
            isError: false);
    }

    /// <summary>
    /// Adds a block rule for the selected row's executable, or re-enables an existing one.
    /// AppBlockerGuard validates and normalises the path. Existing rules are matched against that
    /// normalised path, ignoring case, so a disabled rule is flipped to enabled in place instead of
    /// being duplicated.
    /// </summary>
    [RelayCommand]
    private void BlockSelectedApp()
    {
        if (SelectedConnection is null)
        {
            SetBanner(LocalizationManager.Instance.Get("Conn_Msg_NoSelection"), isError: true);
            return;
        }

        var validation = AppBlockerGuard.Evaluate(SelectedConnection.ExecutablePath);
        if (!validation.IsValid || string.IsNullOrWhiteSpace(validation.NormalizedPath))
        {
            SetBanner(validation.ErrorMessage ?? "Cannot block selected process.", isError: true);
            return;
        }

        var exePath = validation.NormalizedPath;
        // When the row has no process name, the display name falls back to the file name of the
        // normalised path.
        var procName = string.IsNullOrWhiteSpace(SelectedConnection.ProcessName)
            ? Path.GetFileName(exePath)
            : SelectedConnection.ProcessName;

        var existing = _settings.Current.Connections.BlockedApps.FirstOrDefault(a =>
            string.Equals(a.ExecutablePath, exePath, StringComparison.OrdinalIgnoreCase));
        // An already enabled rule only gets an informational banner. Nothing is written and
        // UnsyncedCount stays as it is.
        if (existing is not null && existing.IsEnabled)
        {
            SetBanner(LocalizationManager.Instance.Format("Conn_Msg_AppAlreadyBlocked", procName), isError: false);
            return;
        }

        _settings.UpdateDeferred(s =>
        {
            if (existing is not null)
            {
                // existing was read from _settings.Current before the update. IndexOf finds it by
                // equality in the list passed to the delegate, and the entry is replaced by a
                // "with" copy because the rule value is not mutated.
                var index = s.Connections.BlockedApps.IndexOf(existing);
                s.Connections.BlockedApps[index] = existing with { IsEnabled = true };
            }
            else
            {
                s.Connections.BlockedApps.Add(
                    new BlockedAppRule
                    {
                        ExecutablePath = exePath,
                        ProcessName = procName,
                        Note = SelectedConnection.Note,
                        AddedAtUtc = DateTimeOffset.UtcNow,
                        IsEnabled = true,
                    });
            }

            // This marks settings as needing a firewall push. A successful SyncBlocklistAsync or
            // ClearAllFirewallRulesAsync resets the flag.
            s.Connections.HasUnsyncedFirewallChanges = true;
        });

        // UnsyncedCount counts pending edits for the Sync button label, not rules. Each edit here
        // adds one.
        UnsyncedCount++;
        RebuildCompiledRules();
        RefreshManagedCollections();
        RecomputeAllRowStatuses();
        SetBanner(LocalizationManager.Instance.Format("Conn_Msg_AppAdded", procName), isError: false);
    }

    /// <summary>
    /// Removes the app rule for the selected row's executable. A row without a path and a row whose
    /// path matches no rule both get the same "not blocked" banner. RemoveBlockedAppByPath shows
    /// the success banner itself.
    /// </summary>
    [RelayCommand]
    private void UnblockSelectedApp()
    {
        if (SelectedConnection is null)
        {
            SetBanner(LocalizationManager.Instance.Get("Conn_Msg_NoSelection"), isError: true);
            return;
        }

        if (string.IsNullOrWhiteSpace(SelectedConnection.ExecutablePath))
        {
            SetBanner(LocalizationManager.Instance.Format("Conn_Msg_AppNotBlocked", SelectedConnection.ProcessName), isError: false);
            return;
        }

        if (!RemoveBlockedAppByPath(SelectedConnection.ExecutablePath))
        {
            SetBanner(LocalizationManager.Instance.Format("Conn_Msg_AppNotBlocked", SelectedConnection.ProcessName), isError: false);
        }
    }

    /// <summary>
    /// Opens the CIDR modal prefilled with the selected remote address, which is empty for '*' or
    /// when nothing is selected, and with the row's domain as the note. The resets after
    /// CustomCidrInput repeat what its change handler does. The toolkit calls that handler only
    /// when the value actually changes, so reopening with the same address would otherwise keep
    /// stale state.
    /// </summary>
    [RelayCommand]
    private void OpenBlockCidrModal()
    {
        CancelModals();
        CustomCidrInput = SelectedConnection?.RemoteIp is { Length: > 0 } ip && SelectedConnection.RemoteIp != WildcardIp
            ? SelectedConnection.RemoteIp
            : string.Empty;
        CustomCidrNote = SelectedConnection?.Domain ?? string.Empty;
        CidrValidationError = null;
        PendingRiskWarning = null;
        IsRiskConfirmed = false;
        IsBlockCidrModalOpen = true;
        NotifyModalFlagsChanged();
    }

    /// <summary>
    /// Validates the typed address or CIDR on every click. For a risky target the first click only
    /// shows the warning. The rule is added when the user has ticked IsRiskConfirmed and clicks
    /// again. Invalid input shows the guard's message, wrapped in the protected-rejection text when
    /// IsProtectedViolation is set.
    /// </summary>
    [RelayCommand]
    private void ConfirmBlockCidr()
    {
        var protectedCtx = GetProtectedIpContext();
        var validation = IpBlockerGuard.Evaluate(CustomCidrInput, protectedCtx);
        if (!validation.IsValid || validation.NormalizedNetwork is not { } network)
        {
            CidrValidationError = validation.IsProtectedViolation
                ? LocalizationManager.Instance.Format("Conn_Msg_ProtectedRejected", validation.Message ?? string.Empty)
                : validation.Message;
            PendingRiskWarning = null;
            return;
        }

        if (validation.RequiresConfirmation && !IsRiskConfirmed)
        {
            PendingRiskWarning = validation.WarningMessage;
            CidrValidationError = null;
            return;
        }

        // The stored target is the guard's canonical text, not the raw input, so RemoveExactTarget
        // and the duplicate check compare like with like.
        AddBlockedTarget(network.CanonicalText, CustomCidrNote);
        CancelModals();
    }

    /// <summary>
    /// Opens the website-unblock modal prefilled with the selected row's domain, or empty when
    /// there is none.
    /// </summary>
    [RelayCommand]
    private void OpenUnblockWebsiteModal()
    {
        CancelModals();
        UnblockDomainInput = SelectedConnection?.Domain ?? string.Empty;
        UnblockWebsiteStatus = null;
        IsUnblockWebsiteModalOpen = true;
        NotifyModalFlagsChanged();
    }

    /// <summary>
    /// Removes every block rule whose network contains any address known for the typed domain.
    /// Addresses come from two sources: those the reverse-DNS cache holds for the name, and a fresh
    /// resolution through _dnsEngine. The HashSet of IPAddress drops duplicates between the two.
    /// Rules whose target no longer parses are kept.
    /// </summary>
    [RelayCommand]
    private async Task ExecuteUnblockWebsiteAsync()
    {
        // The trailing dot is stripped so that "name." and "name" are looked up the same way.
        // Blank input does nothing.
        var domain = UnblockDomainInput?.Trim().TrimEnd('.');
        if (string.IsNullOrWhiteSpace(domain))
        {
            return;
        }

        IsBusy = true;
        try
        {
            var matchedIps = new HashSet<IPAddress>();
            foreach (var ip in _reverseCache.GetIpsForDomain(domain))
            {
                if (IPAddress.TryParse(ip, out var parsed))
                {
                    matchedIps.Add(parsed);
                }
            }

            // ConfigureAwait(false) means the rest of the method may run off the UI thread. That
            // is why every property write below goes through RunOnUiAsync.
            var resolution = await _dnsEngine.ResolveHostAsync(domain, true).ConfigureAwait(false);
            foreach (var address in resolution)
            {
                matchedIps.Add(address);
            }

            var ipStrings = matchedIps.Select(ip => ip.ToString()).ToList();
            // When no addresses are found at all, the status shows "—" in place of an address
            // list, and settings are left untouched.
            if (matchedIps.Count == 0)
            {
                await RunOnUiAsync(() =>
                {
                    UnblockWebsiteStatus = LocalizationManager.Instance.Format(
                        "Conn_Modal_UnblockWeb_NoneFound",
                        domain,
                        "—");
                }).ConfigureAwait(false);

                return;
            }

            var removedCount = 0;
            // removedCount is assigned inside the delegate and read after UpdateAsync has been
            // awaited.
            await _settings.UpdateAsync(s =>
            {
                removedCount = s.Connections.BlockedRules.RemoveAll(rule =>
                {
                    if (!CidrNetwork.TryParse(rule.Target, out var net, out _))
                    {
                        return false;
                    }

                    // A rule is removed when its network contains at least one matched address.
                    // With addresses A and B, a range holding only B is still removed.
                    return matchedIps.Any(net.Contains);
                });

                if (removedCount > 0)
                {
                    s.Connections.HasUnsyncedFirewallChanges = true;
                }
            }).ConfigureAwait(false);

            await RunOnUiAsync(() =>
            {
                if (removedCount > 0)
                {
                    // Every removed rule adds one to UnsyncedCount, so removing 3 rules raises the
                    // count by 3.
                    UnsyncedCount += removedCount;
                    RebuildCompiledRules();
                    RefreshManagedCollections();
                    RecomputeAllRowStatuses();
                    var message = LocalizationManager.Instance.Format(
                        "Conn_Modal_UnblockWeb_Removed",
                        removedCount,
                        domain);
                    UnblockWebsiteStatus = message;
                    SetBanner(message, isError: false);
                }
                else
                {
                    // When nothing was removed, the status lists at most six of the addresses that
                    // were checked.
                    UnblockWebsiteStatus = LocalizationManager.Instance.Format(
                        "Conn_Modal_UnblockWeb_NoneFound",
                        domain,
                        string.Join(", ", ipStrings.Take(6)));
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            // IsBusy is reset in finally on the UI thread, so it clears even when resolution or
            // the settings update throws.
            await RunOnUiAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Rebuilds the managed lists from settings before the modal opens, so it shows the persisted
    /// rules, including disabled ones.
    /// </summary>
    [RelayCommand]
    private void OpenBlockedListModal()
    {
        CancelModals();
        RefreshManagedCollections();
        IsBlockedListModalOpen = true;
        NotifyModalFlagsChanged();
    }

    /// <summary>
    /// Uses the same refresh-then-open steps as the blocked-list modal, for the app rules.
    /// </summary>
    [RelayCommand]
    private void OpenBlockedAppsModal()
    {
        CancelModals();
        RefreshManagedCollections();
        IsBlockedAppsModalOpen = true;
        NotifyModalFlagsChanged();
    }

    /// <summary>
    /// Removal by the text the managed list shows. RemoveExactTarget canonicalises it before
    /// matching.
    /// </summary>
    [RelayCommand]
    private void RemoveBlockedRule(string? target)
    {
        if (!string.IsNullOrWhiteSpace(target))
        {
            RemoveExactTarget(target);
        }
    }

    /// <summary>
    /// Flips IsEnabled on the rule whose target matches case-insensitively. A disabled rule stays
    /// in settings, but RebuildCompiledRules leaves it out, so rows it covered return to Active.
    /// </summary>
    [RelayCommand]
    private void ToggleBlockedRule(string? target)
    {
        if (string.IsNullOrWhiteSpace(target))
        {
            return;
        }

        var changed = false;
        // changed is read right after UpdateDeferred returns. The refresh steps run only if the
        // delegate found the rule.
        _settings.UpdateDeferred(s =>
        {
            var index = s.Connections.BlockedRules.FindIndex(r =>
                string.Equals(r.Target, target, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                var rule = s.Connections.BlockedRules[index];
                s.Connections.BlockedRules[index] = rule with { IsEnabled = !rule.IsEnabled };
                s.Connections.HasUnsyncedFirewallChanges = true;
                changed = true;
            }
        });
        if (changed)
        {
            UnsyncedCount++;
            RebuildCompiledRules();
            RefreshManagedCollections();
            RecomputeAllRowStatuses();
        }
    }

    /// <summary>
    /// RemoveBlockedAppByPath compares against Path.GetFullPath of the argument, ignoring case.
    /// </summary>
    [RelayCommand]
    private void RemoveBlockedApp(string? executablePath)
    {
        if (!string.IsNullOrWhiteSpace(executablePath))
        {
            RemoveBlockedAppByPath(executablePath);
        }
    }

    /// <summary>
    /// Works the same way as ToggleBlockedRule, but for app rules keyed by executable path.
    /// </summary>
    [RelayCommand]
    private void ToggleBlockedApp(string? executablePath)
    {
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            return;
        }

        var changed = false;
        _settings.UpdateDeferred(s =>
        {
            var index = s.Connections.BlockedApps.FindIndex(a =>
                string.Equals(a.ExecutablePath, executablePath, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                var app = s.Connections.BlockedApps[index];
                s.Connections.BlockedApps[index] = app with { IsEnabled = !app.IsEnabled };
                s.Connections.HasUnsyncedFirewallChanges = true;
                changed = true;
            }
        });
        if (changed)
        {
            UnsyncedCount++;
            RebuildCompiledRules();
            RefreshManagedCollections();
            RecomputeAllRowStatuses();
        }
    }

    /// <summary>
    /// Asks the firewall coordinator to remove its rules. Only if that succeeds does it empty both
    /// block lists, turn off the DNS leak guard and lockdown state, and reset the unsynced flag and
    /// count. On failure settings are left as they are and the coordinator's message, or a
    /// fallback, is shown.
    /// </summary>
    [RelayCommand]
    private async Task ClearAllFirewallRulesAsync()
    {
        IsBusy = true;
        try
        {
            var result = await _firewall.ClearAllAsync().ConfigureAwait(false);
            await RunOnUiAsync(() =>
            {
                IsWindowsFirewallEnabled = result.IsWindowsFirewallEnabled;
                RequiresElevationHint = result.RequiresElevation;
                if (result.Success)
                {
                    _settings.UpdateDeferred(s =>
                    {
                        s.Connections.BlockedRules.Clear();
                        s.Connections.BlockedApps.Clear();
                        s.Connections.EnableDnsLeakGuard = false;
                        s.Connections.HasUnsyncedFirewallChanges = false;
                    });
                    // EnableDnsLeakGuard is set with persistence suppressed. This way
                    // OnEnableDnsLeakGuardChanged neither writes settings again nor starts another
                    // firewall sync, because settings were already updated above.
                    _suppressPreferencePersist = true;
                    try
                    {
                        EnableDnsLeakGuard = false;
                    }
                    finally
                    {
                        _suppressPreferencePersist = false;
                    }

                    IsLockdownActive = false;
                    UnsyncedCount = 0;
                    RebuildCompiledRules();
                    RefreshManagedCollections();
                    RecomputeAllRowStatuses();
                    SetBanner(LocalizationManager.Instance.Format("Conn_Msg_ClearedAll", result.RemovedRuleCount), isError: false);
                }
                else
                {
                    SetBanner(result.Message ?? "Failed to clear Windows Firewall rules.", isError: true);
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            await RunOnUiAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Requests the opposite of the current lockdown state. IsLockdownActive itself changes only
    /// when the firewall sync reports success.
    /// </summary>
    [RelayCommand]
    private async Task ToggleEmergencyLockdownAsync()
    {
        var nextState = !IsLockdownActive;
        await ApplySecurityShieldToggleAsync(isLeakToggle: false, desiredState: nextState).ConfigureAwait(false);
    }

    /// <summary>
    /// Refreshes the threat feeds and reports indicator, IP and CIDR counts. When LastError is set
    /// but IndicatorCount is above zero, the failure banner is shown without the error style. With
    /// zero indicators it is shown as an error.
    /// </summary>
    [RelayCommand]
    private async Task UpdateThreatFeedsAsync()
    {
        IsBusy = true;
        try
        {
            var status = await _threatIntel.RefreshFeedsAsync().ConfigureAwait(false);
            await RunOnUiAsync(() =>
            {
                // UpdateThreatFeedSummary rereads the service status, so the summary text updates
                // even when the refresh partly failed.
                UpdateThreatFeedSummary();
                if (string.IsNullOrWhiteSpace(status.LastError))
                {
                    SetBanner(
                        LocalizationManager.Instance.Format(
                            "Conn_Msg_ThreatFeedsUpdated",
                            status.IndicatorCount,
                            status.IpCount,
                            status.CidrCount),
                        isError: false);
                }
                else
                {
                    SetBanner(
                        LocalizationManager.Instance.Format("Conn_Msg_ThreatFeedsFailed", status.LastError),
                        isError: status.IndicatorCount == 0);
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            await RunOnUiAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Opens the AbuseIPDB check page for the selected address in the default browser. The address
    /// is parsed, reformatted by IPAddress and escaped before it enters the path. '*', empty or
    /// unparsable addresses do nothing.
    /// </summary>
    [RelayCommand]
    private void InspectIpAbuseIpDb()
    {
        if (SelectedConnection is not { RemoteIp.Length: > 0 } || !IPAddress.TryParse(SelectedConnection.RemoteIp, out var addr))
        {
            return;
        }

        OpenExternalUrl($"https://www.abuseipdb.com/check/{Uri.EscapeDataString(addr.ToString())}");
    }

    /// <summary>
    /// Works the same way as the AbuseIPDB command, but opens the VirusTotal address page.
    /// </summary>
    [RelayCommand]
    private void InspectIpVirusTotal()
    {
        if (SelectedConnection is not { RemoteIp.Length: > 0 } || !IPAddress.TryParse(SelectedConnection.RemoteIp, out var addr))
        {
            return;
        }

        OpenExternalUrl($"https://www.virustotal.com/gui/ip-address/{Uri.EscapeDataString(addr.ToString())}");
    }

    /// <summary>
    /// Prefills the note editor with the selected row's note key and current note. The key is the
    /// remote IP, or "Process:Port" for '*' rows, so notes for listeners are kept per process and
    /// port.
    /// </summary>
    [RelayCommand]
    private void OpenNotesModal()
    {
        CancelModals();
        if (SelectedConnection is not null)
        {
            NoteEditorIp = GetNoteStorageKey(SelectedConnection);
            NoteEditorText = SelectedConnection.Note;
        }
        else
        {
            NoteEditorIp = string.Empty;
            NoteEditorText = string.Empty;
        }

        RefreshManagedCollections();
        IsNotesModalOpen = true;
        NotifyModalFlagsChanged();
    }

    /// <summary>
    /// Saves the editor text under the trimmed key. PersistNoteForKey deletes the note when the
    /// text is blank. The editor fields are then cleared for the next entry.
    /// </summary>
    [RelayCommand]
    private void SaveNoteEntry()
    {
        var key = NoteEditorIp?.Trim();
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        PersistNoteForKey(key, NoteEditorText);
        NoteEditorIp = string.Empty;
        NoteEditorText = string.Empty;
    }

    /// <summary>
    /// Passing an empty note makes PersistNoteForKey remove the key from IpNotes.
    /// </summary>
    [RelayCommand]
    private void DeleteNoteEntry(string? key)
    {
        if (!string.IsNullOrWhiteSpace(key))
        {
            PersistNoteForKey(key, string.Empty);
        }
    }

    /// <summary>
    /// Closes every modal and clears the transient CIDR, risk and unblock state. Each open-modal
    /// command calls this first, so at most one modal flag is set at a time.
    /// </summary>
    [RelayCommand]
    private void CancelModals()
    {
        IsBlockCidrModalOpen = false;
        IsUnblockWebsiteModalOpen = false;
        IsBlockedListModalOpen = false;
        IsBlockedAppsModalOpen = false;
        IsNotesModalOpen = false;
        CidrValidationError = null;
        PendingRiskWarning = null;
        UnblockWebsiteStatus = null;
        IsRiskConfirmed = false;
        NotifyModalFlagsChanged();
    }

    /// <summary>
    /// Pushes the full persisted rule and app lists, plus the current DNS leak guard and lockdown
    /// flags, to the firewall coordinator. The lists are copied with ToList before the await. On
    /// success the unsynced flag and count reset. The banner reports applied and removed counts, or
    /// applied and rejected counts when the coordinator refused protected targets.
    /// </summary>
    [RelayCommand]
    private async Task SyncBlocklistAsync()
    {
        IsBusy = true;
        try
        {
            var conn = _settings.Current.Connections;
            var payload = new FirewallSyncRequestPayload(
                conn.BlockedRules.ToList(),
                conn.BlockedApps.ToList(),
                EnableDnsLeakGuard,
                IsLockdownActive);
            var result = await _firewall.SyncSecurityAsync(payload).ConfigureAwait(false);
            await RunOnUiAsync(() =>
            {
                IsWindowsFirewallEnabled = result.IsWindowsFirewallEnabled;
                RequiresElevationHint = result.RequiresElevation;
                if (result.Success)
                {
                    _settings.UpdateDeferred(s => s.Connections.HasUnsyncedFirewallChanges = false);
                    UnsyncedCount = 0;
                    var msg = result.RejectedProtectedCount > 0
                        ? LocalizationManager.Instance.Format(
                            "Conn_Msg_SyncedWithRejected",
                            result.AppliedRuleCount,
                            result.RejectedProtectedCount)
                        : LocalizationManager.Instance.Format(
                            "Conn_Msg_Synced",
                            result.AppliedRuleCount,
                            result.RemovedRuleCount);
                    SetBanner(msg, isError: false);
                }
                else
                {
                    SetBanner(result.Message ?? "Failed to sync Windows Firewall.", isError: true);
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            await RunOnUiAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Writes the rows currently in ConnectionsView to a file the user picks. The rows come in view
    /// order, after the LAN filter and search. Text fields go through CsvEscape and numbers use
    /// invariant culture. Times are converted to local time and formatted invariantly. The file is
    /// UTF-8 with a byte-order mark.
    /// </summary>
    [RelayCommand]
    private void ExportCsv()
    {
        var dialog = new SaveFileDialog
        {
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
            FileName = $"GarleDex-Connections-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
        };

        // ShowDialog returns a nullable bool, and cancelling or closing the dialog gives something
        // other than true.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        var rows = ConnectionsView.Cast<ConnectionRowViewModel>().ToList();
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("FirstSeen,LastSeen,Process,PID,Protocol,RemoteIP,Port,Count,Domain,Status,Organization,Trust,Threat,ExecutablePath,Note");
        foreach (var row in rows)
        {
            sb.Append(CsvEscape(row.FirstSeen.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))).Append(',')
              .Append(CsvEscape(row.LastSeen.LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture))).Append(',')
              .Append(CsvEscape(row.ProcessName)).Append(',')
              .Append(row.ProcessId.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(CsvEscape(row.ProtocolLabel)).Append(',')
              .Append(CsvEscape(row.RemoteIp)).Append(',')
              .Append(row.RemotePort.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(row.ConnectionCount.ToString(CultureInfo.InvariantCulture)).Append(',')
              .Append(CsvEscape(row.Domain)).Append(',')
              .Append(CsvEscape(row.StatusText)).Append(',')
              .Append(CsvEscape(row.Organization)).Append(',')
              .Append(CsvEscape(row.TrustBadgeText)).Append(',')
              .Append(CsvEscape(row.ThreatLabel)).Append(',')
              .Append(CsvEscape(row.ExecutablePath)).Append(',')
              .AppendLine(CsvEscape(row.Note));
        }

        File.WriteAllText(dialog.FileName, sb.ToString(), new System.Text.UTF8Encoding(true));
        SetBanner(LocalizationManager.Instance.Format("Conn_Msg_Exported", rows.Count, Path.GetFileName(dialog.FileName)), isError: false);
    }

    /// <summary>
    /// Copies the selected remote address. Clipboard.SetText can throw when another process holds
    /// the clipboard, and such a failure is only logged at debug level.
    /// </summary>
    [RelayCommand]
    private void CopySelectedIp()
    {
        if (SelectedConnection is null || string.IsNullOrWhiteSpace(SelectedConnection.RemoteIp))
        {
            return;
        }

        try
        {
            System.Windows.Clipboard.SetText(SelectedConnection.RemoteIp);
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Clipboard copy failed cleanly.");
        }
    }

    /// <summary>
    /// Raises EditNoteRequested so the view can begin editing the selected row's note.
    /// </summary>
    [RelayCommand]
    private void RequestEditNote()
    {
        if (SelectedConnection is not null)
        {
            EditNoteRequested?.Invoke(this, SelectedConnection);
        }
    }

    [RelayCommand]
    private void DismissProcessAlert() => NewProcessAlertText = null;

    [RelayCommand]
    private void DismissThreatAlert() => ThreatAlertText = null;

    /// <summary>
    /// Keys are collected with ToList first because Connections changes inside the loop. Rows are
    /// dropped from both _rowsByKey and Connections so the index and the list stay in step.
    /// </summary>
    [RelayCommand]
    private void ClearClosedConnections()
    {
        foreach (var key in Connections.Where(r => r.Status == ConnectionDisplayStatus.Closed).Select(r => r.Key).ToList())
        {
            if (_rowsByKey.TryGetValue(key, out var removed))
            {
                _rowsByKey.Remove(key);
                Connections.Remove(removed);
            }
        }

        // Refreshes the total and active counts after the removal.
        UpdateSummaryCounts();
    }
}
