/*
 * View model for a page that shows and controls the engine's gaming mode, profile, resolver
 * override and a live latency benchmark, with the engine services as the source of truth. User
 * edits reach the engine through the generated property-changed hooks, while RefreshAll reads
 * engine state back into the properties with the _loading flag raised so that those hooks do not
 * write it straight back. Engine, DNS and bypass events are moved onto the UI dispatcher when
 * needed and then refresh the view. A benchmark run resets the panel state, streams progress into
 * counters and a capped log, and leaves a clipboard text and a recommended resolver.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarleDex.App.Localization;
using GarleDex.Core.Interfaces;
using GarleDex.Core.Models;

namespace GarleDex.App.ViewModels;

/// <summary>Solrevio Stream Fast ViewModel.</summary>
public sealed partial class GamingViewModel : PageViewModel
{
    /// <summary>
    /// Upper bound on BenchmarkLogs; AddBenchmarkLogEntry drops the oldest entries beyond this
    /// count.
    /// </summary>
    private const int MaxBenchmarkLogEntries = 300;

    private readonly IGamingEngineService _gaming;
    private readonly IResolverLibraryService _resolvers;
    private readonly IDnsEngine _dnsEngine;
    private readonly IBypassEngineService? _bypassEngine;
    /// <summary>
    /// Stays null when no WPF Application exists, so every use of it is null-conditional and the
    /// elapsed text then changes only at the end of a run.
    /// </summary>
    private readonly DispatcherTimer? _benchmarkElapsedTimer;
    /// <summary>
    /// Replaced on each benchmark run; CancelBenchmark and Dispose cancel whichever source is
    /// current.
    /// </summary>
    private CancellationTokenSource? _benchmarkCts;
    /// <summary>
    /// Captured at run start and read both by the timer tick and by the final elapsed text in
    /// RunBenchmarkAsync.
    /// </summary>
    private DateTimeOffset _benchmarkStartedAt;
    /// <summary>
    /// While true, the partial On...Changed hooks return early, so that property writes made from
    /// engine state are not sent back to the engine as user choices.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    private bool _isGamingModeEnabled;

    [ObservableProperty]
    private bool _isSessionPinned;

    [ObservableProperty]
    private GamingSelectionProfile _selectedOptimizationProfile;

    [ObservableProperty]
    private GamingPlatformProfile _selectedGamingProfile;

    [ObservableProperty]
    private DnsResolverEndpoint? _selectedOverrideResolver;

    /// <summary>هوشیاری حیاتی : نام نتریسامانهی فعالِ استخراجشده (بدون ذخیرهسازی دنبالها)</summary>
    [ObservableProperty]
    private string _activeGamingResolverName = string.Empty;

    /// <summary>پیشنمایش دقیقِ دامنههای تحتِ هدایتِ پروفایلِ فعال</summary>
    [ObservableProperty]
    private string _activeProfileDomainsPreview = string.Empty;

    [ObservableProperty]
    private string _liveLatencyText = "—";

    [ObservableProperty]
    private string _liveCacheHitText = "0%";

    [ObservableProperty]
    private long _liveTotalQueries;

    /// <summary>— Benchmark —</summary>
    [ObservableProperty]
    private bool _isBenchmarking;

    [ObservableProperty]
    private bool _hasBenchmarkPanel;

    [ObservableProperty]
    private bool _benchmarkWasCancelled;

    [ObservableProperty]
    private double _benchmarkProgressPercent;

    [ObservableProperty]
    private string _benchmarkCounterText = "0 / 0";

    [ObservableProperty]
    private string _benchmarkQueryCounterText = "0 / 0";

    [ObservableProperty]
    private string _benchmarkCurrentTarget = "—";

    [ObservableProperty]
    private string _benchmarkElapsedDisplay = "0.0s";

    [ObservableProperty]
    private string _benchmarkHeaderKey = "Gaming_Bench_Header_Running";

    [ObservableProperty]
    private int _benchmarkSuccessQueries;

    [ObservableProperty]
    private int _benchmarkFailedQueries;

    [ObservableProperty]
    private string? _benchmarkLogClipboardText;

    [ObservableProperty]
    private string? _benchmarkProgressText;

    [ObservableProperty]
    private string? _statusMessage;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>— وضعیت ادغام بایپس ب— </summary>
    [ObservableProperty]
    private bool _isBypassActive;

    /// <summary>پروفایلها و نتریسامانهای ساخته شده : پروفایل نو</summary>
    [ObservableProperty]
    private string _newProfileName = string.Empty;

    [ObservableProperty]
    private string _newProfileDomains = string.Empty;

    [ObservableProperty]
    private string _bypassSynergySummary = string.Empty;

    /// <summary>پروفایلهای فعلی</summary>
    public ObservableCollection<GamingPlatformProfile> GamingProfiles { get; } = new();

    /// <summary>نتایج آخرین بکمارک مقایسه تأخیر</summary>
    public ObservableCollection<ResolverBenchmarkResult> BenchmarkResults { get; } = new();

    /// <summary>لاگ زنده تست سرعت بدون بلوکه کردن یونئک</summary>
    public ObservableCollection<GamingBenchmarkLogEntry> BenchmarkLogs { get; } = new();

    /// <summary>
    /// Every value of the enum, in declaration order, for the optimization profile picker.
    /// </summary>
    public IReadOnlyList<GamingSelectionProfile> OptimizationProfiles { get; } =
        Enum.GetValues<GamingSelectionProfile>();

    public GamingViewModel(
        IGamingEngineService gaming,
        IResolverLibraryService resolvers,
        IDnsEngine dnsEngine,
        IBypassEngineService? bypassEngine = null)
        : base("Nav_Gaming", "Page_Gaming_Subtitle")
    {
        _gaming = gaming;
        _resolvers = resolvers;
        _dnsEngine = dnsEngine;
        _bypassEngine = bypassEngine;

        // The timer is bound to the application's dispatcher so that its Tick runs on the UI
        // thread and can set bound properties directly.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null)
        {
            _benchmarkElapsedTimer = new DispatcherTimer(DispatcherPriority.Normal, dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(200)
            };
            // Ticks every 200 ms; at 3.47 s after start the text becomes "3.5s", formatted with
            // the invariant culture so the separator is always a dot.
            _benchmarkElapsedTimer.Tick += (_, _) =>
            {
                if (!IsBenchmarking) return;
                // Math.Max keeps the value at zero or above if the clock reads earlier than the
                // captured start.
                var elapsed = Math.Max(0, (DateTimeOffset.Now - _benchmarkStartedAt).TotalSeconds);
                BenchmarkElapsedDisplay = $"{elapsed.ToString("0.0", CultureInfo.InvariantCulture)}s";
            };
        }

        // همگامسازی حالت اولیه از engine
        _loading = true;
        // Backing fields are assigned directly here, so no change notification is raised and none
        // of the engine setters run during construction.
        _isGamingModeEnabled = _gaming.IsGamingModeEnabled;
        _selectedOptimizationProfile = _gaming.SelectionProfile;
        _selectedGamingProfile = _gaming.GetActiveGamingProfile();
        _loading = false;

        // Fills the collections, override selection, stats and bypass summary before the page is
        // first shown.
        RefreshAll();
    }

    /// <summary>نتریسامانهای فعال برای بهینهسازی نگرانیهای قفلِ سایت</summary>
    public IReadOnlyList<DnsResolverEndpoint> AvailableResolvers => _resolvers.GetEnabled();

    /// <inheritdoc />
    public override void OnNavigatedTo()
    {
        // Subscriptions exist only while the page is displayed; OnNavigatedFrom removes exactly
        // the same three handlers.
        _gaming.GamingStateChanged += OnGamingStateChanged;
        _dnsEngine.StateChanged += OnEngineStateChanged;
        if (_bypassEngine is not null)
            _bypassEngine.StateChanged += OnBypassStateChanged;
        RefreshAll();
    }

    /// <inheritdoc />
    public override void OnNavigatedFrom()
    {
        // Balances OnNavigatedTo so that repeated navigation does not attach a handler more than
        // once.
        _gaming.GamingStateChanged -= OnGamingStateChanged;
        _dnsEngine.StateChanged -= OnEngineStateChanged;
        if (_bypassEngine is not null)
            _bypassEngine.StateChanged -= OnBypassStateChanged;
    }

    /// <inheritdoc />
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // Stops the timer and cancels any running benchmark before the handlers are removed,
            // so a late tick or event does not touch a disposed view model.
            _benchmarkElapsedTimer?.Stop();
            _benchmarkCts?.Cancel();
            _benchmarkCts?.Dispose();
            _gaming.GamingStateChanged -= OnGamingStateChanged;
            _dnsEngine.StateChanged -= OnEngineStateChanged;
            if (_bypassEngine is not null)
                _bypassEngine.StateChanged -= OnBypassStateChanged;
        }

        base.Dispose(disposing);
    }

    // ── Property change handlers ────────────────────────────────────────────

    /// <inheritdoc />
    partial void OnIsGamingModeEnabledChanged(bool value)
    {
        // Writes made during RefreshAll or construction are skipped; only user changes reach the
        // engine.
        if (_loading) return;
        // The task is not awaited; ToggleGamingModeInternalAsync reports failures through
        // ErrorMessage itself and then refreshes.
        _ = ToggleGamingModeInternalAsync(value);
    }

    /// <inheritdoc />
    partial void OnSelectedOptimizationProfileChanged(GamingSelectionProfile value)
    {
        if (_loading) return;
        // The returned task is not awaited, so the selector does not wait for the engine to apply
        // the new profile.
        _ = _gaming.SetSelectionProfileAsync(value);
    }

    /// <inheritdoc />
    partial void OnSelectedGamingProfileChanged(GamingPlatformProfile value)
    {
        // A null selection is ignored, so only a real profile is sent to the engine.
        if (_loading || value is null) return;
        // The preview is updated at once, before the engine call, so the domain list follows the
        // selection immediately.
        ActiveProfileDomainsPreview = string.Join(", ", value.Domains);
        _ = _gaming.SetActiveGamingProfileAsync(value.Id);
    }

    /// <inheritdoc />
    partial void OnSelectedOverrideResolverChanged(DnsResolverEndpoint? value)
    {
        if (_loading) return;
        // Clearing the selection sends a null id to the engine.
        _ = _gaming.SetManualOverrideResolverAsync(value?.Id);
    }

    // ── Commands ────────────────────────────────────────────────────────────

    /// <summary>حذف دریافت دستی و بازگشت به لیست </summary>
    [RelayCommand]
    private async Task ClearManualOverrideAsync()
    {
        // Raising _loading around the setter stops OnSelectedOverrideResolverChanged from starting
        // its own call, so the override is cleared once, by the awaited call below.
        _loading = true;
        SelectedOverrideResolver = null;
        _loading = false;
        await _gaming.SetManualOverrideResolverAsync(null);
        // Runs only after the engine has cleared the override, so the view shows the resolver the
        // engine now selects.
        RefreshAll();
    }

    /// <summary>لغو همه عملیات تستی جاری لوله سوکت</summary>
    [RelayCommand]
    private void CancelBenchmark() => _benchmarkCts?.Cancel();

    /// <summary>پاک شدن همه لاگهای تست قبلی</summary>
    [RelayCommand]
    private void ClearBenchmarkLog()
    {
        // The log cannot be cleared during a run, because progress callbacks are still inserting
        // entries.
        if (IsBenchmarking) return;
        BenchmarkLogs.Clear();
        BenchmarkLogClipboardText = null;
        HasBenchmarkPanel = false;
    }

    /// <summary>بازگشت تست زنده بدون متوقف کردن یا قوی کردن رابط کاربری</summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task RunBenchmarkAsync()
    {
        // The previous run's source is disposed here; AllowConcurrentExecutions = false keeps the
        // command from starting a second run while one is active.
        _benchmarkCts?.Dispose();
        _benchmarkCts = new CancellationTokenSource();
        // Every panel value is reset before the first await, so no counters or log lines from an
        // earlier run stay visible.
        IsBenchmarking = true;
        HasBenchmarkPanel = true;
        BenchmarkWasCancelled = false;
        ErrorMessage = null;
        StatusMessage = null;
        BenchmarkLogs.Clear();
        BenchmarkLogClipboardText = null;
        BenchmarkProgressPercent = 0;
        BenchmarkCounterText = "0 / 0";
        BenchmarkQueryCounterText = "0 / 0";
        BenchmarkCurrentTarget = "—";
        BenchmarkElapsedDisplay = "0.0s";
        BenchmarkSuccessQueries = 0;
        BenchmarkFailedQueries = 0;
        BenchmarkHeaderKey = "Gaming_Bench_Header_Running";
        BenchmarkProgressText = LocalizationManager.Instance["Gaming_Bench_Running"];
        _benchmarkStartedAt = DateTimeOffset.Now;
        // Starts the 200 ms elapsed updates; the finally block stops the timer and writes the
        // final value.
        _benchmarkElapsedTimer?.Start();

        try
        {
            // Created on the UI thread, so Progress<T> posts each report back to that thread's
            // context and HandleBenchmarkProgress can update bound collections.
            var progress = new Progress<GamingBenchmarkProgress>(HandleBenchmarkProgress);
            // تست پایان فوری برای Stream داده میشود با دوبار اجرا هر دامنه (سرعت + اطمینان)
            var results = await _gaming.RunBenchmarkAsync(2, progress, _benchmarkCts.Token).ConfigureAwait(true);

            // The previous results are replaced only after the engine returns, so the old list
            // stays visible while the run is going.
            BenchmarkResults.Clear();
            foreach (var r in results)
                BenchmarkResults.Add(r);

            // Cancellation can come back either as a normal return with a Cancelled progress
            // stage, handled here, or as an OperationCanceledException, handled below.
            if (BenchmarkWasCancelled)
            {
                BenchmarkHeaderKey = "Gaming_Bench_Header_Cancelled";
                StatusMessage = LocalizationManager.Instance.Format(
                    "Gaming_Bench_CancelledSummary",
                    results.Count);
            }
            else
            {
                BenchmarkHeaderKey = "Gaming_Bench_Header_Done";
                BenchmarkProgressPercent = 100;
                // The engine picks the best result for the chosen optimization profile; a null
                // result gives the plain done message instead of a recommendation.
                var best = _gaming.SelectBestBenchmarkResult(results, SelectedOptimizationProfile);
                StatusMessage = best is not null
                    ? LocalizationManager.Instance.Format(
                        "Gaming_Bench_Recommended",
                        best.ResolverName,
                        best.AverageLatencyMs,
                        best.P95LatencyMs,
                        best.ReliabilityScore)
                    : LocalizationManager.Instance["Gaming_Bench_Done"];
            }

            BenchmarkLogClipboardText = BuildBenchmarkClipboardText();
            RefreshAll();
        }
        catch (OperationCanceledException)
        {
            // Cancelled runs keep the log gathered so far and still produce the clipboard text.
            BenchmarkWasCancelled = true;
            BenchmarkHeaderKey = "Gaming_Bench_Header_Cancelled";
            BenchmarkLogClipboardText = BuildBenchmarkClipboardText();
        }
        catch (Exception ex)
        {
            // Any other failure is shown as a message and the header moves to its done state, so
            // the running header does not stay on screen.
            ErrorMessage = ex.Message;
            BenchmarkHeaderKey = "Gaming_Bench_Header_Done";
            BenchmarkLogClipboardText = BuildBenchmarkClipboardText();
        }
        finally
        {
            _benchmarkElapsedTimer?.Stop();
            // The final elapsed value is computed here instead of relying on the last timer tick,
            // so it is exact and is also set when there is no timer.
            BenchmarkElapsedDisplay = $"{Math.Max(0, (DateTimeOffset.Now - _benchmarkStartedAt).TotalSeconds).ToString("0.0", CultureInfo.InvariantCulture)}s";
            // Runs on every path, so IsBenchmarking is always reset and the command can be run
            // again.
            BenchmarkProgressText = null;
            IsBenchmarking = false;
        }
    }

    /// <summary>تثبیت خودکار در حافظه مقدار Override</summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task ApplyBenchmarkResolverAsync(ResolverBenchmarkResult? item)
    {
        // A null item, such as a command invoked with no bound row, does nothing.
        if (item is null) return;
        // The choice is stored as the engine's manual override first, then the live DNS engine is
        // switched to the same resolver id.
        await _gaming.SetManualOverrideResolverAsync(item.ResolverId);
        await _dnsEngine.SwitchResolverAsync(item.ResolverId);
        StatusMessage = LocalizationManager.Instance.Format("Resolvers_Msg_PrimarySet", item.ResolverName);
        RefreshAll();
    }

    /// <summary>افزودن پروفایل دامنه داخل فضای کاربری</summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task AddCustomProfileAsync()
    {
        // Both fields must hold text other than whitespace, or nothing is sent.
        if (string.IsNullOrWhiteSpace(NewProfileName) || string.IsNullOrWhiteSpace(NewProfileDomains))
            return;

        // Commas, semicolons, spaces and line breaks all act as separators; "a.com, b.com;\nc.com"
        // gives three entries, since RemoveEmptyEntries drops the blanks between neighboring
        // separators.
        var domains = NewProfileDomains.Split(
            new[] { ',', ';', ' ', '\r', '\n' },
            StringSplitOptions.RemoveEmptyEntries);

        var (ok, profile, error) = await _gaming.AddCustomGamingProfileAsync(NewProfileName, domains);
        // On failure the inputs are kept so the user can correct them, and the engine's error text
        // is shown.
        if (!ok)
        {
            ErrorMessage = error;
            return;
        }

        NewProfileName = string.Empty;
        NewProfileDomains = string.Empty;
        ErrorMessage = null;
        // The null-forgiving operator relies on the engine returning a profile whenever ok is
        // true.
        StatusMessage = LocalizationManager.Instance.Format("Routing_Msg_ProfileCreated", profile!.Name);
        RefreshAll();
    }

    // ── State helpers ───────────────────────────────────────────────────────

    /// <summary>تاریخ کاملی را دارد از engine میخواند و به UI نگاشت اصلاح و اختصاصی میکند</summary>
    public void RefreshAll()
    {
        // Every property set below would otherwise trigger an engine write through the change
        // hooks; the finally block clears the flag even if a read throws.
        _loading = true;
        try
        {
            IsGamingModeEnabled = _gaming.IsGamingModeEnabled;
            IsSessionPinned = _gaming.IsSessionPinned;
            SelectedOptimizationProfile = _gaming.SelectionProfile;

            // AvailableResolvers is computed on every access, so the view is told to read it again
            // instead of keeping an earlier list.
            OnPropertyChanged(nameof(AvailableResolvers));

            var profiles = _gaming.GetGamingProfiles();
            var activeProfile = _gaming.GetActiveGamingProfile();
            GamingProfiles.Clear();
            foreach (var p in profiles)
                GamingProfiles.Add(p);

            // Ids are compared without regard to case; when the active id matches no listed
            // profile, the first listed profile is selected.
            SelectedGamingProfile = GamingProfiles.FirstOrDefault(p =>
                string.Equals(p.Id, activeProfile.Id, StringComparison.OrdinalIgnoreCase))
                ?? GamingProfiles[0];

            ActiveProfileDomainsPreview = string.Join(", ", SelectedGamingProfile.Domains);

            // انتخاب سرور نتریسامانهای دنبالشده در قائمه اثبات
            var overrideId = _gaming.ManualOverrideResolverId;
            // An empty or whitespace override id means no override; an id not among the enabled
            // resolvers also gives null.
            SelectedOverrideResolver = string.IsNullOrWhiteSpace(overrideId)
                ? null
                : AvailableResolvers.FirstOrDefault(r =>
                    string.Equals(r.Id, overrideId, StringComparison.OrdinalIgnoreCase));

            ActiveGamingResolverName = _gaming.GetSelectedGamingResolver().Name;

            // برای دریافت آخرین نتایج بکمارک
            if (BenchmarkResults.Count == 0)
            {
                // Stored results are loaded only when the list is empty, so results from a run in
                // this view are not replaced on refresh.
                foreach (var r in _gaming.GetLastBenchmarkResults())
                    BenchmarkResults.Add(r);
            }

            ApplyEngineStats(_dnsEngine.GetStats());
            ApplyBypassSynergy();
        }
        finally
        {
            _loading = false;
        }
    }

    // ── internal logic ──────────────────────────────────────────────────────

    private void HandleBenchmarkProgress(GamingBenchmarkProgress p)
    {
        // Called on the UI thread for each progress report; the counters show completed over total
        // for resolvers and for queries.
        BenchmarkCounterText = $"{p.CompletedResolvers} / {p.TotalResolvers}";
        BenchmarkQueryCounterText = $"{p.CompletedQueries} / {p.TotalQueries}";
        // The guard avoids dividing by zero; with 37 of 120 queries done the bar shows about 30.8,
        // and Clamp keeps it within 0 to 100.
        if (p.TotalQueries > 0)
        {
            BenchmarkProgressPercent = Math.Clamp(
                p.CompletedQueries * 100.0 / p.TotalQueries,
                0,
                100);
        }

        switch (p.Stage)
        {
            case GamingBenchmarkProgressStage.ResolverStarted:
                // Shows the resolver with its short protocol name while its probes begin.
                BenchmarkCurrentTarget = $"{p.ResolverName} ({DnsProtocolNames.ShortName(p.Protocol)})";
                break;
            case GamingBenchmarkProgressStage.DomainProbed:
                BenchmarkCurrentTarget = $"{p.ResolverName} · {p.Domain} (R{p.Round}/{p.TotalRounds})";
                // Each probed domain counts as one success or one failure.
                if (p.Success) BenchmarkSuccessQueries++;
                else BenchmarkFailedQueries++;
                // The outcome is Ok on success, Timeout if the probe timed out, and Failed
                // otherwise; a latency of zero or less is shown as a dash, and a failure with a
                // blank error text shows "Failed".
                AddBenchmarkLogEntry(new GamingBenchmarkLogEntry(
                    p.Timestamp,
                    p.Success ? "Ok" : p.TimedOut ? "Timeout" : "Failed",
                    p.Success ? "Gaming_Bench_Outcome_Ok" : p.TimedOut ? "Gaming_Bench_Outcome_Timeout" : "Gaming_Bench_Outcome_Failed",
                    DnsProtocolNames.ShortName(p.Protocol),
                    p.ResolverName,
                    p.Domain,
                    p.LatencyMs > 0 ? $"{p.LatencyMs.ToString("0.0", CultureInfo.InvariantCulture)} ms" : "—",
                    p.Success ? $"R{p.Round}/{p.TotalRounds} · OK" : string.IsNullOrWhiteSpace(p.Error) ? "Failed" : p.Error));
                break;
            case GamingBenchmarkProgressStage.ResolverCompleted:
                // One summary line per resolver, with the average latency only on success and the
                // reliability score plus the resolver counter in every case.
                AddBenchmarkLogEntry(new GamingBenchmarkLogEntry(
                    p.Timestamp,
                    p.Success ? "Summary" : "Failed",
                    p.Success ? "Gaming_Bench_Outcome_Summary" : "Gaming_Bench_Outcome_Failed",
                    DnsProtocolNames.ShortName(p.Protocol),
                    p.ResolverName,
                    "AVG / SCORE",
                    p.Success ? $"{p.AverageLatencyMs.ToString("0.0", CultureInfo.InvariantCulture)} ms" : "—",
                    $"Score {p.ReliabilityScore.ToString("0.0", CultureInfo.InvariantCulture)} · {p.CompletedResolvers}/{p.TotalResolvers}"));
                break;
            case GamingBenchmarkProgressStage.Cancelled:
                // Only sets the flag; RunBenchmarkAsync reads it after the engine returns to
                // choose the cancelled summary.
                BenchmarkWasCancelled = true;
                break;
        }
    }

    private void AddBenchmarkLogEntry(GamingBenchmarkLogEntry entry)
    {
        // Newest entries go first for the live view; when the count passes the cap, entries are
        // removed from the end, which holds the oldest ones.
        BenchmarkLogs.Insert(0, entry);
        while (BenchmarkLogs.Count > MaxBenchmarkLogEntries)
            BenchmarkLogs.RemoveAt(BenchmarkLogs.Count - 1);
    }

    private string BuildBenchmarkClipboardText()
    {
        var sb = new StringBuilder();
        // نمایش به ترتیب زمان وقوع در کلیپ بورد
        foreach (var entry in BenchmarkLogs.Reverse())
        {
            sb.AppendLine(
                CultureInfo.InvariantCulture,
                $"[{entry.Timestamp:HH:mm:ss}] [{entry.Outcome}] [{entry.ProtocolBadge}] " +
                $"{entry.ResolverName} | {entry.Domain} | {entry.LatencyText} | {entry.DetailText}");
        }
        // TrimEnd removes the final line break that AppendLine leaves; an empty log gives an empty
        // string.
        return sb.ToString().TrimEnd();
    }

    private void ApplyBypassSynergy()
    {
        // Without a bypass engine the summary always shows the inactive text.
        if (_bypassEngine is null)
        {
            IsBypassActive = false;
            BypassSynergySummary = LocalizationManager.Instance["Gaming_BypassSynergy_Inactive"];
            return;
        }

        var stats = _bypassEngine.GetStats();
        // A Degraded engine still counts as active, so its proxy endpoint is shown.
        IsBypassActive = stats.State is BypassEngineState.Running or BypassEngineState.Degraded;
        BypassSynergySummary = IsBypassActive
            ? LocalizationManager.Instance.Format("Gaming_BypassSynergy_Active", stats.ProxyEndpoint)
            : LocalizationManager.Instance["Gaming_BypassSynergy_Inactive"];
    }

    /// <summary>
    /// The stats argument is not used; ApplyBypassSynergy reads fresh stats from the engine.
    /// </summary>
    private void OnBypassStateChanged(object? sender, BypassRuntimeStats stats)
    {
        var dispatcher = Application.Current?.Dispatcher;
        // Events raised off the UI thread are posted to the dispatcher; with no Application, or
        // when already on the UI thread, the update runs directly.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(ApplyBypassSynergy);
            return;
        }

        ApplyBypassSynergy();
    }

    private void ApplyEngineStats(DnsEngineRuntimeStats stats)
    {
        // The "0.#" format keeps at most one decimal and drops a trailing zero: 12.34 gives "12.3
        // ms" and 12.0 gives "12 ms"; no latency gives a dash.
        LiveLatencyText = stats.LastLatencyMs is { } ms
            ? string.Create(CultureInfo.InvariantCulture, $"{ms:0.#} ms")
            : "—";
        LiveCacheHitText = string.Create(
            CultureInfo.InvariantCulture,
            $"{stats.CacheHitRatioPercent:0.#}%");
        LiveTotalQueries = stats.TotalQueries;
    }

    private async Task ToggleGamingModeInternalAsync(bool enabled)
    {
        // After the call, RefreshAll reads the engine's actual state, so if the engine refuses,
        // the toggle goes back to the engine's value.
        var (ok, error) = await _gaming.SetGamingModeAsync(enabled);
        if (!ok)
            ErrorMessage = error;

        RefreshAll();
    }

    /// <summary>
    /// Any gaming state change rebuilds the whole view through RefreshAll, on the UI thread.
    /// </summary>
    private void OnGamingStateChanged(object? sender, EventArgs e)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            _ = dispatcher.BeginInvoke(RefreshAll);
            return;
        }

        RefreshAll();
    }

    private void OnEngineStateChanged(object? sender, DnsEngineRuntimeStats stats)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // The stats from the event are captured and applied on the UI thread instead of being
            // read again from the engine.
            _ = dispatcher.BeginInvoke(() => ApplyEngineStats(stats));
            return;
        }

        ApplyEngineStats(stats);
    }
}
