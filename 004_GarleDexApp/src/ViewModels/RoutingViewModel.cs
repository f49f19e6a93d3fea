/*
 * Backs the DNS routing page by copying profiles, the selected profile's rules, local rewrites and
 * recent logs from IDnsRoutingService into observable collections. Commands call the service and
 * then reload everything through RefreshAll. Setters that mirror service state (routing enabled,
 * selected profile, fallback resolver) write back to the service unless the _loading flag is set,
 * so a reload does not echo its own values. Event handlers are attached on navigation to the page
 * and detached on navigation away or disposal. While the shell is suspended, events only record
 * that a refresh is owed, and OnShellResumed performs it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

public sealed partial class RoutingViewModel : PageViewModel
{
    /// <summary>
    /// Source of profiles, rules, local rewrites and logs, and target of every change made on this
    /// page.
    /// </summary>
    private readonly IDnsRoutingService _routing;
    /// <summary>
    /// Resolves resolver ids to endpoints for display and for the fallback and rule pickers.
    /// </summary>
    private readonly IResolverLibraryService _resolvers;

    /// <summary>
    /// True while state is being loaded from the service; the property-changed hooks return early
    /// so a reload is not written back.
    /// </summary>
    private bool _loading;
    /// <summary>
    /// Set between OnShellSuspended and OnShellResumed; event handlers defer work instead of
    /// refreshing while it is true.
    /// </summary>
    private bool _isShellSuspended;
    /// <summary>
    /// Records that an event arrived during suspension, so OnShellResumed knows a full reload is
    /// owed.
    /// </summary>
    private bool _needsRefreshOnResume;

    public ObservableCollection<DnsRoutingProfile> Profiles { get; } = new();
    public ObservableCollection<RoutingRuleItemViewModel> ProfileRules { get; } = new();
    public ObservableCollection<LocalDnsRewriteRule> LocalRewrites { get; } = new();
    public ObservableCollection<RoutingLogEntry> RecentLogs { get; } = new();

    /// <summary>
    /// Every value of the enum, listed for the rule editor's match-kind picker.
    /// </summary>
    public IReadOnlyList<RoutingMatchKind> MatchKinds { get; } = Enum.GetValues<RoutingMatchKind>();
    public IReadOnlyList<LocalDnsRewriteRecordType> RewriteRecordTypes { get; } = Enum.GetValues<LocalDnsRewriteRecordType>();

    [ObservableProperty] private bool _isRoutingEnabled = true;
    [ObservableProperty] private DnsRoutingProfile _selectedProfile;
    [ObservableProperty] private DnsResolverEndpoint _selectedFallbackResolver;
    [ObservableProperty] private string _newProfileName = string.Empty;
    [ObservableProperty] private string? _statusMessage;
    [ObservableProperty] private string? _errorMessage;

    // Routing rule dialog state
    [ObservableProperty] private bool _isRuleEditorOpen;
    [ObservableProperty] private string? _editingRuleId;
    [ObservableProperty] private string _ruleName = string.Empty;
    [ObservableProperty] private string _rulePattern = string.Empty;
    [ObservableProperty] private RoutingMatchKind _ruleMatchKind;
    [ObservableProperty] private DnsResolverEndpoint _ruleResolver;
    /// <summary>
    /// Kept as text for the input box; SaveRuleAsync parses it and accepts only 1 to 9999.
    /// </summary>
    [ObservableProperty] private string _rulePriorityText = "50";
    [ObservableProperty] private string? _ruleEditorError;

    // Preview
    [ObservableProperty] private string _testDomainInput = "store.steampowered.com";
    [ObservableProperty] private RoutingDecision? _lastTestDecision;
    [ObservableProperty] private string? _lastTestSummary;

    // Local rewrite form
    [ObservableProperty] private string _rewriteDomain = string.Empty;
    [ObservableProperty] private LocalDnsRewriteRecordType _rewriteRecordType;
    [ObservableProperty] private string _rewriteTarget = string.Empty;
    [ObservableProperty] private string _rewriteTtlText = "60";
    [ObservableProperty] private string? _rewriteError;

    /// <summary>
    /// Re-queried from the library on each read; RefreshAll raises a change for it so bindings
    /// fetch the current list.
    /// </summary>
    public IReadOnlyList<DnsResolverEndpoint> AvailableResolvers => _resolvers.GetEnabled();

    public bool HasNoLocalRewrites => LocalRewrites.Count == 0;

    /// <summary>
    /// Built-in profiles cannot be deleted; OnSelectedProfileChanged raises the change for this
    /// property.
    /// </summary>
    public bool CanDeleteSelectedProfile => SelectedProfile is not null && !SelectedProfile.IsBuiltIn;

    public RoutingViewModel(IDnsRoutingService routing, IResolverLibraryService resolvers)
        : base("Nav_Routing", "Page_Routing_Subtitle")
    {
        _routing = routing;
        _resolvers = resolvers;

        // Assigning the backing fields directly skips the generated setters, so none of the change
        // hooks run and nothing is written back to the service during construction.
        _loading = true;
        _isRoutingEnabled = _routing.IsRoutingEnabled;
        _selectedProfile = _routing.GetActiveProfile();
        _selectedFallbackResolver = _resolvers.GetByIdOrDefault(_selectedProfile.FallbackResolverId);
        _ruleResolver = _selectedFallbackResolver;
        _loading = false;

        // Fills the collections and re-reads the selection through the normal load path.
        RefreshAll();
    }

    // ---------------------------------------------------------------
    // Lifecycle
    // ---------------------------------------------------------------

    public override void OnNavigatedTo()
    {
        // Removing before adding keeps repeated navigation from attaching the same handler twice;
        // removing a handler that is not attached does nothing.
        _routing.RoutingChanged -= OnRoutingChanged;
        _routing.RoutingChanged += OnRoutingChanged;
        _routing.LogAdded -= OnLogAdded;
        _routing.LogAdded += OnLogAdded;
        // Resolver library changes use the same handler as routing changes, so they also trigger a
        // full reload.
        _resolvers.LibraryChanged -= OnRoutingChanged;
        _resolvers.LibraryChanged += OnRoutingChanged;

        // Skipped while suspended; otherwise the reload here satisfies any refresh that was owed,
        // so the flag is cleared.
        if (!_isShellSuspended)
        {
            RefreshAll();
            _needsRefreshOnResume = false;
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
            _needsRefreshOnResume = false;
            RefreshAll();
        }
    }

    /// <summary>
    /// Events raised while away from the page are not tracked; OnNavigatedTo reloads everything on
    /// return.
    /// </summary>
    public override void OnNavigatedFrom()
    {
        _routing.RoutingChanged -= OnRoutingChanged;
        _routing.LogAdded -= OnLogAdded;
        _resolvers.LibraryChanged -= OnRoutingChanged;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _routing.RoutingChanged -= OnRoutingChanged;
            _routing.LogAdded -= OnLogAdded;
            _resolvers.LibraryChanged -= OnRoutingChanged;
        }
        base.Dispose(disposing);
    }

    // ---------------------------------------------------------------
    // Commands
    // ---------------------------------------------------------------

    [RelayCommand]
    private void OpenAddRule()
    {
        // A null EditingRuleId marks the dialog as adding a new rule rather than editing one.
        EditingRuleId = null;
        RuleName = string.Empty;
        RulePattern = string.Empty;
        RuleMatchKind = default;
        // Uses the primary resolver when no fallback resolver is selected.
        RuleResolver = SelectedFallbackResolver ?? _resolvers.GetPrimaryResolver();
        RulePriorityText = "50";
        RuleEditorError = null;
        IsRuleEditorOpen = true;
    }

    [RelayCommand]
    private void OpenEditRule(RoutingRuleItemViewModel item)
    {
        // The command parameter comes from the view and may be null.
        if (item is null) return;
        EditingRuleId = item.Rule.Id;
        RuleName = item.Rule.Name;
        RulePattern = item.Rule.Pattern;
        RuleMatchKind = item.Rule.MatchKind;
        RuleResolver = item.Resolver;
        // Formatted with the invariant culture so that SaveRuleAsync's invariant parse reads it
        // back unchanged.
        RulePriorityText = item.Rule.Priority.ToString(CultureInfo.InvariantCulture);
        RuleEditorError = null;
        IsRuleEditorOpen = true;
    }

    [RelayCommand]
    private void CancelRuleEditor()
    {
        IsRuleEditorOpen = false;
        RuleEditorError = null;
    }

    /// <summary>
    /// With concurrent execution disabled, the command cannot run again until the save finishes,
    /// which blocks double submits.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task SaveRuleAsync()
    {
        // For example, "50" gives priority 50, while "0", "10000" or "abc" show the localized
        // error and the dialog stays open.
        if (!int.TryParse(RulePriorityText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var priority) || priority < 1 || priority > 9999)
        {
            RuleEditorError = GarleDex.App.Localization.LocalizationManager.Instance["Routing_Err_InvalidPriority"];
            return;
        }

        // An empty Id is sent when adding a new rule. SelectedProfile is assumed non-null here.
        var rule = new DnsRoutingRule
        {
            Id = EditingRuleId ?? string.Empty,
            ProfileId = SelectedProfile!.Id,
            Name = RuleName.Trim(),
            Pattern = RulePattern.Trim(),
            MatchKind = RuleMatchKind,
            ResolverId = (RuleResolver ?? _resolvers.GetPrimaryResolver()).Id,
            Priority = priority,
            IsEnabled = true
        };

        // On failure the service's error is shown inside the dialog and nothing else changes.
        var (ok, persisted, err) = await _routing.AddOrUpdateRuleAsync(rule);
        if (!ok)
        {
            RuleEditorError = err;
            return;
        }

        IsRuleEditorOpen = false;
        RuleEditorError = null;
        ErrorMessage = null;
        // The message uses the name returned by the service rather than the text that was typed.
        StatusMessage = GarleDex.App.Localization.LocalizationManager.Instance.Format("Routing_Msg_RuleSaved", persisted.Name);
        RefreshAll();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RemoveRuleAsync(RoutingRuleItemViewModel item)
    {
        if (item is null) return;
        // A false result leaves the status, error and lists unchanged.
        if (await _routing.RemoveRuleAsync(item.Id))
        {
            ErrorMessage = null;
            StatusMessage = GarleDex.App.Localization.LocalizationManager.Instance.Format("Routing_Msg_RuleRemoved", item.Name);
            RefreshAll();
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ToggleRuleEnabledAsync(RoutingRuleItemViewModel item)
    {
        if (item is null) return;
        // Sends the opposite of the item's current state, then reloads so the list shows what the
        // service now holds.
        await _routing.SetRuleEnabledAsync(item.Id, !item.IsEnabled);
        RefreshAll();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task AddProfileAsync()
    {
        // Blank names are ignored without any message.
        if (string.IsNullOrWhiteSpace(NewProfileName)) return;
        // The new profile gets an empty description and the currently selected fallback resolver.
        var (ok, profile, err) = await _routing.AddCustomProfileAsync(NewProfileName.Trim(), string.Empty, SelectedFallbackResolver.Id);
        if (!ok)
        {
            ErrorMessage = err;
            return;
        }
        NewProfileName = string.Empty;
        ErrorMessage = null;
        StatusMessage = GarleDex.App.Localization.LocalizationManager.Instance.Format("Routing_Msg_ProfileCreated", profile!.Name);
        RefreshAll();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RemoveSelectedProfileAsync()
    {
        // The name is captured before removal because RefreshAll replaces the selected profile.
        if (SelectedProfile is null || SelectedProfile.IsBuiltIn) return;
        var name = SelectedProfile.Name;
        if (await _routing.RemoveCustomProfileAsync(SelectedProfile.Id))
        {
            ErrorMessage = null;
            StatusMessage = GarleDex.App.Localization.LocalizationManager.Instance.Format("Routing_Msg_ProfileRemoved", name);
            RefreshAll();
        }
    }

    [RelayCommand]
    private void TestDomain()
    {
        if (string.IsNullOrWhiteSpace(TestDomainInput)) return;
        // Evaluates the domain against the selected profile's rules; the result says whether a
        // rule matched or the fallback resolver applied.
        var decision = _routing.ResolveForDomain(TestDomainInput, SelectedProfile!.Id);
        LastTestDecision = decision;
        // A fallback result omits rule details; a match shows the rule name, or "Rule" if it has
        // none, and its pattern.
        LastTestSummary = decision.IsFallback
            ? GarleDex.App.Localization.LocalizationManager.Instance.Format("Routing_Test_FallbackResult", decision.Domain, decision.ResolverName, decision.Protocol)
            : GarleDex.App.Localization.LocalizationManager.Instance.Format("Routing_Test_MatchedResult", decision.Domain, decision.MatchedRuleName ?? "Rule", decision.MatchedPattern ?? "", decision.ResolverName, decision.Protocol);
        // The test is logged with query type "TEST" and no latency, then the log list is reloaded
        // so the entry appears.
        _routing.RecordRoutingLog(decision, queryType: "TEST", latencyMs: null);
        RefreshLogs();
    }

    [RelayCommand]
    private void ClearLogs()
    {
        _routing.ClearLogs();
        RefreshLogs();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task AddLocalRewriteAsync()
    {
        RewriteError = null;
        var domain = (RewriteDomain ?? string.Empty).Trim();
        // "*.example.com" becomes a Wildcard rule and "example.com" an Exact rule.
        var matchKind = domain.Contains('*') ? RoutingMatchKind.Wildcard : RoutingMatchKind.Exact;
        // Text that does not parse as an integer, such as "abc", falls back to a TTL of 60.
        var ttl = int.TryParse(RewriteTtlText, NumberStyles.Integer, CultureInfo.InvariantCulture, out var parsedTtl) ? parsedTtl : 60;

        var rule = new LocalDnsRewriteRule
        {
            Id = string.Empty,
            Pattern = domain,
            MatchKind = matchKind,
            RecordType = RewriteRecordType,
            TargetValue = (RewriteTarget ?? string.Empty).Trim(),
            TtlSeconds = ttl,
            IsEnabled = true
        };

        var (ok, _, err) = await _routing.AddOrUpdateLocalRewriteAsync(rule);
        if (!ok)
        {
            // Uses a default message when the service returns no error text.
            RewriteError = err ?? "Invalid local rewrite rule.";
            return;
        }

        // Only the domain and target are cleared on success; the record type and TTL text are kept
        // for the next entry.
        RewriteDomain = string.Empty;
        RewriteTarget = string.Empty;
        RefreshAll();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ToggleLocalRewriteAsync(LocalDnsRewriteRule rule)
    {
        if (rule is null) return;
        await _routing.SetLocalRewriteEnabledAsync(rule.Id, !rule.IsEnabled);
        RefreshAll();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RemoveLocalRewriteAsync(LocalDnsRewriteRule rule)
    {
        if (rule is null) return;
        await _routing.RemoveLocalRewriteAsync(rule.Id);
        RefreshAll();
    }

    // ---------------------------------------------------------------
    // Refresh helpers
    // ---------------------------------------------------------------

    public void RefreshAll()
    {
        // Setting _loading inside try/finally stops the assignments below from being written back,
        // and resets it even if a service call throws.
        _loading = true;
        try
        {
            IsRoutingEnabled = _routing.IsRoutingEnabled;
            OnPropertyChanged(nameof(AvailableResolvers));

            var list = _routing.GetProfiles();
            var active = _routing.GetActiveProfile();
            Profiles.Clear();
            foreach (var p in list) Profiles.Add(p);
            // Matches the active profile by Id, ignoring case, and falls back to the first profile
            // if no match is found; an empty list would make Profiles[0] throw.
            SelectedProfile = Profiles.FirstOrDefault(p => string.Equals(p.Id, active.Id, StringComparison.OrdinalIgnoreCase)) ?? Profiles[0];

            // Shows the fallback resolver stored on whichever profile ended up selected.
            SelectedFallbackResolver = _resolvers.GetByIdOrDefault(SelectedProfile.FallbackResolverId);

            ProfileRules.Clear();
            foreach (var r in _routing.GetRulesForProfile(SelectedProfile.Id))
            {
                // Pairs each rule with its resolver endpoint so the row can show the resolver.
                var resolver = _resolvers.GetByIdOrDefault(r.ResolverId);
                ProfileRules.Add(new RoutingRuleItemViewModel(r, resolver));
            }

            LocalRewrites.Clear();
            foreach (var r in _routing.GetLocalRewrites()) LocalRewrites.Add(r);
            // HasNoLocalRewrites is computed, so its change is raised after the list is rebuilt.
            OnPropertyChanged(nameof(HasNoLocalRewrites));

            RefreshLogs();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Replaces the whole log list with the service's current recent entries.
    /// </summary>
    private void RefreshLogs()
    {
        RecentLogs.Clear();
        foreach (var e in _routing.GetRecentLogs()) RecentLogs.Add(e);
    }

    /// <summary>
    /// The reload runs only after the active profile has been switched.
    /// </summary>
    private async Task SwitchProfileInternalAsync(string profileId)
    {
        await _routing.SetActiveProfileAsync(profileId);
        RefreshAll();
    }

    // ---------------------------------------------------------------
    // Property-changed hooks
    // ---------------------------------------------------------------

    partial void OnIsRoutingEnabledChanged(bool value)
    {
        // Fire-and-forget: the returned task is discarded, so errors from the call are not
        // observed here.
        if (_loading) return;
        _ = _routing.SetRoutingEnabledAsync(value);
    }

    partial void OnSelectedProfileChanged(DnsRoutingProfile value)
    {
        // Raised even during loads so the delete button follows every selection change.
        OnPropertyChanged(nameof(CanDeleteSelectedProfile));
        if (_loading || value is null) return;
        // A user pick makes the profile active in the service; the reload that follows runs with
        // _loading set, so it does not trigger this path again.
        _ = SwitchProfileInternalAsync(value.Id);
    }

    partial void OnSelectedFallbackResolverChanged(DnsResolverEndpoint value)
    {
        // Saves the new fallback onto the selected profile unless the value came from a reload or
        // is null.
        if (_loading || value is null || SelectedProfile is null) return;
        _ = _routing.SetProfileFallbackResolverAsync(SelectedProfile.Id, value.Id);
    }

    private void OnRoutingChanged(object? sender, EventArgs e)
    {
        // While suspended, the event only marks that a reload is owed.
        if (_isShellSuspended)
        {
            _needsRefreshOnResume = true;
            return;
        }

        // Refreshes immediately when no dispatcher exists or the caller is already on the UI
        // thread; otherwise the work is queued onto the dispatcher.
        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is not null && !d.CheckAccess())
        {
            // The suspension check is repeated because the shell may suspend between queuing this
            // call and running it.
            d.BeginInvoke(() =>
            {
                if (_isShellSuspended)
                {
                    _needsRefreshOnResume = true;
                    return;
                }

                RefreshAll();
            });
        }
        else
        {
            RefreshAll();
        }
    }

    /// <summary>
    /// Reloads only the log list, but a log event during suspension sets the same flag, which
    /// causes a full reload on resume.
    /// </summary>
    private void OnLogAdded(object? sender, RoutingLogEntry entry)
    {
        if (_isShellSuspended)
        {
            _needsRefreshOnResume = true;
            return;
        }

        var d = System.Windows.Application.Current?.Dispatcher;
        if (d is not null && !d.CheckAccess())
        {
            d.BeginInvoke(() =>
            {
                if (_isShellSuspended)
                {
                    _needsRefreshOnResume = true;
                    return;
                }

                RefreshLogs();
            });
        }
        else
        {
            RefreshLogs();
        }
    }
}
