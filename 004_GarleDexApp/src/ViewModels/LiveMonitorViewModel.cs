/*
 * Backs a live DNS query monitor page: it keeps a capped, newest-first buffer of observed queries,
 * filters it into a bound list, and shows engine stats, per-domain analytics and failover history.
 * Rows arrive two ways: in-process diagnostics events queued onto the UI dispatcher, and, while a
 * service client is connected, a 1.5-second dispatcher timer that pulls query deltas after a
 * sequence-id cursor, plus analytics and failover snapshots, over IPC. Navigation and shell
 * suspend/resume hooks attach and detach handlers and start or stop the timer. Inspector commands
 * edit settings through one helper, flush them, then trigger reloads.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Win32;
using System.Windows.Threading;
using GarleDex.App.Services;
using GarleDex.Core.Configuration;
using GarleDex.Core.Diagnostics;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

public sealed partial class LiveMonitorViewModel : PageViewModel
{
    /// <summary>
    /// Upper bound on rows kept in both the unfiltered buffer and the filtered list. Inserts drop
    /// rows from the end (the oldest) once it is passed, and RefreshAll takes at most this many
    /// rows from local diagnostics.
    /// </summary>
    public const int MaxLocalQueryBuffer = 5000;

    private readonly INetworkDiagnosticsService _diagnostics;
    private readonly IDnsFailoverService _failover;
    private readonly IDnsEngine _dnsEngine;
    private readonly IServiceClient? _serviceClient;
    private readonly Core.Configuration.ISettingsService? _settings;
    private readonly IDnsFilteringService? _filtering;
    private readonly IBypassEngineService? _bypassEngine;
    private readonly IResolverLibraryService? _resolverLibrary;

    /// <summary>
    /// Unfiltered rows, newest first, because every insert goes to index 0. QueryEntries is derived
    /// from this list through MatchesCurrentFilter, either by a full rebuild or by the per-row
    /// inserts.
    /// </summary>
    private readonly List<LiveQueryMonitorEntry> _allQueries = new(MaxLocalQueryBuffer);
    /// <summary>
    /// Created on demand in StartServicePolling and set back to null by StopServicePolling, so each
    /// start after a stop builds a new timer with a fresh Tick handler.
    /// </summary>
    private DispatcherTimer? _servicePollTimer;
    /// <summary>
    /// Stops polls from overlapping: a tick that fires while an earlier poll is still awaiting IPC
    /// returns at once. The finally block in PollServiceStateAsync clears it.
    /// </summary>
    private bool _isServicePollInFlight;
    /// <summary>
    /// Set by OnShellSuspended. Every event handler, InsertObservedQuery and StartServicePolling
    /// return early while it is set, and OnNavigatedTo only resubscribes without refreshing.
    /// </summary>
    private bool _isShellSuspended;

    /// <summary>
    /// Highest SequenceId held in the buffer, sent to the service as the "after" value of each
    /// delta request. ClearMonitor and RefreshAll reset it to 0, which makes the next poll ask for
    /// the larger first batch.
    /// </summary>
    private long _lastSyncedSequenceId;
    /// <summary>
    /// Environment.TickCount64 value of the last local analytics recompute in InsertObservedQuery,
    /// used to limit that recompute to once per second.
    /// </summary>
    private long _lastAnalyticsRefreshTick;
    /// <summary>
    /// Last analytics snapshot applied; RebuildDisplayedAnalytics picks one of its three lists. The
    /// empty arrays give that switch something to enumerate before any real snapshot arrives.
    /// </summary>
    private QueryAnalyticsSnapshot _latestAnalytics = new()
    {
        SessionStartedUtc = DateTimeOffset.UtcNow,
        TopQueried = Array.Empty<DomainQueryAggregate>(),
        TopBlocked = Array.Empty<DomainQueryAggregate>(),
        TopFailed = Array.Empty<DomainQueryAggregate>(),
    };

    /// <summary>
    /// Mirrored into the diagnostics service by OnIsPausedChanged. While true, polls skip the query
    /// and analytics requests but still fetch engine stats and failover history.
    /// </summary>
    [ObservableProperty]
    private bool _isPaused;

    [ObservableProperty]
    private DnsEngineState _engineState = DnsEngineState.Running;

    [ObservableProperty]
    private string _activeResolverName = "—";

    /// <summary>
    /// Written from engine stats by ApplyEngineStats; ApplyAnalyticsSnapshot only ever raises it,
    /// never lowers it.
    /// </summary>
    [ObservableProperty]
    private long _totalQueries;

    [ObservableProperty]
    private long _blockedQueries;

    [ObservableProperty]
    private long _failedQueriesCount;

    [ObservableProperty]
    private int _uniqueDomainsCount;

    [ObservableProperty]
    private string _queriesPerMinuteText = "0/m";

    [ObservableProperty]
    private string _cacheHitRatioText = "0%";

    [ObservableProperty]
    private string _lastLatencyText = "—";

    /// <summary>
    /// Shown-versus-buffered count text, for example "1,234 / 5,000", rebuilt by
    /// UpdateFilteredCountSummary.
    /// </summary>
    [ObservableProperty]
    private string _filteredCountSummary = "0 / 0";

    /// <summary>
    /// 0 is the query log, 1 analytics, 2 failover history; the three IsXTabActive properties are
    /// re-notified on each change.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsLogTabActive), nameof(IsAnalyticsTabActive), nameof(IsFailoverTabActive))]
    private int _activeTabIndex;

    [ObservableProperty]
    private string _searchQuery = string.Empty;

    /// <summary>
    /// "All" disables the check; any other value is compared case-insensitively with each entry's
    /// Outcome.
    /// </summary>
    [ObservableProperty]
    private string _selectedOutcomeFilter = "All";

    [ObservableProperty]
    private string _selectedRecordTypeFilter = "All";

    [ObservableProperty]
    private bool _onlySlowQueries;

    /// <summary>
    /// "TopBlocked" and "TopFailed" pick those lists; any other value falls back to TopQueried.
    /// </summary>
    [ObservableProperty]
    private string _selectedAnalyticsCategory = "TopQueried";

    /// <summary>
    /// Row shown in the inspector; the rewrite and routing commands act only on this row's domain.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedQuery))]
    private LiveQueryMonitorEntry? _selectedQuery;

    [ObservableProperty]
    private string _actionFeedback = string.Empty;

    /// <summary>
    /// Text that CreateLocalRewriteAsync turns into an A, AAAA or CNAME rewrite, depending on
    /// whether it parses as an IP address.
    /// </summary>
    [ObservableProperty]
    private string _inspectorRewriteTarget = "127.0.0.1";

    /// <summary>
    /// Resolver id used by RouteDomainToResolverAsync; RefreshAvailableResolvers replaces it with
    /// the first enabled resolver when it is not among them.
    /// </summary>
    [ObservableProperty]
    private string _inspectorTargetResolverId = "cloudflare-doh";

    /// <summary>
    /// Filtered view bound to the log grid, in the same newest-first order as _allQueries.
    /// </summary>
    public ObservableCollection<LiveQueryMonitorEntry> QueryEntries { get; } = new();
    public ObservableCollection<DomainQueryAggregate> DisplayedDomainAggregates { get; } = new();
    public ObservableCollection<FailoverEventEntry> FailoverEvents { get; } = new();
    /// <summary>
    /// Enabled resolvers from the resolver library; left empty when that service is absent.
    /// </summary>
    public ObservableCollection<DnsResolverEndpoint> AvailableResolvers { get; } = new();

    /// <summary>
    /// Choices for SelectedOutcomeFilter; "All" is the value that turns the outcome check off.
    /// </summary>
    public IReadOnlyList<string> OutcomeFilters { get; } = new[]
    {
        "All", "Blocked", "Allowed", "Cached", "Routed", "Rewritten", "Failed", "Stale", "Canary"
    };

    /// <summary>
    /// Choices for SelectedRecordTypeFilter, matched case-insensitively against each entry's
    /// RecordType.
    /// </summary>
    public IReadOnlyList<string> RecordTypeFilters { get; } = new[]
    {
        "All", "A", "AAAA", "HTTPS", "CNAME", "TXT", "MX", "PTR", "SRV", "NS", "SOA"
    };

    /// <summary>
    /// The last five services are optional, and every member that uses one checks it for null
    /// first. Nothing is subscribed and no polling starts until OnNavigatedTo.
    /// </summary>
    public LiveMonitorViewModel(
        INetworkDiagnosticsService diagnostics,
        IDnsFailoverService failover,
        IDnsEngine dnsEngine,
        IServiceClient? serviceClient = null,
        Core.Configuration.ISettingsService? settings = null,
        IDnsFilteringService? filtering = null,
        IBypassEngineService? bypassEngine = null,
        IResolverLibraryService? resolverLibrary = null)
        : base("Nav_Monitor", "Page_Monitor_Subtitle")
    {
        _diagnostics = diagnostics;
        _failover = failover;
        _dnsEngine = dnsEngine;
        _serviceClient = serviceClient;
        _settings = settings;
        _filtering = filtering;
        _bypassEngine = bypassEngine;
        _resolverLibrary = resolverLibrary;

        // Writes the backing field directly so OnIsPausedChanged does not run and push the same
        // value back into the diagnostics service.
        _isPaused = _diagnostics.IsMonitorPaused;
        RefreshAvailableResolvers();
        RefreshAll();
    }

    public bool IsLogTabActive => ActiveTabIndex == 0;
    public bool IsAnalyticsTabActive => ActiveTabIndex == 1;
    public bool IsFailoverTabActive => ActiveTabIndex == 2;
    public bool HasSelectedQuery => SelectedQuery is not null;

    /// <summary>
    /// Keeps the diagnostics service's pause flag equal to the toggle, in both directions of
    /// change.
    /// </summary>
    partial void OnIsPausedChanged(bool value) => _diagnostics.IsMonitorPaused = value;

    /// <summary>
    /// Each filter change re-runs the full rebuild over the buffer, up to MaxLocalQueryBuffer rows.
    /// </summary>
    partial void OnSearchQueryChanged(string value) => RebuildFilteredQueries();

    partial void OnSelectedOutcomeFilterChanged(string value) => RebuildFilteredQueries();

    partial void OnSelectedRecordTypeFilterChanged(string value) => RebuildFilteredQueries();

    partial void OnOnlySlowQueriesChanged(bool value) => RebuildFilteredQueries();

    partial void OnSelectedAnalyticsCategoryChanged(string value) => RebuildDisplayedAnalytics();

    public override void OnNavigatedTo()
    {
        // Removing each handler before adding it means repeated navigation never attaches a
        // handler twice, so each event is processed once.
        _diagnostics.QueryObserved -= OnQueryObserved;
        _diagnostics.QueryObserved += OnQueryObserved;
        _failover.FailoverOccurred -= OnFailoverOccurred;
        _failover.FailoverOccurred += OnFailoverOccurred;
        _dnsEngine.StateChanged -= OnEngineStateChanged;
        _dnsEngine.StateChanged += OnEngineStateChanged;

        if (_serviceClient is not null)
        {
            _serviceClient.StateChanged -= OnServiceClientStateChanged;
            _serviceClient.StateChanged += OnServiceClientStateChanged;
        }

        // While the shell is suspended only the subscriptions are restored; OnShellResumed does
        // the reload and starts polling.
        if (!_isShellSuspended)
        {
            RefreshAvailableResolvers();
            RefreshAll();
            StartServicePolling();
        }
    }

    public override void OnNavigatedFrom()
    {
        // Stopping the timer first prevents further polls from being scheduled; a poll already
        // awaiting IPC still runs to completion and applies its results.
        StopServicePolling();

        if (_serviceClient is not null)
        {
            _serviceClient.StateChanged -= OnServiceClientStateChanged;
        }

        _diagnostics.QueryObserved -= OnQueryObserved;
        _failover.FailoverOccurred -= OnFailoverOccurred;
        _dnsEngine.StateChanged -= OnEngineStateChanged;
    }

    /// <summary>
    /// Handlers stay attached but ignore events while suspended; only the timer is actually
    /// stopped.
    /// </summary>
    public override void OnShellSuspended()
    {
        _isShellSuspended = true;
        StopServicePolling();
    }

    /// <summary>
    /// A full reload is needed because the handlers dropped every event that arrived during
    /// suspension.
    /// </summary>
    public override void OnShellResumed()
    {
        _isShellSuspended = false;
        RefreshAvailableResolvers();
        RefreshAll();
        StartServicePolling();
    }

    /// <summary>
    /// Detaches the same handlers as OnNavigatedFrom, so disposing a page that is still shown also
    /// stops the timer and releases the subscriptions.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            StopServicePolling();
            if (_serviceClient is not null)
            {
                _serviceClient.StateChanged -= OnServiceClientStateChanged;
            }
            _diagnostics.QueryObserved -= OnQueryObserved;
            _failover.FailoverOccurred -= OnFailoverOccurred;
            _dnsEngine.StateChanged -= OnEngineStateChanged;
        }

        base.Dispose(disposing);
    }

    [RelayCommand]
    private void SelectTab(string? tabIndexText)
    {
        // Non-numeric text is ignored; numbers are clamped to the three tabs, so "5" selects 2 and
        // "-1" selects 0.
        if (int.TryParse(tabIndexText, out var index))
        {
            ActiveTabIndex = Math.Clamp(index, 0, 2);

            if (ActiveTabIndex == 1)
            {
                // With no connected service, analytics come from a local top-50 snapshot; when
                // connected, the next poll supplies the service's snapshot instead.
                if (_serviceClient is null || _serviceClient.ConnectionState != ServiceConnectionState.Connected)
                {
                    ApplyAnalyticsSnapshot(_diagnostics.GetQueryAnalyticsSnapshot(50));
                }
            }
        }
    }

    [RelayCommand]
    private void SelectOutcomeFilter(string? outcome)
    {
        // Null or blank arguments select "All".
        SelectedOutcomeFilter = string.IsNullOrWhiteSpace(outcome) ? "All" : outcome;
    }

    [RelayCommand]
    private void SelectAnalyticsCategory(string? category)
    {
        SelectedAnalyticsCategory = string.IsNullOrWhiteSpace(category) ? "TopQueried" : category;
    }

    [RelayCommand]
    private void ResetFilters()
    {
        SearchQuery = string.Empty;
        SelectedOutcomeFilter = "All";
        SelectedRecordTypeFilter = "All";
        OnlySlowQueries = false;
    }

    [RelayCommand]
    private void FilterByDomain(string? domain)
    {
        if (string.IsNullOrWhiteSpace(domain)) return;
        // Each property that actually changes triggers its own RebuildFilteredQueries, so this can
        // rebuild up to four times; it then switches to the log tab.
        SearchQuery = domain.Trim();
        SelectedOutcomeFilter = "All";
        SelectedRecordTypeFilter = "All";
        OnlySlowQueries = false;
        ActiveTabIndex = 0;
    }

    [RelayCommand]
    private void ClearMonitor()
    {
        // Clears local diagnostics, the buffer and the cursor together, so the next poll starts
        // again from cursor 0.
        _diagnostics.ClearMonitorEntries();
        _allQueries.Clear();
        _lastSyncedSequenceId = 0;
        QueryEntries.Clear();
        SelectedQuery = null;

        // Resets the counters with an empty snapshot whose session starts now.
        ApplyAnalyticsSnapshot(new QueryAnalyticsSnapshot
        {
            SessionStartedUtc = DateTimeOffset.UtcNow,
            TopQueried = Array.Empty<DomainQueryAggregate>(),
            TopBlocked = Array.Empty<DomainQueryAggregate>(),
            TopFailed = Array.Empty<DomainQueryAggregate>(),
        });
        // Needed because QueryEntries was cleared directly rather than through
        // RebuildFilteredQueries.
        UpdateFilteredCountSummary();

        if (_serviceClient?.ConnectionState == ServiceConnectionState.Connected)
        {
            // Sent without awaiting; the response is not checked.
            _ = _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ClearDiagnosticMonitors));
        }

        ActionFeedback = Localization.LocalizationManager.Instance["Monitor_Action_Cleared"];
    }

    [RelayCommand]
    private void ClearFailoverHistory()
    {
        // Clears both the failover service's history and the shown list; while connected, the next
        // poll replaces the list with the service's snapshot.
        _failover.ClearHistory();
        FailoverEvents.Clear();
    }

    /// <summary>
    /// Returns false when there is no settings service or when the update throws one of the three
    /// listed exception types; any other exception propagates. The message goes through
    /// SetFeedbackOnUi because ConfigureAwait(false) can leave the continuation off the UI thread.
    /// </summary>
    private async Task<bool> TryUpdateSettingsAsync(Action<AppSettings> mutate)
    {
        if (_settings is null) return false;
        try
        {
            await _settings.UpdateAsync(mutate).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException or InvalidOperationException)
        {
            SetFeedbackOnUi(ex.Message);
            return false;
        }
    }

    [RelayCommand]
    private async Task BlockDomainAsync(string? domain)
    {
        // An explicit argument wins over the selected row; a domain that normalizes to nothing
        // ends the command.
        var target = NormalizeActionDomain(domain ?? SelectedQuery?.Domain);
        if (target is null) return;

        if (!await TryUpdateSettingsAsync(s =>
            {
                // Turns filtering on, adds the domain once (compared case-insensitively) and
                // removes every allowlist entry for the same domain.
                s.Filtering.IsFilteringEnabled = true;
                if (!s.Filtering.CustomBlockedDomains.Contains(target, StringComparer.OrdinalIgnoreCase))
                {
                    s.Filtering.CustomBlockedDomains.Add(target);
                }
                s.Filtering.Allowlist.RemoveAll(a => string.Equals(a.Domain, target, StringComparison.OrdinalIgnoreCase));
            }).ConfigureAwait(false))
        {
            return;
        }

        // Runs only after a successful update, so a failed save triggers no reload.
        await SyncFilteringMutationAsync().ConfigureAwait(false);
        SetFeedbackOnUi(string.Format(CultureInfo.CurrentCulture, Localization.LocalizationManager.Instance["Monitor_Action_Blocked"], target));
    }

    [RelayCommand]
    private async Task AllowDomainAsync(string? domain)
    {
        var target = NormalizeActionDomain(domain ?? SelectedQuery?.Domain);
        if (target is null) return;

        if (!await TryUpdateSettingsAsync(s =>
            {
                // Leaves exactly one allowlist entry for the domain, with no expiry set, and
                // removes it from the custom block list.
                s.Filtering.CustomBlockedDomains.RemoveAll(d => string.Equals(d, target, StringComparison.OrdinalIgnoreCase));
                s.Filtering.Allowlist.RemoveAll(a => string.Equals(a.Domain, target, StringComparison.OrdinalIgnoreCase));
                s.Filtering.Allowlist.Add(new DnsAllowlistEntry { Domain = target, Note = "Allowed from Query Explorer" });
            }).ConfigureAwait(false))
        {
            return;
        }

        await SyncFilteringMutationAsync().ConfigureAwait(false);
        SetFeedbackOnUi(string.Format(CultureInfo.CurrentCulture, Localization.LocalizationManager.Instance["Monitor_Action_Allowed"], target));
    }

    [RelayCommand]
    private async Task AllowDomainTemp30MinAsync(string? domain)
    {
        var target = NormalizeActionDomain(domain ?? SelectedQuery?.Domain);
        if (target is null) return;

        if (!await TryUpdateSettingsAsync(s =>
            {
                // Replaces any allowlist entry for the domain with one that expires 30 minutes
                // from now in UTC, for example set at 12:00 and expiring at 12:30; the custom
                // block list is left untouched.
                s.Filtering.Allowlist.RemoveAll(a => string.Equals(a.Domain, target, StringComparison.OrdinalIgnoreCase));
                s.Filtering.Allowlist.Add(new DnsAllowlistEntry
                {
                    Domain = target,
                    Note = "30m exception from Query Explorer",
                    ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(30),
                });
            }).ConfigureAwait(false))
        {
            return;
        }

        await SyncFilteringMutationAsync().ConfigureAwait(false);
        SetFeedbackOnUi(string.Format(CultureInfo.CurrentCulture, Localization.LocalizationManager.Instance["Monitor_Action_Allowed30m"], target));
    }

    [RelayCommand]
    private async Task CreateLocalRewriteAsync()
    {
        var targetDomain = NormalizeActionDomain(SelectedQuery?.Domain);
        var rewriteTarget = InspectorRewriteTarget?.Trim();
        // Both a selected domain and a non-blank target are required; otherwise the command does
        // nothing.
        if (targetDomain is null || string.IsNullOrWhiteSpace(rewriteTarget)) return;

        var recordType = IPAddress.TryParse(rewriteTarget, out var ip)
            ? ip.AddressFamily == AddressFamily.InterNetworkV6 ? LocalDnsRewriteRecordType.AAAA : LocalDnsRewriteRecordType.A
            : LocalDnsRewriteRecordType.CNAME;

        var rule = new LocalDnsRewriteRule
        {
            Id = $"rw-{Guid.NewGuid():N}"[..16],
            Pattern = targetDomain,
            MatchKind = RoutingMatchKind.Exact,
            RecordType = recordType,
            TargetValue = rewriteTarget,
            TtlSeconds = 60,
            IsEnabled = true,
        };

        // Validated before settings are touched; this runs before any await, so ActionFeedback is
        // set on the caller's thread.
        var (isAllowed, reason) = LocalDnsRewriteValidator.Validate(rule);
        if (!isAllowed)
        {
            ActionFeedback = reason ?? "Invalid rewrite target.";
            return;
        }

        if (!await TryUpdateSettingsAsync(s =>
            {
                // Replaces any existing rewrite with the same pattern and record type, so
                // repeating the command for one domain and type keeps a single rule.
                s.Routing.LocalRewrites.RemoveAll(r => string.Equals(r.Pattern, targetDomain, StringComparison.OrdinalIgnoreCase) && r.RecordType == recordType);
                s.Routing.LocalRewrites.Add(rule);
            }).ConfigureAwait(false))
        {
            return;
        }

        // Only flushes and asks the service to reload; unlike the filtering commands, no local
        // blocklist reload is done.
        await SyncConfigToEngineAndServiceAsync().ConfigureAwait(false);
        SetFeedbackOnUi(string.Format(CultureInfo.CurrentCulture, Localization.LocalizationManager.Instance["Monitor_Action_Rewritten"], targetDomain, rewriteTarget));
    }

    [RelayCommand]
    private async Task RouteDomainToResolverAsync()
    {
        var targetDomain = NormalizeActionDomain(SelectedQuery?.Domain);
        var resolverId = InspectorTargetResolverId?.Trim();
        if (targetDomain is null || string.IsNullOrWhiteSpace(resolverId)) return;

        // Display name for the feedback text, falling back to the raw id when the resolver is not
        // in the list.
        var resolverName = AvailableResolvers.FirstOrDefault(r => string.Equals(r.Id, resolverId, StringComparison.OrdinalIgnoreCase))?.Name ?? resolverId;

        if (!await TryUpdateSettingsAsync(s =>
            {
                s.Routing.IsRoutingEnabled = true;
                // Creates the default rule list when it is missing, so the removal and insertion
                // below always have a list to work on.
                s.Routing.Rules ??= BuiltInRoutingProfiles.CreateDefaultRules().ToList();
                var profileId = s.Routing.ActiveProfileId;
                // Only rules in the active profile with the same pattern are replaced; rules in
                // other profiles are kept.
                s.Routing.Rules.RemoveAll(r => string.Equals(r.ProfileId, profileId, StringComparison.OrdinalIgnoreCase) && string.Equals(r.Pattern, targetDomain, StringComparison.OrdinalIgnoreCase));
                // Routing rules use DomainSuffix matching, while the rewrite command above uses
                // Exact matching on the same normalized domain.
                s.Routing.Rules.Add(new DnsRoutingRule
                {
                    Id = $"rt-{Guid.NewGuid():N}"[..16],
                    ProfileId = profileId,
                    Name = "Route " + targetDomain,
                    Pattern = targetDomain,
                    MatchKind = RoutingMatchKind.DomainSuffix,
                    ResolverId = resolverId,
                });
            }).ConfigureAwait(false))
        {
            return;
        }

        await SyncConfigToEngineAndServiceAsync().ConfigureAwait(false);
        SetFeedbackOnUi(string.Format(CultureInfo.CurrentCulture, Localization.LocalizationManager.Instance["Monitor_Action_Routed"], targetDomain, resolverName));
    }

    [RelayCommand]
    private async Task AddDomainToDpiBypassAsync(string? domain)
    {
        var targetDomain = NormalizeActionDomain(domain ?? SelectedQuery?.Domain);
        if (targetDomain is null) return;

        var updated = await TryUpdateSettingsAsync(s =>
            {
                s.Bypass.Rules ??= new List<BypassRule>();
                // Adds a rule only when none has the same pattern; an existing rule is left as it
                // is, including its Enabled flag.
                if (!s.Bypass.Rules.Any(r => string.Equals(r.Pattern, targetDomain, StringComparison.OrdinalIgnoreCase)))
                {
                    s.Bypass.Rules.Add(new BypassRule
                    {
                        Id = $"bp-{Guid.NewGuid():N}"[..16],
                        Name = targetDomain,
                        Pattern = targetDomain,
                        MatchKind = RoutingMatchKind.DomainSuffix,
                        Mode = BypassMode.AutoHybrid,
                        Category = "Custom",
                        Enabled = true,
                    });
                }
            }).ConfigureAwait(false);

        if (!updated) return;

        if (_settings is not null)
        {
            // Settings are flushed before the bypass engine restarts and before the service is
            // asked to reload.
            await _settings.FlushAsync().ConfigureAwait(false);
        }

        if (_bypassEngine is not null)
        {
            var bypassState = _bypassEngine.GetStats().State;
            // Only a Running or Degraded engine is restarted; a stopped engine is not started by
            // this command.
            if (bypassState is BypassEngineState.Running or BypassEngineState.Degraded)
            {
                try
                {
                    await _bypassEngine.RestartAsync().ConfigureAwait(false);
                }
                catch
                {
                }
            }
        }

        if (_serviceClient?.ConnectionState == ServiceConnectionState.Connected)
        {
            // Unlike ClearMonitor, this request is awaited before the feedback text is set.
            await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ReloadConfiguration)).ConfigureAwait(false);
        }

        SetFeedbackOnUi(string.Format(CultureInfo.CurrentCulture, Localization.LocalizationManager.Instance["Monitor_Action_BypassAdded"], targetDomain));
    }

    [RelayCommand]
    private void CopyDomain(string? domain)
    {
        // An explicit argument wins over the selected row; a blank result does nothing.
        var target = (domain ?? SelectedQuery?.Domain)?.Trim();
        if (string.IsNullOrWhiteSpace(target)) return;

        try
        {
            System.Windows.Clipboard.SetText(target);
            ActionFeedback = string.Format(CultureInfo.CurrentCulture, Localization.LocalizationManager.Instance["Monitor_Action_Copied"], target);
        }
        catch
        {
            // Clipboard may be unavailable; ignore.
        }
    }

    [RelayCommand]
    private void ExportCsv()
    {
        // On the analytics tab the shown domain aggregates are exported; otherwise the filtered
        // query list as shown, not the whole buffer.
        var exportingDomains = ActiveTabIndex == 1;
        var dialog = new SaveFileDialog
        {
            Title = Localization.LocalizationManager.Instance["Monitor_ExportCsv"],
            Filter = "CSV files (*.csv)|*.csv|All files (*.*)|*.*",
            DefaultExt = ".csv",
            FileName = exportingDomains
                ? $"garledex-domains-{DateTime.Now:yyyyMMdd-HHmmss}.csv"
                : $"garledex-queries-{DateTime.Now:yyyyMMdd-HHmmss}.csv",
        };
        // A cancelled dialog exits without writing.
        if (dialog.ShowDialog() != true) return;

        try
        {
            var csv = exportingDomains
                ? CsvExportHelper.SerializeDomainAnalytics(DisplayedDomainAggregates)
                : CsvExportHelper.SerializeQueries(QueryEntries);
            // Written as UTF-8 with a byte order mark.
            File.WriteAllText(dialog.FileName, csv, new UTF8Encoding(encoderShouldEmitUTF8Identifier: true));
            var exportedCount = exportingDomains ? DisplayedDomainAggregates.Count : QueryEntries.Count;
            ActionFeedback = string.Format(CultureInfo.CurrentCulture, Localization.LocalizationManager.Instance["Monitor_Action_Exported"], exportedCount, Path.GetFileName(dialog.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ActionFeedback = ex.Message;
        }
    }

    public void RefreshAll()
    {
        ApplyEngineStats(_dnsEngine.GetStats());

        // This is a full reload from local diagnostics, capped at MaxLocalQueryBuffer. The cursor
        // is reset with the buffer and raised only to the reloaded rows, so rows the service
        // delivered earlier are fetched again by the next poll.
        _allQueries.Clear();
        _lastSyncedSequenceId = 0;
        // Keeps the first MaxLocalQueryBuffer rows in the order the diagnostics service returns
        // them, tracking the highest SequenceId seen.
        foreach (var entry in _diagnostics.GetMonitorEntries().Take(MaxLocalQueryBuffer))
        {
            _allQueries.Add(entry);
            if (entry.SequenceId > _lastSyncedSequenceId)
            {
                _lastSyncedSequenceId = entry.SequenceId;
            }
        }

        RebuildFilteredQueries();
        ApplyAnalyticsSnapshot(_diagnostics.GetQueryAnalyticsSnapshot(50));

        // Failover history is replaced as a whole from the local failover service.
        FailoverEvents.Clear();
        foreach (var ev in _failover.GetFailoverHistory())
        {
            FailoverEvents.Add(ev);
        }
    }

    private void RefreshAvailableResolvers()
    {
        // Without a resolver library, the list and the current resolver id stay as they are.
        if (_resolverLibrary is null) return;

        AvailableResolvers.Clear();
        foreach (var resolver in _resolverLibrary.GetEnabled())
        {
            AvailableResolvers.Add(resolver);
        }

        // Keeps the current id when it is still enabled; otherwise selects the first resolver.
        // With no enabled resolvers the id is unchanged.
        if (AvailableResolvers.Count > 0 && !AvailableResolvers.Any(r => string.Equals(r.Id, InspectorTargetResolverId, StringComparison.OrdinalIgnoreCase)))
        {
            InspectorTargetResolverId = AvailableResolvers[0].Id;
        }
    }

    /// <summary>
    /// Used after block/allow edits: flush settings, reload local blocklists, then, when connected,
    /// ask the service to reload its configuration and send a filter and cache stats request whose
    /// response is not used.
    /// </summary>
    private async Task SyncFilteringMutationAsync()
    {
        if (_settings is not null)
        {
            await _settings.FlushAsync().ConfigureAwait(false);
        }

        if (_filtering is not null)
        {
            try
            {
                _filtering.ReloadBlocklistsFromDisk();
            }
            catch
            {
            }
        }

        if (_serviceClient?.ConnectionState == ServiceConnectionState.Connected)
        {
            await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ReloadConfiguration)).ConfigureAwait(false);
            await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.GetFilterAndCacheStats)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Used after rewrite and routing edits: flush settings, then ask a connected service to
    /// reload.
    /// </summary>
    private async Task SyncConfigToEngineAndServiceAsync()
    {
        if (_settings is not null)
        {
            await _settings.FlushAsync().ConfigureAwait(false);
        }

        if (_serviceClient?.ConnectionState == ServiceConnectionState.Connected)
        {
            await _serviceClient.SendAsync(new IpcRequest(IpcRequestKind.ReloadConfiguration)).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Callers reach this after awaits with ConfigureAwait(false), so BeginInvoke queues the
    /// assignment when off the UI thread; without an Application it assigns directly.
    /// </summary>
    private void SetFeedbackOnUi(string message)
    {
        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ActionFeedback = message);
        }
        else
        {
            ActionFeedback = message;
        }
    }

    /// <summary>
    /// Returns null for blank input or a blank normalized result, so callers need a single null
    /// check.
    /// </summary>
    private static string? NormalizeActionDomain(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        var normalized = RoutingMatcher.NormalizeDomain(raw);
        return string.IsNullOrWhiteSpace(normalized) ? null : normalized;
    }

    private void ApplyEngineStats(DnsEngineRuntimeStats stats)
    {
        EngineState = stats.State;
        ActiveResolverName = stats.ActiveResolverName;
        TotalQueries = stats.TotalQueries;
        BlockedQueries = stats.BlockedQueries;
        // Invariant "0.#" formatting: 87.25 shows "87.3%" and 100 shows "100%".
        CacheHitRatioText = string.Create(CultureInfo.InvariantCulture, $"{stats.CacheHitRatioPercent:0.#}%");
        // A missing last latency shows a dash.
        LastLatencyText = stats.LastLatencyMs is { } lat
            ? string.Create(CultureInfo.InvariantCulture, $"{lat:0.#} ms")
            : "—";
    }

    private void ApplyAnalyticsSnapshot(QueryAnalyticsSnapshot snapshot)
    {
        _latestAnalytics = snapshot;
        UniqueDomainsCount = snapshot.UniqueDomainCount;
        FailedQueriesCount = snapshot.TotalFailedQueries;
        // "0" formatting rounds to a whole number, so 12.6 queries per minute shows "13/m".
        QueriesPerMinuteText = string.Create(CultureInfo.InvariantCulture, $"{snapshot.CurrentQueriesPerMinute:0}/m");

        // Keeps the larger of the two totals; a later ApplyEngineStats can still set it lower.
        if (snapshot.TotalObservedQueries > TotalQueries)
        {
            TotalQueries = snapshot.TotalObservedQueries;
        }

        RebuildDisplayedAnalytics();
    }

    private void RebuildDisplayedAnalytics()
    {
        // Unknown category names fall back to TopQueried.
        var aggregates = SelectedAnalyticsCategory switch
        {
            "TopBlocked" => _latestAnalytics.TopBlocked,
            "TopFailed" => _latestAnalytics.TopFailed,
            _ => _latestAnalytics.TopQueried,
        };

        DisplayedDomainAggregates.Clear();
        foreach (var a in aggregates)
        {
            DisplayedDomainAggregates.Add(a);
        }
    }

    private bool MatchesCurrentFilter(LiveQueryMonitorEntry entry)
    {
        // The checks run in order and the first failed one rejects the entry.
        if (!string.Equals(SelectedOutcomeFilter, "All", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(entry.Outcome, SelectedOutcomeFilter, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!string.Equals(SelectedRecordTypeFilter, "All", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(entry.RecordType, SelectedRecordTypeFilter, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (OnlySlowQueries)
        {
            // Slow means at least 100 ms: 99.9 is rejected, 100 passes, and rows without a latency
            // are rejected.
            if (!entry.LatencyMs.HasValue || entry.LatencyMs.Value < 100)
            {
                return false;
            }
        }

        // The trimmed search text is matched case-insensitively against five fields; a null
        // optional field counts as no match.
        var search = SearchQuery?.Trim();
        if (!string.IsNullOrEmpty(search))
        {
            if (!entry.Domain.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !entry.ResolverName.Contains(search, StringComparison.OrdinalIgnoreCase)
                && !(entry.AnswerSummary?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                && !(entry.MatchedRule?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false)
                && !(entry.ResponseCode?.Contains(search, StringComparison.OrdinalIgnoreCase) ?? false))
            {
                return false;
            }
        }

        return true;
    }

    private void RebuildFilteredQueries()
    {
        // Full rebuild, preserving the buffer's newest-first order.
        QueryEntries.Clear();
        foreach (var entry in _allQueries)
        {
            if (MatchesCurrentFilter(entry))
            {
                QueryEntries.Add(entry);
            }
        }
        UpdateFilteredCountSummary();
    }

    private void UpdateFilteredCountSummary()
    {
        // Invariant "N0" adds thousands separators, so 1234 shows "1,234".
        FilteredCountSummary = string.Create(CultureInfo.InvariantCulture, $"{QueryEntries.Count:N0} / {_allQueries.Count:N0}");
    }

    private void OnQueryObserved(object? sender, LiveQueryMonitorEntry entry)
    {
        // Diagnostics events can arrive off the UI thread, so the insert is queued onto the
        // dispatcher; InsertObservedQuery checks suspension again because it may run after
        // suspension began.
        if (_isShellSuspended) return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => InsertObservedQuery(entry));
            return;
        }
        InsertObservedQuery(entry);
    }

    private void OnFailoverOccurred(object? sender, FailoverEventEntry ev)
    {
        // Same dispatcher handoff as OnQueryObserved, for failover events.
        if (_isShellSuspended) return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => InsertFailoverEvent(ev));
            return;
        }
        InsertFailoverEvent(ev);
    }

    private void OnEngineStateChanged(object? sender, DnsEngineRuntimeStats stats)
    {
        // Same dispatcher handoff, applying the engine stats carried by the event.
        if (_isShellSuspended) return;

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => ApplyEngineStats(stats));
            return;
        }

        ApplyEngineStats(stats);
    }

    private void OnServiceClientStateChanged(object? sender, EventArgs e)
    {
        // Polling runs only while the shell is active and the client is connected; any other state
        // change stops the timer.
        void Sync()
        {
            if (!_isShellSuspended && _serviceClient?.ConnectionState == ServiceConnectionState.Connected)
            {
                StartServicePolling();
            }
            else
            {
                StopServicePolling();
            }
        }

        var dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(Sync);
        }
        else
        {
            Sync();
        }
    }

    private void StartServicePolling()
    {
        // No-op when suspended, already running or not connected.
        if (_isShellSuspended
            || _servicePollTimer is { IsEnabled: true }
            || _serviceClient?.ConnectionState != ServiceConnectionState.Connected)
        {
            return;
        }

        // Polls once immediately instead of waiting for the first 1.5-second tick.
        _ = PollServiceStateAsync();

        if (_servicePollTimer is null)
        {
            // Without an Application dispatcher no timer is created, and only the immediate poll
            // runs.
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            if (dispatcher is not null)
            {
                _servicePollTimer = new DispatcherTimer(
                    TimeSpan.FromSeconds(1.5),
                    DispatcherPriority.Background,
                    OnServicePollTick,
                    dispatcher);
            }
        }

        _servicePollTimer?.Start();
    }

    private void StopServicePolling()
    {
        if (_servicePollTimer is not null)
        {
            // The Tick handler is detached and the timer dropped, so StartServicePolling will
            // create a fresh one.
            _servicePollTimer.Stop();
            _servicePollTimer.Tick -= OnServicePollTick;
            _servicePollTimer = null;
        }
    }

    private void OnServicePollTick(object? sender, EventArgs e)
    {
        _ = PollServiceStateAsync();
    }

    private async Task PollServiceStateAsync()
    {
        // Skips when a poll is already running or the client is not connected.
        if (_isServicePollInFlight || _serviceClient?.ConnectionState != ServiceConnectionState.Connected)
        {
            return;
        }

        _isServicePollInFlight = true;
        try
        {
            // 1. Sync Stats
            if (_dnsEngine is HybridDnsEngineProxy proxy)
            {
                // Refreshes the proxy from the service so the GetStats call applied below reflects
                // the service's numbers.
                await proxy.RefreshFromServiceAsync().ConfigureAwait(false);
            }

            List<LiveQueryMonitorEntry>? deltaQueries = null;
            QueryAnalyticsSnapshot? analytics = null;

            if (!IsPaused)
            {
                // 2. Sync Monitor Queries (delta-sync via cursor)
                var afterId = _lastSyncedSequenceId;
                // The first sync (cursor 0) asks for up to 1500 rows; later deltas ask for up to
                // 1000.
                int limit = afterId == 0 ? 1500 : 1000;
                var queryResponse = await _serviceClient.SendAsync(
                    new IpcRequest(IpcRequestKind.GetLiveQueriesSnapshot, default, $"after={afterId}&limit={limit}")).ConfigureAwait(false);

                if (queryResponse?.Success == true && queryResponse.Message is { } queryJson)
                {
                    deltaQueries = JsonSerializer.Deserialize<List<LiveQueryMonitorEntry>>(queryJson, SettingsJson.Options);
                }

                // Asks for the same top-50 size that the local GetQueryAnalyticsSnapshot calls
                // use.
                var analyticsResponse = await _serviceClient.SendAsync(
                    new IpcRequest(IpcRequestKind.GetQueryAnalyticsSnapshot, default, "50")).ConfigureAwait(false);

                if (analyticsResponse?.Success == true && analyticsResponse.Message is { } analyticsJson)
                {
                    analytics = JsonSerializer.Deserialize<QueryAnalyticsSnapshot>(analyticsJson, SettingsJson.Options);
                }
            }

            // 3. Sync Failover History
            List<FailoverEventEntry>? failovers = null;
            // Fetched even while paused, so failover history keeps updating.
            var failoverResponse = await _serviceClient.SendAsync(
                new IpcRequest(IpcRequestKind.GetFailoverEventsSnapshot)).ConfigureAwait(false);

            if (failoverResponse?.Success == true && failoverResponse.Message is { } failoverJson)
            {
                failovers = JsonSerializer.Deserialize<List<FailoverEventEntry>>(failoverJson, SettingsJson.Options);
            }

            // Dispatch to UI
            var uiDispatcher = System.Windows.Application.Current?.Dispatcher;
            if (uiDispatcher is not null && !uiDispatcher.CheckAccess())
            {
                // Awaited, so the in-flight flag is cleared only after the results are applied on
                // the UI thread.
                await uiDispatcher.InvokeAsync(() =>
                {
                    ApplyEngineStats(_dnsEngine.GetStats());
                    
                    if (deltaQueries is not null)
                    {
                        UpdateQueries(deltaQueries);
                    }
                    if (analytics is not null)
                    {
                        ApplyAnalyticsSnapshot(analytics);
                    }
                    if (failovers is not null)
                    {
                        UpdateFailovers(failovers);
                    }
                });
            }
            else
            {
                ApplyEngineStats(_dnsEngine.GetStats());
                
                if (deltaQueries is not null)
                {
                    UpdateQueries(deltaQueries);
                }
                if (analytics is not null)
                {
                    ApplyAnalyticsSnapshot(analytics);
                }
                if (failovers is not null)
                {
                    UpdateFailovers(failovers);
                }
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or System.Text.Json.JsonException or ObjectDisposedException or InvalidOperationException)
        {
            // Ignore transient polling failures.
        }
        finally
        {
            // Cleared in every case so the next tick can poll again.
            _isServicePollInFlight = false;
        }
    }

    /// <summary>
    /// Walks the delta from last to first, inserting each row at index 0. With cursor 9 and rows
    /// [12, 11, 10]: 10 goes in first and the cursor becomes 10, then 11 and 12 go in front, giving
    /// [12, 11, 10, ...] and a cursor of 12. Rows at or below the cursor are skipped as already
    /// held; rows with a SequenceId of 0 or less are always inserted and never move the cursor.
    /// </summary>
    private void UpdateQueries(List<LiveQueryMonitorEntry> deltaQueries)
    {
        if (deltaQueries.Count == 0) return;

        for (int i = deltaQueries.Count - 1; i >= 0; i--)
        {
            var entry = deltaQueries[i];
            if (entry.SequenceId <= 0 || entry.SequenceId > _lastSyncedSequenceId)
            {
                _allQueries.Insert(0, entry);
                if (entry.SequenceId > _lastSyncedSequenceId)
                {
                    _lastSyncedSequenceId = entry.SequenceId;
                }

                // Only new rows that pass the current filter reach the shown list.
                if (MatchesCurrentFilter(entry))
                {
                    QueryEntries.Insert(0, entry);
                }
            }
        }

        // Trims the oldest rows from both lists after the whole batch is inserted.
        while (_allQueries.Count > MaxLocalQueryBuffer)
        {
            _allQueries.RemoveAt(_allQueries.Count - 1);
        }
        while (QueryEntries.Count > MaxLocalQueryBuffer)
        {
            QueryEntries.RemoveAt(QueryEntries.Count - 1);
        }

        UpdateFilteredCountSummary();
    }

    /// <summary>
    /// Replaces the list wholesale with the service snapshot; the 100-row cap used by
    /// InsertFailoverEvent is not applied here.
    /// </summary>
    private void UpdateFailovers(List<FailoverEventEntry> failovers)
    {
        FailoverEvents.Clear();
        foreach (var ev in failovers)
        {
            FailoverEvents.Add(ev);
        }
    }

    /// <summary>
    /// Local event path: every row is inserted at the front and only raises the cursor, without the
    /// cursor comparison that UpdateQueries makes.
    /// </summary>
    void InsertObservedQuery(LiveQueryMonitorEntry entry)
    {
        if (_isShellSuspended) return;

        _allQueries.Insert(0, entry);
        if (entry.SequenceId > _lastSyncedSequenceId)
        {
            _lastSyncedSequenceId = entry.SequenceId;
        }

        while (_allQueries.Count > MaxLocalQueryBuffer)
        {
            _allQueries.RemoveAt(_allQueries.Count - 1);
        }

        if (MatchesCurrentFilter(entry))
        {
            QueryEntries.Insert(0, entry);
            while (QueryEntries.Count > MaxLocalQueryBuffer)
            {
                QueryEntries.RemoveAt(QueryEntries.Count - 1);
            }
        }
        UpdateFilteredCountSummary();

        // Recomputes local analytics only while the analytics tab is shown, and at most once per
        // second: events at ticks 5000 and 5600 give one recompute, and the next comes at 6000 or
        // later.
        if (ActiveTabIndex == 1 && Environment.TickCount64 - _lastAnalyticsRefreshTick >= 1000)
        {
            _lastAnalyticsRefreshTick = Environment.TickCount64;
            ApplyAnalyticsSnapshot(_diagnostics.GetQueryAnalyticsSnapshot(50));
        }
    }

    /// <summary>
    /// Newest event first, keeping at most 100 events.
    /// </summary>
    void InsertFailoverEvent(FailoverEventEntry ev)
    {
        FailoverEvents.Insert(0, ev);
        while (FailoverEvents.Count > 100)
        {
            FailoverEvents.RemoveAt(FailoverEvents.Count - 1);
        }
    }
}
