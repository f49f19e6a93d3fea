/*
 * Holds the shared steps behind the commands and polling: pushing a lockdown or DNS leak guard
 * change to the firewall, adding or removing address and app rules in settings, and saving notes.
 * Each rule edit keeps the same order: update settings, bump UnsyncedCount, rebuild the compiled
 * rules, refresh the modal lists, then recompute row statuses. That order matters because row
 * status is computed from _compiledRules, which would otherwise lag behind settings.
 */
using GarleDex.App.Localization;
using GarleDex.Core.Configuration;
using GarleDex.Core.Models;
using GarleDex.Core.Security;

namespace GarleDex.App.ViewModels;

public sealed partial class ConnectionMonitorViewModel
{
    /// <summary>
    /// Sends the whole rule set with one flag replaced by desiredState: the leak guard when
    /// isLeakToggle is true, lockdown otherwise. The other flag keeps its current value, so turning
    /// lockdown on with the guard off sends guard false, lockdown true. On success only lockdown is
    /// stored here, because the leak guard property and setting were already changed by
    /// OnEnableDnsLeakGuardChanged. On failure a leak toggle is reverted in both the property, with
    /// persistence suppressed, and settings.
    /// </summary>
    private async Task ApplySecurityShieldToggleAsync(bool isLeakToggle, bool desiredState)
    {
        IsBusy = true;
        try
        {
            var conn = _settings.Current.Connections;
            var payload = new FirewallSyncRequestPayload(
                conn.BlockedRules.ToList(),
                conn.BlockedApps.ToList(),
                isLeakToggle ? desiredState : EnableDnsLeakGuard,
                isLeakToggle ? IsLockdownActive : desiredState);
            var result = await _firewall.SyncSecurityAsync(payload).ConfigureAwait(false);
            await RunOnUiAsync(() =>
            {
                IsWindowsFirewallEnabled = result.IsWindowsFirewallEnabled;
                RequiresElevationHint = result.RequiresElevation;
                if (result.Success)
                {
                    if (!isLeakToggle)
                    {
                        IsLockdownActive = desiredState;
                        SetBanner(
                            LocalizationManager.Instance.Get(desiredState ? "Conn_Msg_LockdownEnabled" : "Conn_Msg_LockdownDisabled"),
                            isError: false);
                    }
                    else
                    {
                        SetBanner(
                            LocalizationManager.Instance.Get(
                                desiredState ? "Conn_Msg_DnsLeakGuardEnabled" : "Conn_Msg_DnsLeakGuardDisabled"),
                            isError: false);
                    }
                }
                else
                {
                    if (isLeakToggle)
                    {
                        _suppressPreferencePersist = true;
                        try
                        {
                            EnableDnsLeakGuard = !desiredState;
                        }
                        finally
                        {
                            _suppressPreferencePersist = false;
                        }

                        _settings.UpdateDeferred(s => s.Connections.EnableDnsLeakGuard = !desiredState);
                    }

                    SetBanner(result.Message ?? "Failed to update Windows Firewall security policy.", isError: true);
                }
            }).ConfigureAwait(false);
        }
        finally
        {
            await RunOnUiAsync(() => IsBusy = false).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Adds a rule for an already canonical target, or re-enables a disabled one. A re-enabled rule
    /// keeps its old note when no new note is given. A non-blank note is also written to IpNotes
    /// under the target text. With autoSyncIfRequested, SyncBlocklistAsync is started without being
    /// awaited; threat auto-blocking uses this.
    /// </summary>
    private void AddBlockedTarget(string canonicalTarget, string? note, bool autoSyncIfRequested = false)
    {
        var existing = _settings.Current.Connections.BlockedRules.FirstOrDefault(r =>
            string.Equals(r.Target, canonicalTarget, StringComparison.OrdinalIgnoreCase));
        // An already enabled rule gets an informational banner only. Nothing is written and the
        // unsynced count is not raised.
        if (existing is not null && existing.IsEnabled)
        {
            SetBanner(LocalizationManager.Instance.Format("Conn_Msg_RuleAlreadyBlocked", canonicalTarget), isError: false);
            return;
        }

        var trimmedNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        _settings.UpdateDeferred(s =>
        {
            if (existing is not null)
            {
                var index = s.Connections.BlockedRules.IndexOf(existing);
                s.Connections.BlockedRules[index] = existing with
                {
                    IsEnabled = true,
                    Note = trimmedNote ?? existing.Note,
                };
            }
            else
            {
                s.Connections.BlockedRules.Add(new BlockedIpRule
                {
                    Target = canonicalTarget,
                    Note = trimmedNote,
                    AddedAtUtc = DateTimeOffset.UtcNow,
                    IsEnabled = true,
                });
            }

            if (!string.IsNullOrWhiteSpace(trimmedNote))
            {
                s.Connections.IpNotes[canonicalTarget] = trimmedNote!;
            }

            s.Connections.HasUnsyncedFirewallChanges = true;
        });

        UnsyncedCount++;
        RebuildCompiledRules();
        RefreshManagedCollections();
        RecomputeAllRowStatuses();
        SetBanner(LocalizationManager.Instance.Format("Conn_Msg_RuleAdded", canonicalTarget), isError: false);

        if (autoSyncIfRequested)
        {
            _ = SyncBlocklistAsync();
        }
    }

    /// <summary>
    /// The text is normalised through CidrNetwork when it parses, so typed input matches the stored
    /// canonical form. Otherwise the trimmed text is compared. Every case-insensitive match is
    /// removed, but UnsyncedCount rises by one per call.
    /// </summary>
    private bool RemoveExactTarget(string target)
    {
        var normalized = CidrNetwork.TryParse(target, out var parsed, out _)
            ? parsed.CanonicalText
            : target.Trim();

        var removed = false;
        _settings.UpdateDeferred(s =>
        {
            removed = s.Connections.BlockedRules.RemoveAll(r =>
                string.Equals(r.Target, normalized, StringComparison.OrdinalIgnoreCase)) > 0;
            if (removed)
            {
                s.Connections.HasUnsyncedFirewallChanges = true;
            }
        });

        if (removed)
        {
            UnsyncedCount++;
            RebuildCompiledRules();
            RefreshManagedCollections();
            RecomputeAllRowStatuses();
            SetBanner(LocalizationManager.Instance.Format("Conn_Msg_RuleRemoved", normalized), isError: false);
        }

        return removed;
    }

    /// <summary>
    /// Stored paths are compared with Path.GetFullPath of the trimmed input, ignoring case. The
    /// banner names only the file.
    /// </summary>
    private bool RemoveBlockedAppByPath(string executablePath)
    {
        var fullPath = Path.GetFullPath(executablePath.Trim());
        var removed = false;
        _settings.UpdateDeferred(s =>
        {
            removed = s.Connections.BlockedApps.RemoveAll(a =>
                string.Equals(a.ExecutablePath, fullPath, StringComparison.OrdinalIgnoreCase)) > 0;
            if (removed)
            {
                s.Connections.HasUnsyncedFirewallChanges = true;
            }
        });
        if (removed)
        {
            UnsyncedCount++;
            RebuildCompiledRules();
            RefreshManagedCollections();
            RecomputeAllRowStatuses();
            SetBanner(LocalizationManager.Instance.Format("Conn_Msg_AppRemoved", Path.GetFileName(fullPath)), isError: false);
        }

        return removed;
    }

    /// <summary>
    /// Writes the note under key, or deletes it when the text is blank. The trimmed text is then
    /// pushed to each row whose note key matches, so every row sharing an address shows the same
    /// note. The view filter is refreshed only when no cell is being edited, because the search
    /// also matches on Note.
    /// </summary>
    private void PersistNoteForKey(string key, string note)
    {
        var trimmed = string.IsNullOrWhiteSpace(note) ? string.Empty : note.Trim();
        _settings.UpdateDeferred(s =>
        {
            if (string.IsNullOrEmpty(trimmed))
            {
                s.Connections.IpNotes.Remove(key);
                return;
            }

            s.Connections.IpNotes[key] = trimmed;
        });

        foreach (var row in Connections)
        {
            if (string.Equals(GetNoteStorageKey(row), key, StringComparison.OrdinalIgnoreCase))
            {
                row.SetNoteSilent(trimmed);
            }
        }

        RefreshManagedCollections();
        if (!IsEditingCell)
        {
            RefreshFilterSafe();
        }
    }
}
