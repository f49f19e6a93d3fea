/*
 * Shows and edits DNS filtering and DNS cache state for one page: blocklists, allowlist entries,
 * custom blocked domains, recent filter logs and cache counters. RefreshAll copies state from the
 * local filtering, cache and settings services into bindable properties. The command methods call
 * those services and then refresh. When an IPC service client is connected, changes are also
 * forwarded to the service, and the service's snapshot can overwrite the local counters and logs.
 * Event subscriptions exist only between OnNavigatedTo and OnNavigatedFrom or Dispose. Events that
 * arrive while the shell is suspended are turned into one deferred refresh when the shell resumes.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using GarleDex.App.Localization;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

public sealed partial class FilteringViewModel : PageViewModel
{
    private readonly IDnsFilteringService _filtering;
    private readonly IDnsCacheService _cache;
    /// <summary>
    /// Optional. When null, the serve-stale and prefetch switches are not saved, RefreshAll reports
    /// them as true, and nothing is flushed before a service reload.
    /// </summary>
    private readonly Core.Configuration.ISettingsService? _settings;
    /// <summary>
    /// Optional. Every forwarding step first checks that this client is Connected, so a null or
    /// disconnected client leaves the page working on local state only.
    /// </summary>
    private readonly Core.Ipc.IServiceClient? _serviceClient;
    /// <summary>
    /// Set while values are copied in from the services. The property-changed handlers return early
    /// while it is set, so loading a value does not write it back as if the user had changed it.
    /// </summary>
    private bool _loading;
    private bool _isShellSuspended;
    /// <summary>
    /// Set by an event handler that fired during suspension. OnShellResumed then refreshes once,
    /// however many events came in.
    /// </summary>
    private bool _needsRefreshOnResume;

    [ObservableProperty]
    private bool _isFilteringEnabled = true;

    [ObservableProperty]
    private int _totalBlockedDomains;

    [ObservableProperty]
    private long _blockedQueryCount;

    [ObservableProperty]
    private string _newAllowDomain = string.Empty;

    [ObservableProperty]
    private bool _isTemporaryException;

    [ObservableProperty]
    private string _newBlockedDomain = string.Empty;

    [ObservableProperty]
    private string _inspectDomainInput = "ad.doubleclick.net";

    [ObservableProperty]
    private string? _lastInspectSummary;

    [ObservableProperty]
    private bool _isCacheEnabled = true;

    [ObservableProperty]
    private bool _enableServeStale = true;

    [ObservableProperty]
    private bool _enablePrefetch = true;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _errorMessage;

    [ObservableProperty]
    private int _cacheCurrentEntries;

    /// <summary>
    /// Stays at this value only until the first ApplyCacheStats call replaces it with the cache's
    /// real limit.
    /// </summary>
    [ObservableProperty]
    private int _cacheMaxEntries = 4096;

    [ObservableProperty]
    private long _cacheHits;

    [ObservableProperty]
    private long _cacheMisses;

    [ObservableProperty]
    private long _cachePositiveEntries;

    [ObservableProperty]
    private long _cacheNegativeEntries;

    [ObservableProperty]
    private long _cacheStaleHits;

    [ObservableProperty]
    private long _cachePrefetchCount;

    [ObservableProperty]
    private string _cacheHitRatioText = "0%";

    public ObservableCollection<BlocklistItemViewModel> Blocklists { get; } = new();

    public ObservableCollection<DnsAllowlistEntry> AllowlistEntries { get; } = new();

    public ObservableCollection<string> CustomBlockedDomains { get; } = new();

    public ObservableCollection<FilterLogEntry> RecentLogs { get; } = new();

    public FilteringViewModel(
        IDnsFilteringService filtering,
        IDnsCacheService cache,
        Core.Configuration.ISettingsService? settings = null,
        Core.Ipc.IServiceClient? serviceClient = null)
        : base("Nav_Filtering", "Page_Filtering_Subtitle")
    {
        _filtering = filtering;
        _cache = cache;
        _settings = settings;
        _serviceClient = serviceClient;
        // Fills the properties at construction, before any event subscription. Events are only
        // wired up in OnNavigatedTo.
        RefreshAll();
    }

    public override void OnNavigatedTo()
    {
        // Each handler is removed before it is added, so navigating to the page again keeps one
        // subscription per event instead of stacking duplicates.
        _filtering.FilteringChanged -= OnFilteringChanged;
        _filtering.FilteringChanged += OnFilteringChanged;
        _filtering.DecisionLogged -= OnDecisionLogged;
        _filtering.DecisionLogged += OnDecisionLogged;
        _cache.StatsChanged -= OnCacheStatsChanged;
        _cache.StatsChanged += OnCacheStatsChanged;

        // While the shell is suspended the page is not reloaded here. Events that arrive later set
        // the deferred-refresh flag instead.
        if (!_isShellSuspended)
        {
            RefreshAll();
            _needsRefreshOnResume = false;
            _ = SyncServiceStatsAsync();
        }
    }

    public override void OnShellSuspended()
    {
        _isShellSuspended = true;
    }

    public override void OnShellResumed()
    {
        _isShellSuspended = false;
        if (_needsRefreshOnResume)
        {
            // The flag is cleared before RefreshAll runs, so events raised during the refresh can
            // mark the page for another refresh.
            _needsRefreshOnResume = false;
            RefreshAll();
            _ = SyncServiceStatsAsync();
        }
    }

    public override void OnNavigatedFrom()
    {
        _filtering.FilteringChanged -= OnFilteringChanged;
        _filtering.DecisionLogged -= OnDecisionLogged;
        _cache.StatsChanged -= OnCacheStatsChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _filtering.FilteringChanged -= OnFilteringChanged;
            _filtering.DecisionLogged -= OnDecisionLogged;
            _cache.StatsChanged -= OnCacheStatsChanged;
        }

        base.Dispose(disposing);
    }

    partial void OnIsFilteringEnabledChanged(bool value)
    {
        if (_loading) return;
        // Fire-and-forget. The view model does not wait for the service call, and it does not see
        // whether the call failed.
        _ = _filtering.SetFilteringEnabledAsync(value);
    }

    partial void OnIsCacheEnabledChanged(bool value)
    {
        if (_loading) return;
        _ = _cache.SetEnabledAsync(value);
    }

    partial void OnEnableServeStaleChanged(bool value)
    {
        if (_loading) return;
        // The null-conditional call means the setting is not stored at all when no settings
        // service was supplied.
        _ = _settings?.UpdateAsync(s => s.Cache.EnableServeStale = value);
    }

    partial void OnEnablePrefetchChanged(bool value)
    {
        if (_loading) return;
        _ = _settings?.UpdateAsync(s => s.Cache.EnablePrefetch = value);
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ToggleListEnabledAsync(BlocklistItemViewModel? item)
    {
        if (item is null) return;
        // Sends the opposite of the item's current IsEnabled. The service is notified before
        // RefreshAll, so the rebuilt list shows the toggled state.
        await _filtering.SetBlocklistEnabledAsync(item.Id, !item.IsEnabled);
        await NotifyServiceFilteringChangedAsync();
        RefreshAll();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task UpdateSingleListAsync(BlocklistItemViewModel? item)
    {
        // Lists without a remote URL have nothing to download, so the command does nothing for
        // them.
        if (item is null || !item.HasRemoteUrl) return;
        IsBusy = true;
        try
        {
            var (ok, count, message) = await _filtering.UpdateBlocklistAsync(item.Id);
            if (ok)
            {
                await NotifyServiceFilteringChangedAsync();
                ErrorMessage = null;
                StatusMessage = LocalizationManager.Instance.Format("Filtering_Msg_ListUpdated", item.Name, count);
                RefreshAll();
            }
            else
            {
                // On failure the status message is left as it was, and the list is not refreshed.
                ErrorMessage = $"{item.Name}: {message}";
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task UpdateAllListsAsync()
    {
        IsBusy = true;
        try
        {
            // The error message is cleared even when failed is above zero. Partial failures appear
            // only as the count in the status text, for example 3 updated and 1 failed.
            var (updated, failed) = await _filtering.UpdateAllEnabledBlocklistsAsync();
            await NotifyServiceFilteringChangedAsync();
            ErrorMessage = null;
            StatusMessage = LocalizationManager.Instance.Format("Filtering_Msg_AllUpdated", updated, failed);
            RefreshAll();
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ImportHostsFileAsync()
    {
        // The first filter shows .txt files and files named exactly "hosts". The second filter
        // shows every file.
        var dialog = new OpenFileDialog
        {
            Filter = "Hosts / Domain List (*.txt;hosts)|*.txt;hosts|All Files (*.*)|*.*"
        };
        if (dialog.ShowDialog() != true) return;

        string text;
        try
        {
            text = await System.IO.File.ReadAllTextAsync(dialog.FileName);
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            ErrorMessage = ex.Message;
            return;
        }
        // The imported list is named after the file without its extension. For example, a file
        // named blocked.txt becomes "blocked".
        var (ok, count, message) = await _filtering.ImportHostsTextAsync(text, System.IO.Path.GetFileNameWithoutExtension(dialog.FileName));
        if (ok)
        {
            await NotifyServiceFilteringChangedAsync();
            ErrorMessage = null;
            StatusMessage = LocalizationManager.Instance.Format("Filtering_Msg_HostsImported", count);
            RefreshAll();
        }
        else
        {
            ErrorMessage = message;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task AddAllowDomainAsync()
    {
        if (string.IsNullOrWhiteSpace(NewAllowDomain)) return;
        // A temporary exception lasts 30 minutes and is labelled "30m temp". A null duration is
        // passed for a permanent user entry.
        var duration = IsTemporaryException ? TimeSpan.FromMinutes(30) : (TimeSpan?)null;
        var added = await _filtering.AddAllowlistEntryAsync(
            NewAllowDomain,
            IsTemporaryException ? "30m temp" : "User allowlist",
            duration);
        // The input box is cleared only when the service accepted the entry, so a rejected domain
        // stays there for the user to fix.
        if (added)
        {
            NewAllowDomain = string.Empty;
            RefreshAll();
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RemoveAllowDomainAsync(DnsAllowlistEntry? entry)
    {
        if (entry is null) return;
        await _filtering.RemoveAllowlistEntryAsync(entry.Domain);
        RefreshAll();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task AddBlockedDomainAsync()
    {
        if (string.IsNullOrWhiteSpace(NewBlockedDomain)) return;
        // The domain is normalized first, so both the protected-domain check and the stored entry
        // use the same form.
        var normalized = RoutingMatcher.NormalizeDomain(NewBlockedDomain);
        // A domain that EssentialWindowsDomains reports as protected is rejected with an error,
        // and the filtering service is never called for it.
        if (EssentialWindowsDomains.IsProtected(normalized))
        {
            ErrorMessage = LocalizationManager.Instance.Format("Filtering_Err_ProtectedDomain", normalized);
            return;
        }

        if (await _filtering.AddCustomBlockedDomainAsync(normalized))
        {
            NewBlockedDomain = string.Empty;
            ErrorMessage = null;
            RefreshAll();
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RemoveBlockedDomainAsync(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain)) return;
        await _filtering.RemoveCustomBlockedDomainAsync(domain);
        RefreshAll();
    }

    [RelayCommand]
    private void InspectDomain()
    {
        if (string.IsNullOrWhiteSpace(InspectDomainInput)) return;
        // recordStats is false, so checking a domain here does not add to the blocked counters.
        var decision = _filtering.EvaluateDomain(InspectDomainInput, recordStats: false);
        LastInspectSummary = $"{decision.Action}: {decision.Reason}";
    }

    [RelayCommand]
    private void ClearCache()
    {
        _cache.Clear();
        // The local stats are applied right away. The service's own cache is cleared in the
        // background and then resynced, and that resync can overwrite these numbers.
        ApplyCacheStats(_cache.GetStats());
        if (_serviceClient?.ConnectionState == Core.Ipc.ServiceConnectionState.Connected)
        {
            // The clear runs as fire-and-forget, so the status message below appears before the
            // service has answered.
            _ = ClearServiceCacheAsync();
        }

        StatusMessage = LocalizationManager.Instance["Filtering_Msg_CacheCleared"];
    }

    [RelayCommand]
    private void ClearLogs()
    {
        _filtering.ClearLogs();
        RefreshLogs();
        if (_serviceClient?.ConnectionState == Core.Ipc.ServiceConnectionState.Connected)
        {
            // The service-side clear is a different request kind from the local ClearLogs call,
            // and its result is not awaited.
            _ = _serviceClient.SendAsync(new Core.Ipc.IpcRequest(Core.Ipc.IpcRequestKind.ClearDiagnosticMonitors));
        }
    }

    private async Task ClearServiceCacheAsync()
    {
        if (_serviceClient?.ConnectionState != Core.Ipc.ServiceConnectionState.Connected) return;
        await _serviceClient.SendAsync(new Core.Ipc.IpcRequest(Core.Ipc.IpcRequestKind.ClearDnsCache))
            .ConfigureAwait(false);
        // Counters are pulled again after the clear so the page shows the service's post-clear
        // values.
        await SyncServiceStatsAsync().ConfigureAwait(false);
    }

    private async Task NotifyServiceFilteringChangedAsync()
    {
        if (_serviceClient?.ConnectionState != Core.Ipc.ServiceConnectionState.Connected) return;
        if (_settings != null)
        {
            // Pending settings are flushed before the reload request, so the reload comes after
            // the latest toggles have been written.
            await _settings.FlushAsync().ConfigureAwait(false);
        }

        await _serviceClient.SendAsync(new Core.Ipc.IpcRequest(Core.Ipc.IpcRequestKind.ReloadFilteringBlocklists))
            .ConfigureAwait(false);
        // Runs after each blocklist change, so the blocked-domain total and logs reflect the
        // service's reload.
        await SyncServiceStatsAsync().ConfigureAwait(false);
    }

    private async Task SyncServiceStatsAsync()
    {
        if (_serviceClient?.ConnectionState != Core.Ipc.ServiceConnectionState.Connected) return;
        try
        {
            var response = await _serviceClient.SendAsync(new Core.Ipc.IpcRequest(Core.Ipc.IpcRequestKind.GetFilterAndCacheStats))
                .ConfigureAwait(false);
            // Returns without an error when the service fails or sends no body. The page then
            // keeps its local values.
            if (response?.Success != true || response.Message is null) return;
            var snapshot = System.Text.Json.JsonSerializer.Deserialize<Core.Ipc.ServiceFilterAndCacheSnapshot>(
                response.Message,
                Core.Configuration.SettingsJson.Options);
            if (snapshot is null) return;

            // Because of ConfigureAwait(false), this code may be on a thread-pool thread. The
            // snapshot is therefore marshalled to the UI dispatcher before it touches bound
            // properties and collections.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                await dispatcher.InvokeAsync(() => ApplyServiceFilterSnapshot(snapshot));
                return;
            }

            ApplyServiceFilterSnapshot(snapshot);
        }
        catch
        {
            // 서비스 통계는 부가 정보 — 실패 시 로컬 UI 유지
        }
    }

    /// <summary>
    /// Merges service values over local ones. BlockedQueryCount is always replaced. The total is
    /// replaced only when above zero, the logs only when non-empty, and the cache stats only when
    /// present. So a zero or empty snapshot keeps what the local services reported.
    /// </summary>
    private void ApplyServiceFilterSnapshot(Core.Ipc.ServiceFilterAndCacheSnapshot snapshot)
    {
        if (snapshot.CacheStats != null)
        {
            ApplyCacheStats(snapshot.CacheStats);
        }

        BlockedQueryCount = snapshot.BlockedQueryCount;
        if (snapshot.TotalBlockedDomains > 0)
        {
            TotalBlockedDomains = snapshot.TotalBlockedDomains;
        }

        if (snapshot.RecentFilterLogs is { Count: > 0 })
        {
            RecentLogs.Clear();
            foreach (var log in snapshot.RecentFilterLogs)
            {
                RecentLogs.Add(log);
            }
        }
    }

    /// <summary>
    /// Public so other code can force a reload. All collections are rebuilt from scratch, so item
    /// view models created earlier are dropped.
    /// </summary>
    public void RefreshAll()
    {
        _loading = true;
        try
        {
            IsFilteringEnabled = _filtering.IsFilteringEnabled;
            TotalBlockedDomains = _filtering.TotalBlockedDomains;
            BlockedQueryCount = _filtering.BlockedQueryCount;

            Blocklists.Clear();
            foreach (var list in _filtering.GetBlocklists())
            {
                Blocklists.Add(new BlocklistItemViewModel(list));
            }

            AllowlistEntries.Clear();
            foreach (var entry in _filtering.GetAllowlist())
            {
                AllowlistEntries.Add(entry);
            }

            CustomBlockedDomains.Clear();
            foreach (var domain in _filtering.GetCustomBlockedDomains())
            {
                CustomBlockedDomains.Add(domain);
            }

            // With no settings service both switches show true. Because _loading is set, nothing
            // is written back.
            EnableServeStale = _settings?.Current.Cache.EnableServeStale ?? true;
            EnablePrefetch = _settings?.Current.Cache.EnablePrefetch ?? true;

            ApplyCacheStats(_cache.GetStats());
            RefreshLogs();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// _loading is set only around IsCacheEnabled. That keeps OnIsCacheEnabledChanged from calling
    /// SetEnabledAsync with the value that was just read from the cache.
    /// </summary>
    private void ApplyCacheStats(DnsCacheStats stats)
    {
        _loading = true;
        IsCacheEnabled = stats.IsEnabled;
        _loading = false;

        CacheCurrentEntries = stats.CurrentEntries;
        CacheMaxEntries = stats.MaxEntries;
        CacheHits = stats.CacheHits;
        CacheMisses = stats.CacheMisses;
        CachePositiveEntries = stats.PositiveEntries;
        CacheNegativeEntries = stats.NegativeEntries;
        CacheStaleHits = stats.StaleHits;
        CachePrefetchCount = stats.PrefetchCount;
        // Uses the invariant culture and at most one decimal place. For example, 83.333 becomes
        // "83.3%" and 50 becomes "50%".
        CacheHitRatioText = $"{stats.HitRatioPercent.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture)}%";
    }

    private void RefreshLogs()
    {
        RecentLogs.Clear();
        foreach (var log in _filtering.GetRecentLogs())
        {
            RecentLogs.Add(log);
        }
    }

    /// <summary>
    /// Each of the three event handlers follows the same pattern. During suspension it only marks a
    /// pending refresh. On a non-UI thread it posts its work to the dispatcher. Otherwise it runs
    /// the work immediately.
    /// </summary>
    private void OnFilteringChanged(object? sender, EventArgs e)
    {
        if (_isShellSuspended)
        {
            _needsRefreshOnResume = true;
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(() =>
            {
                // Suspension is checked again inside the posted callback, because the shell can be
                // suspended between posting and execution.
                if (_isShellSuspended)
                {
                    _needsRefreshOnResume = true;
                    return;
                }
                RefreshAll();
            });
            return;
        }

        RefreshAll();
    }

    /// <summary>
    /// Only the counter and the log list are updated here. The entry passed in is not used, because
    /// the logs are re-read from the service.
    /// </summary>
    private void OnDecisionLogged(object? sender, FilterLogEntry e)
    {
        if (_isShellSuspended)
        {
            _needsRefreshOnResume = true;
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(() =>
            {
                if (_isShellSuspended)
                {
                    _needsRefreshOnResume = true;
                    return;
                }
                BlockedQueryCount = _filtering.BlockedQueryCount;
                RefreshLogs();
            });
            return;
        }

        BlockedQueryCount = _filtering.BlockedQueryCount;
        RefreshLogs();
    }

    /// <summary>
    /// The stats object from the event is applied directly, without calling GetStats again.
    /// </summary>
    private void OnCacheStatsChanged(object? sender, DnsCacheStats stats)
    {
        if (_isShellSuspended)
        {
            _needsRefreshOnResume = true;
            return;
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(() =>
            {
                if (_isShellSuspended)
                {
                    _needsRefreshOnResume = true;
                    return;
                }
                ApplyCacheStats(stats);
            });
            return;
        }

        ApplyCacheStats(stats);
    }
}
