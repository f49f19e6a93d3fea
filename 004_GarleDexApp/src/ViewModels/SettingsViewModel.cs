/*
 * Backs the settings page. It copies the stored settings into observable properties and writes
 * each user change back through the settings service. A loading flag stops that copy-in from
 * triggering saves. Updates run as a chain of commands: a check fills the latest release, a
 * download reports progress and produces a prepared package, and install hands that package to the
 * lifecycle service. Service, settings and update-check events are subscribed while the page is
 * shown and removed when it is left or disposed; the handlers post their work to the captured UI
 * context when one exists.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using GarleDex.App.Services;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.App.Controls;
using GarleDex.App.Localization;
using GarleDex.Core.Ipc;
using GarleDex.Core.Models;
using GarleDex.Infrastructure.Windows;

namespace GarleDex.App.ViewModels;

public sealed partial class SettingsViewModel : PageViewModel
{
    private readonly ISettingsService _settings;
    private readonly INavigationService _navigation;
    private readonly IStartupService _startup;
    private readonly IServiceClient _serviceClient;
    /// <summary>
    /// The optional services may be null. Each command or refresh that needs one of them returns
    /// early or does nothing when it is absent.
    /// </summary>
    private readonly IProcessPerformanceService? _performance;
    private readonly IUpdateService? _updateService;
    private readonly IAboutWindowService? _aboutWindow;
    private readonly IAppLifecycleService? _lifecycle;
    private readonly ILogger<SettingsViewModel> _logger;
    /// <summary>
    /// Captured in the constructor. Event handlers post to it so that property changes raised on
    /// other threads reach bindings on the thread that built this view model. When it is null, the
    /// handlers run inline.
    /// </summary>
    private readonly SynchronizationContext? _ui;
    /// <summary>
    /// Token source for the current download. Each new download replaces it, and CancelDownload or
    /// disposal cancels it.
    /// </summary>
    private CancellationTokenSource? _downloadCts;

    /// <summary>
    /// Set while properties are filled from stored settings or synced from a settings change. Every
    /// On...Changed handler below returns early while it is set, so loading values never saves
    /// anything or touches the startup registration.
    /// </summary>
    private bool _loading;

    [ObservableProperty]
    private AppTheme _theme;

    [ObservableProperty]
    private bool _startWithWindows;

    [ObservableProperty]
    private bool _startMinimized;

    [ObservableProperty]
    private bool _autoStartDnsEngine;

    [ObservableProperty]
    private bool _restorePreviousProfile;

    [ObservableProperty]
    private bool _enableGamingModeOnStartup;

    [ObservableProperty]
    private CloseBehavior _closeBehavior;

    [ObservableProperty]
    private bool _enablePerformanceDiagnostics;

    [ObservableProperty]
    private ProcessPerformanceSnapshot _performanceSnapshot;

    [ObservableProperty]
    private ServiceConnectionState _serviceState;

    [ObservableProperty]
    private string? _serviceVersion;

    [ObservableProperty]
    private bool _includePrereleases;

    [ObservableProperty]
    private UpdateCheckStatus _updateStatus;

    /// <summary>
    /// Exposes the update repository as "owner/name" text. It reads and writes the settings
    /// directly rather than a backing field, and raises no change notification of its own.
    /// </summary>
    public string ReleaseChannel
    {
        get
        {
            // A blank owner is reported as no channel, whatever the stored name holds.
            var updates = _settings.Current.Updates;
            return string.IsNullOrWhiteSpace(updates.RepositoryOwner)
                ? ""
                : updates.RepositoryOwner + "/" + updates.RepositoryName;
        }
        set
        {
            // Null becomes empty, and surrounding spaces are dropped before validation.
            var raw = (value ?? "").Trim();
            var parts = raw.Split('/');

            if (string.IsNullOrWhiteSpace(raw))
            {
                // An empty entry clears only the owner, which is enough for the getter to report
                // no channel.
                _settings.UpdateDeferred(x =>
                {
                    x.Updates.RepositoryOwner = "";
                });
                return;
            }

            // The text must split into exactly two segments of 1 to 100 characters each, using
            // only ASCII letters, digits, '-', '.' and '_'. For example "my-org/tool.app" is
            // accepted, while "a/b/c" (three parts) or "org/" (empty name) is dropped with no
            // error shown.
            if (parts.Length != 2 ||
                parts.Any(p => p.Length == 0 || p.Length > 100 || !p.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_')))
            {
                return;
            }

            _settings.UpdateDeferred(x =>
            {
                x.Updates.RepositoryOwner = parts[0];
                x.Updates.RepositoryName = parts[1];
            });
        }
    }

    [ObservableProperty]
    private bool _autoCheckForUpdates = true;

    [ObservableProperty]
    private string _updateStatusMessage = string.Empty;

    [ObservableProperty]
    private string _downloadSpeedText = "0 KB/s";

    [ObservableProperty]
    private string _downloadTransferredText = "0.0 / 0.0 MB";

    [ObservableProperty]
    private string _downloadEtaText = "--";

    /// <summary>
    /// A new release refreshes every display text and download-availability property derived from
    /// it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDownloadUpdate))]
    [NotifyPropertyChangedFor(nameof(ShowDownloadButton))]
    [NotifyPropertyChangedFor(nameof(ReleaseHeaderText))]
    [NotifyPropertyChangedFor(nameof(ReleaseMetaText))]
    [NotifyPropertyChangedFor(nameof(ReleaseNotesDisplay))]
    private UpdateReleaseInfo? _latestRelease;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDownloadButton))]
    private bool _hasUpdateAvailable;

    [ObservableProperty]
    private bool _isCheckingUpdates;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDownloadUpdate))]
    [NotifyPropertyChangedFor(nameof(ShowDownloadButton))]
    private bool _isDownloadingUpdate;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanDownloadUpdate))]
    [NotifyPropertyChangedFor(nameof(ShowDownloadButton))]
    private bool _isUpdateReadyToInstall;

    [ObservableProperty]
    private bool _showDownloadChart;

    public IReadOnlyList<string> Languages => LanguageCodes.All;

    [ObservableProperty]
    private double _downloadPercent;

    [ObservableProperty]
    private string? _downloadError;

    [ObservableProperty]
    private string? _checksumStatusText;

    [ObservableProperty]
    private PreparedUpdatePackage? _preparedPackage;

    [ObservableProperty]
    private string _selectedLanguage = "system";

    [ObservableProperty]
    private MonitoringMode _monitoringMode = MonitoringMode.Balanced;

    [ObservableProperty]
    private string _lastCheckedText = "--";

    [ObservableProperty]
    private string? _saveError;

    /// <summary>
    /// LoadFrom runs under the loading flag, so filling properties here saves nothing back. The
    /// update summary is taken last, after the version fields it may format into messages.
    /// </summary>
    public SettingsViewModel(
        ISettingsService settings,
        INavigationService navigation,
        IStartupService startup,
        IServiceClient serviceClient,
        IAppPaths paths,
        ILogger<SettingsViewModel> logger,
        IProcessPerformanceService? performance = null,
        IUpdateService? updateService = null,
        IAboutWindowService? aboutWindow = null,
        IAppLifecycleService? lifecycle = null)
        : base("Nav_Settings", "Page_Settings_Subtitle")
    {
        _settings = settings;
        _navigation = navigation;
        _startup = startup;
        _serviceClient = serviceClient;
        _performance = performance;
        _updateService = updateService;
        _aboutWindow = aboutWindow;
        _lifecycle = lifecycle;
        _logger = logger;
        // Must be captured on the UI thread for the later posts to land there.
        _ui = SynchronizationContext.Current;

        LoadFrom(settings.Current);
        UpdateServiceState();
        RefreshPerformance();

        DataFolder = paths.DataDirectory;
        LogsFolder = paths.LogsDirectory;
        // Everything after a '+' is cut off, so "<version>+<build>" shows only the part before the
        // plus. The literal is used when the entry assembly or its attribute is missing.
        Version = Assembly.GetEntryAssembly()?
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?
            .InformationalVersion?
            .Split('+')[0] ?? "1.7.1";
        OperatingSystemName = WindowsVersion.DisplayName;
        // The warning appears when settings were restored from a backup or fell back to defaults.
        ShowLoadWarning = settings.LoadOutcome is SettingsLoadOutcome.RestoredFromBackup or SettingsLoadOutcome.Defaulted;

        // Shows a result the update service already holds, so the page can display it without
        // starting a new check.
        RefreshUpdateSummaryFromService();
    }

    public string Version { get; }

    public string OperatingSystemName { get; }

    public string DataFolder { get; }

    public string LogsFolder { get; }

    public bool ShowLoadWarning { get; }

    /// <summary>
    /// Prefers the update service's version and falls back to the assembly version read in the
    /// constructor.
    /// </summary>
    public string CurrentAppVersion => _updateService?.CurrentVersion ?? Version;

    /// <summary>
    /// A download is offered only when the release has an asset to fetch, no download is running
    /// and no package is waiting to install.
    /// </summary>
    public bool CanDownloadUpdate =>
        LatestRelease?.PreferredAsset is not null && !IsDownloadingUpdate && !IsUpdateReadyToInstall;

    public bool ShowDownloadButton => HasUpdateAvailable && CanDownloadUpdate;

    public string ReleaseHeaderText => LatestRelease?.Name ?? string.Empty;

    public string ReleaseMetaText
    {
        get
        {
            if (LatestRelease is null)
            {
                return string.Empty;
            }

            var asset = LatestRelease.PreferredAsset;
            // Size is shown in binary megabytes: 52,428,800 bytes / 1,048,576 gives "50.0 MB". A
            // missing asset or a zero size shows "--".
            var size = asset is not null && asset.SizeBytes > 0
                ? $"{asset.SizeBytes / 1_048_576.0:0.0} MB"
                : "--";
            var published = LatestRelease.PublishedAtUtc.ToLocalTime().ToString("yyyy-MM-dd", CultureInfo.CurrentCulture);
            return $"{LatestRelease.TagName}  •  {published}  •  {size}";
        }
    }

    /// <summary>
    /// Falls back to a localized placeholder when the release has no notes or only whitespace.
    /// </summary>
    public string ReleaseNotesDisplay =>
        !string.IsNullOrWhiteSpace(LatestRelease?.ReleaseNotes)
            ? LatestRelease.ReleaseNotes
            : LocalizationManager.Instance["Settings_Updates_NoNotes"];

    [RelayCommand]
    private void RefreshPerformance()
    {
        if (_performance is not null) PerformanceSnapshot = _performance.CaptureSnapshot();
    }

    [RelayCommand]
    private void TrimMemory()
    {
        // Trimming returns a fresh snapshot, so the displayed figures show the working set after
        // the trim.
        if (_performance is not null) PerformanceSnapshot = _performance.TrimWorkingSet();
    }
    [RelayCommand]
    private void OpenAppearance()
    {
        _navigation.Navigate("Appearance");
    }

    [RelayCommand]
    private void OpenAboutWindow()
    {
        _aboutWindow?.Show(AboutWindowTab.Overview);
    }

    [RelayCommand]
    private void OpenBugReport()
    {
        _aboutWindow?.Show(AboutWindowTab.BugReport);
    }

    /// <summary>
    /// Concurrent runs are disallowed, so the command cannot be started again while a check is in
    /// progress. ConfigureAwait(true) keeps the continuation on the UI context, so the result is
    /// applied to bound properties there.
    /// </summary>
    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task CheckForUpdatesAsync()
    {
        if (_updateService is null)
        {
            return;
        }

        IsCheckingUpdates = true;
        UpdateStatus = UpdateCheckStatus.Checking;
        UpdateStatusMessage = LocalizationManager.Instance["Settings_Updates_Checking"];
        try
        {
            var result = await _updateService
                .CheckForUpdatesAsync(IncludePrereleases, CancellationToken.None)
                .ConfigureAwait(true);
            ApplyUpdateCheckResult(result);
        }
        finally
        {
            // Reset in finally, so the busy state clears even if the check throws. The exception
            // itself is not caught here.
            IsCheckingUpdates = false;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task DownloadUpdateAsync()
    {
        // Refuses to start a second download while one runs, and requires a release with a
        // preferred asset.
        if (_updateService is null || LatestRelease?.PreferredAsset is null || IsDownloadingUpdate)
        {
            return;
        }

        // Any earlier token source is cancelled and disposed before a fresh one is made, so
        // CancelDownload always targets the current download.
        _downloadCts?.Cancel();
        _downloadCts?.Dispose();
        _downloadCts = new CancellationTokenSource();

        // All download state is reset before starting, so a retry after an error or a cancellation
        // begins from a clean display. The reset event lets the view clear its chart.
        DownloadError = null;
        ChecksumStatusText = null;
        PreparedPackage = null;
        IsUpdateReadyToInstall = false;
        ShowDownloadChart = true;
        IsDownloadingUpdate = true;
        DownloadPercent = 0;
        DownloadSpeedText = "0 KB/s";
        DownloadTransferredText = "0.0 / -- MB";
        DownloadEtaText = "--";
        DownloadChartResetRequested?.Invoke(this, EventArgs.Empty);

        // Progress<T> captures the current synchronization context when it is created, so
        // OnDownloadProgress runs on the UI thread when this line runs there.
        var progress = new Progress<UpdateDownloadProgress>(OnDownloadProgress);

        try
        {
            var prepared = await _updateService
                .DownloadAndPrepareAsync(LatestRelease, progress, _downloadCts.Token)
                .ConfigureAwait(true);

            // Marking the package ready makes CanDownloadUpdate false, which also hides the
            // download button.
            PreparedPackage = prepared;
            IsUpdateReadyToInstall = true;
            DownloadPercent = 100;
            // A verified checksum shows only its first 12 characters. An unverified package, or a
            // hash shorter than 12 characters, shows the skipped message instead.
            ChecksumStatusText = prepared.ChecksumVerified
                && prepared.ActualSha256 is { Length: >= 12 } hash
                    ? string.Format(
                        CultureInfo.CurrentCulture,
                        LocalizationManager.Instance["Settings_Updates_ChecksumOk"],
                        hash[..12])
                    : LocalizationManager.Instance["Settings_Updates_ChecksumSkipped"];
        }
        catch (OperationCanceledException)
        {
            // Cancellation, whether from CancelDownload or disposal, is shown as a message and not
            // logged.
            DownloadError = LocalizationManager.Instance["Settings_Updates_DownloadCancelled"];
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Only network, IO, bad-data and access errors become a message here. Any other
            // exception propagates out of the command.
            _logger.LogWarning(ex, "Downloading update failed.");
            DownloadError = ex.Message;
        }
        finally
        {
            IsDownloadingUpdate = false;
        }
    }

    [RelayCommand]
    private void CancelDownload()
    {
        _downloadCts?.Cancel();
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task InstallUpdateNowAsync()
    {
        // Needs both services and a package prepared by a successful download.
        if (_updateService is null || _lifecycle is null || PreparedPackage is null)
        {
            return;
        }

        DownloadError = null;

        // The launch is passed as a delegate to the lifecycle service, which reports back whether
        // it launched and any error text. Only a failure changes this page's state.
        var (launched, error) = await _lifecycle.ApplyUpdateAndRestartAsync(() =>
        {
            var ok = _updateService.LaunchPreparedUpdate(PreparedPackage, out var err);
            return (ok, err);
        });

        if (!launched)
        {
            DownloadError = error;
        }
    }

    [RelayCommand(AllowConcurrentExecutions = false)]
    private async Task CheckServiceAsync()
    {
        // The status is refreshed first, so the state and version read next are current.
        await _serviceClient.RefreshStatusAsync();
        UpdateServiceState();
    }

    [RelayCommand]
    private void OpenFolder(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return;
        }

        try
        {
            // The folder is created first so Explorer can open it even before anything has been
            // written there. An existing folder is left as it is.
            Directory.CreateDirectory(path);
            // The path is quoted so a folder name containing spaces arrives as one argument. The
            // returned process handle is disposed at once because nothing waits on it.
            var psi = new ProcessStartInfo("explorer.exe", $"\"{path}\"") { UseShellExecute = true };
            Process.Start(psi)?.Dispose();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            // Failures are only logged; the user sees no message.
            _logger.LogWarning(ex, "Could not open folder {Path}", path);
        }
    }

    /// <summary>
    /// Copies each stored value into its bound property under the loading flag. The finally block
    /// clears the flag even if an assignment throws, so later edits still save.
    /// </summary>
    private void LoadFrom(AppSettings current)
    {
        _loading = true;
        try
        {
            SelectedLanguage = current.General.Language;
            Theme = current.Appearance.Theme;
            // Shows as enabled when either the setting says so or a startup registration already
            // exists, so a registration made outside this page is reflected here.
            StartWithWindows = current.General.StartWithWindows || _startup.IsRegistered();
            StartMinimized = current.General.StartMinimized;
            AutoStartDnsEngine = current.General.AutoStartDnsEngine;
            RestorePreviousProfile = current.General.RestorePreviousProfile;
            EnableGamingModeOnStartup = current.General.EnableGamingModeOnStartup;
            CloseBehavior = current.General.CloseBehavior;
            MonitoringMode = current.Performance.MonitoringMode;
            EnablePerformanceDiagnostics = current.Performance.EnablePerformanceDiagnostics;
            AutoCheckForUpdates = current.Updates.AutoCheckOnStartup;
            IncludePrereleases = current.Updates.IncludePrereleases;
            RefreshLastCheckedText(current.Updates.LastCheckedUtc);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Records the outcome in SaveError: cleared on success, or set to the exception text on
    /// failure.
    /// </summary>
    private void ApplyStartupRegistration(bool enabled, bool minimized)
    {
        try
        {
            _startup.SetRegistration(enabled, minimized);
            SaveError = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
        {
            _logger.LogError(ex, "Failed to update Windows startup registration.");
            SaveError = ex.Message;
        }
    }

    private void UpdateServiceState()
    {
        ServiceState = _serviceClient.ConnectionState;
        ServiceVersion = _serviceClient.LastStatus?.ServiceVersion;
    }

    /// <summary>
    /// The update is posted to the captured context when there is one; otherwise it runs inline.
    /// </summary>
    private void OnServiceStateChanged(object? sender, EventArgs e)
    {
        if (_ui is not null)
        {
            _ui.Post(_ => UpdateServiceState(), null);
        }
        else
        {
            UpdateServiceState();
        }
    }

    /// <summary>
    /// Only close behavior is synced from outside settings changes. The other properties keep the
    /// values loaded earlier.
    /// </summary>
    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        void apply()
        {
            // The value is compared first and assigned under the loading flag, so echoing the
            // change back does not trigger another save.
            if (settings.General.CloseBehavior != CloseBehavior)
            {
                _loading = true;
                try { CloseBehavior = settings.General.CloseBehavior; }
                finally { _loading = false; }
            }
        }

        // Switches to the WPF dispatcher when called from another thread, and applies inline
        // otherwise.
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(apply);
        }
        else
        {
            apply();
        }
    }

    /// <summary>
    /// Prefers the application dispatcher when called off its thread, then the captured context,
    /// and sets the error directly as a last resort.
    /// </summary>
    private void OnSaveFailed(object? sender, Exception ex)
    {
        var dispatcher = Application.Current?.Dispatcher;
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => SaveError = ex.Message);
        }
        else if (_ui is not null)
        {
            _ui.Post(_ => SaveError = ex.Message, null);
        }
        else
        {
            SaveError = ex.Message;
        }
    }

    /// <summary>
    /// Callers fire and forget this task, so the listed exceptions are caught here and surfaced
    /// through SaveError. A successful save clears any earlier error.
    /// </summary>
    private async Task SaveAsync(Action<AppSettings> mutate)
    {
        try
        {
            await _settings.UpdateAsync(mutate);
            SaveError = null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException)
        {
            _logger.LogError(ex, "Saving settings failed.");
            SaveError = ex.Message;
        }
    }

    /// <summary>
    /// Reuses the last result held by the update service. Without one, the page shows the idle hint
    /// and the stored last-check time.
    /// </summary>
    private void RefreshUpdateSummaryFromService()
    {
        var latest = _updateService?.LatestResult;
        if (latest is not null)
        {
            ApplyUpdateCheckResult(latest);
            return;
        }

        UpdateStatus = UpdateCheckStatus.Idle;
        UpdateStatusMessage = LocalizationManager.Instance["Settings_Updates_IdleHint"];
        HasUpdateAvailable = false;
        RefreshLastCheckedText(_settings.Current.Updates.LastCheckedUtc);
    }

    /// <summary>
    /// Marshalled to the captured context when one exists, like the other event handlers.
    /// </summary>
    private void OnUpdateCheckCompleted(object? sender, UpdateCheckResult result)
    {
        if (_ui is not null)
        {
            _ui.Post(_ => ApplyUpdateCheckResult(result), null);
            return;
        }

        ApplyUpdateCheckResult(result);
    }

    /// <summary>
    /// Status, release and the availability flag are set first, so derived properties refresh
    /// before the message is chosen. An UpdateAvailable result without a release falls through to
    /// the idle hint. An Error uses the service's message when it supplies one.
    /// </summary>
    private void ApplyUpdateCheckResult(UpdateCheckResult result)
    {
        UpdateStatus = result.Status;
        LatestRelease = result.Release;
        HasUpdateAvailable = result.Status == UpdateCheckStatus.UpdateAvailable;

        RefreshLastCheckedText(result.CheckedAtUtc);

        UpdateStatusMessage = result.Status switch
        {
            UpdateCheckStatus.UpdateAvailable when result.Release is not null =>
                string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationManager.Instance["Settings_Updates_AvailableMsg"],
                    result.Release.Version),
            UpdateCheckStatus.UpToDate =>
                string.Format(
                    CultureInfo.CurrentCulture,
                    LocalizationManager.Instance["Settings_Updates_UpToDateMsg"],
                    CurrentAppVersion),
            UpdateCheckStatus.NoReleasesPublished =>
                LocalizationManager.Instance["Settings_Updates_NoReleasesMsg"],
            UpdateCheckStatus.RateLimited =>
                LocalizationManager.Instance["Settings_Updates_RateLimitedMsg"],
            UpdateCheckStatus.Error =>
                result.ErrorMessage ?? LocalizationManager.Instance["Settings_Updates_ErrorMsg"],
            UpdateCheckStatus.Checking =>
                LocalizationManager.Instance["Settings_Updates_Checking"],
            _ => LocalizationManager.Instance["Settings_Updates_IdleHint"]
        };
    }

    private void RefreshLastCheckedText(DateTimeOffset? checkedUtc)
    {
        // Null means no check has been recorded. Otherwise the UTC time is shown in local time as
        // year-month-day hours:minutes.
        LastCheckedText = checkedUtc is null
            ? LocalizationManager.Instance["Settings_Updates_NeverChecked"]
            : checkedUtc.Value.ToLocalTime().ToString(
                "yyyy-MM-dd HH:mm",
                CultureInfo.CurrentCulture);
    }

    /// <summary>
    /// Runs for each progress report and forwards the report to the view through
    /// DownloadProgressReceived so the chart can plot it.
    /// </summary>
    private void OnDownloadProgress(UpdateDownloadProgress progress)
    {
        DownloadPercent = progress.ProgressPercent;

        DownloadSpeedText = UpdateDownloadChartControl.FormatSpeed(progress.InstantBytesPerSecond);

        // Bytes become binary megabytes: 5,242,880 of 20,971,520 shows "5.0 / 20.0 MB". An unknown
        // or zero total shows only the amount done, "5.0 MB".
        var mbDone = progress.BytesDownloaded / 1_048_576.0;
        var mbTotal = progress.TotalBytes / 1_048_576.0;
        DownloadTransferredText = progress.TotalBytes > 0
            ? $"{mbDone:0.0} / {mbTotal:0.0} MB"
            : $"{mbDone:0.0} MB";

        // A missing or negative estimate shows "--"; an estimate of 95 seconds shows "01:35".
        DownloadEtaText = progress.EstimatedRemaining is { TotalSeconds: >= 0 } eta
            ? eta.ToString(@"mm\:ss", CultureInfo.InvariantCulture)
            : "--";

        DownloadProgressReceived?.Invoke(this, progress);
    }

    public event EventHandler<UpdateDownloadProgress>? DownloadProgressReceived;
    public event EventHandler? DownloadChartResetRequested;

    /// <summary>
    /// Events are subscribed on each visit and removed in OnNavigatedFrom, so the page reacts to
    /// them while shown. Each visit also refreshes the update summary and starts a service status
    /// check without awaiting it.
    /// </summary>
    public override void OnNavigatedTo()
    {
        _settings.SaveFailed += OnSaveFailed;
        _settings.Changed += OnSettingsChanged;
        _serviceClient.StateChanged += OnServiceStateChanged;
        if (_updateService is not null)
        {
            _updateService.UpdateCheckCompleted += OnUpdateCheckCompleted;
        }

        RefreshUpdateSummaryFromService();

        _ = CheckServiceCommand.ExecuteAsync(null);
    }

    public override void OnNavigatedFrom()
    {
        _settings.SaveFailed -= OnSaveFailed;
        _settings.Changed -= OnSettingsChanged;
        _serviceClient.StateChanged -= OnServiceStateChanged;
        if (_updateService is not null)
        {
            _updateService.UpdateCheckCompleted -= OnUpdateCheckCompleted;
        }
    }

    /// <summary>
    /// Repeats the unsubscriptions so handlers are removed even if the page is disposed while
    /// shown; removing a handler that is not attached has no effect. The download is cancelled
    /// before its token source is disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _settings.SaveFailed -= OnSaveFailed;
            _settings.Changed -= OnSettingsChanged;
            _serviceClient.StateChanged -= OnServiceStateChanged;
            if (_updateService is not null)
            {
                _updateService.UpdateCheckCompleted -= OnUpdateCheckCompleted;
            }

            _downloadCts?.Cancel();
            _downloadCts?.Dispose();
            _downloadCts = null;
        }
        base.Dispose(disposing);
    }

    partial void OnSelectedLanguageChanged(string value)
    {
        // Unsupported codes are not saved, although the property keeps the value that was set.
        if (_loading || !LanguageCodes.IsSupported(value))
        {
            return;
        }

        _ = SaveAsync(s => s.General.Language = value);
    }

    partial void OnThemeChanged(AppTheme value)
    {
        if (_loading) return;
        _ = SaveAsync(s => s.Appearance.Theme = value);
    }

    /// <summary>
    /// The startup registration is updated first, with the current minimized choice, and then the
    /// setting is saved.
    /// </summary>
    partial void OnStartWithWindowsChanged(bool value)
    {
        if (_loading) return;
        ApplyStartupRegistration(value, StartMinimized);
        _ = SaveAsync(s => s.General.StartWithWindows = value);
    }

    partial void OnStartMinimizedChanged(bool value)
    {
        if (_loading) return;
        // Re-registers only while starting with Windows is on, so that the registration carries
        // the new minimized choice.
        if (StartWithWindows) ApplyStartupRegistration(true, value);
        _ = SaveAsync(s => s.General.StartMinimized = value);
    }

    partial void OnAutoStartDnsEngineChanged(bool value)
    {
        if (_loading) return;
        _ = SaveAsync(s => s.General.AutoStartDnsEngine = value);
    }

    partial void OnRestorePreviousProfileChanged(bool value)
    {
        if (_loading) return;
        _ = SaveAsync(s => s.General.RestorePreviousProfile = value);
    }

    partial void OnEnableGamingModeOnStartupChanged(bool value)
    {
        if (_loading) return;
        _ = SaveAsync(s => s.General.EnableGamingModeOnStartup = value);
    }

    partial void OnCloseBehaviorChanged(CloseBehavior value)
    {
        if (_loading) return;
        _ = SaveAsync(s => s.General.CloseBehavior = value);
    }

    partial void OnMonitoringModeChanged(MonitoringMode value)
    {
        if (_loading) return;
        _ = SaveAsync(s => s.Performance.MonitoringMode = value);
        // The snapshot is refreshed right after the save starts, without waiting for it to finish.
        RefreshPerformance();
    }

    partial void OnEnablePerformanceDiagnosticsChanged(bool value)
    {
        if (_loading) return;
        _ = SaveAsync(s => s.Performance.EnablePerformanceDiagnostics = value);
        // Turning diagnostics on takes a snapshot at once; turning them off leaves the last
        // snapshot in place.
        if (value) RefreshPerformance();
    }

    partial void OnAutoCheckForUpdatesChanged(bool value)
    {
        if (_loading) return;
        _ = SaveAsync(s => s.Updates.AutoCheckOnStartup = value);
    }

    partial void OnIncludePrereleasesChanged(bool value)
    {
        if (_loading) return;
        _ = SaveAsync(s => s.Updates.IncludePrereleases = value);
    }
}
