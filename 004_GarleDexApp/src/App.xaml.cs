using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using GarleDex.App.Composition;
using GarleDex.App.Localization;
using GarleDex.App.Services;
using GarleDex.App.ViewModels;
using GarleDex.App.Views;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Infrastructure.Logging;
using GarleDex.Infrastructure.Storage;

namespace GarleDex.App;

/// <summary>
/// The desktop app's start and end. Paths, the settings store and logging are created before the
/// container (ServiceRegistration.Build takes them), then the language and appearance are applied
/// before MainWindow exists, the tray icon and operation-mode monitoring start, and the exit path
/// flushes settings and disposes the container asynchronously before the process ends.
/// </summary>
public partial class App : Application
{
    /// <summary>Names the session-wide mutex and activation event of the single instance.</summary>
    private const string InstanceName = "GarleDex";

    private SingleInstanceGuard? _guard;
    private ServiceProvider? _services;
    private ISettingsService? _settings;
    private ILogger<App> _logger = NullLogger<App>.Instance;
    private Task? _cleanup;

    /// <summary>
    /// Set once the exit path has released everything; MainWindow lets its close through only then.
    /// </summary>
    public bool ReadyToExit { get; private set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // RegistryStartupService registers "--autostart [--minimized]"; a logon start also honours
        // a StartMinimized that changed after the Run value was written.
        bool autostart = e.Args.Contains("--autostart", StringComparer.OrdinalIgnoreCase);
        bool minimized = e.Args.Contains("--minimized", StringComparer.OrdinalIgnoreCase);

        // A second launch only brings the running window forward.
        _guard = SingleInstanceGuard.Acquire(InstanceName);
        if (!_guard.IsPrimary)
        {
            _guard.SignalPrimary();
            _guard.Dispose();
            _guard = null;
            ReadyToExit = true;
            Shutdown(0);
            return;
        }

        // The activation callback runs on a thread-pool thread.
        _guard.ListenForActivation(() => Dispatcher.BeginInvoke(ShowMainWindow));

        IAppPaths paths = new AppPaths(Environment.GetEnvironmentVariable("GARLEDEX_DATA_DIR"));
        paths.EnsureCreated();
        var store = new JsonSettingsStore(paths, NullLogger<JsonSettingsStore>.Instance);
        var initial = store.Load();
        var loggerFactory = LoggingSetup.CreateLoggerFactory(
            paths,
            "app",
            initial.Settings.Performance.LogLevel,
            initial.Settings.Performance.LogRetentionDays);
        _logger = loggerFactory.CreateLogger<App>();
        _logger.LogInformation("GarleDex app starting (data: {DataDirectory}, settings: {Outcome}).", paths.DataDirectory, initial.Outcome);

        _services = ServiceRegistration.Build(paths, loggerFactory, store, initial);
        _settings = _services.GetRequiredService<ISettingsService>();
        var current = _settings.Current;

        // ShellViewModel reads strings in its constructor, and ThemeService must have inserted the
        // palette before any window resolves its resources.
        LocalizationManager.Instance.SetLanguage(current.General.Language);
        _services.GetRequiredService<IAppearanceService>().Apply(current.Appearance);
        _settings.Changed += OnSettingsChanged;

        var main = _services.GetRequiredService<MainWindow>();
        MainWindow = main;
        if (!minimized && !(autostart && current.General.StartMinimized))
        {
            main.Show();
        }
        else
        {
            // A window that was never shown raises no visibility change, so the shell pauses here
            // as MainWindow pauses it whenever it is hidden; the first Show resumes it.
            _services.GetRequiredService<ShellViewModel>().SetInteractive(false);
        }

        var tray = _services.GetRequiredService<ITrayIconService>();
        tray.OpenRequested += (_, _) => ShowMainWindow();
        tray.ExitRequested += (_, _) =>
        {
            _services.GetRequiredService<ShellViewModel>().IsExplicitExit = true;
            _ = RequestExitAsync();
        };
        tray.Initialize();

        _services.GetRequiredService<IOperationModeService>().Start();

        // ShellViewModel shows a result that finished before it existed; nothing else checks at start.
        if (current.Updates.AutoCheckOnStartup)
        {
            _ = _services.GetRequiredService<IUpdateService>().CheckForUpdatesAsync(current.Updates.IncludePrereleases);
        }
    }

    /// <summary>
    /// The deliberate exit: release everything, then let MainWindow close and end the process.
    /// Repeated requests share the first one's work.
    /// </summary>
    public async Task RequestExitAsync()
    {
        ReleaseUiServices();
        await (_cleanup ??= CleanupAsync()).ConfigureAwait(true);
        ReadyToExit = true;
        Shutdown(0);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // A shutdown that did not come through RequestExitAsync (the updater restart calls
        // Shutdown itself, or Windows ends the session) still flushes and disposes; the wait runs
        // off the UI thread so async disposal cannot wait on this dispatcher.
        if (!ReadyToExit)
        {
            ReleaseUiServices();
            var cleanup = _cleanup ??= Task.Run(CleanupAsync);
            cleanup.Wait(TimeSpan.FromSeconds(10));
        }

        base.OnExit(e);
    }

    /// <summary>The tray icon and the mode monitor go first, on the UI thread that created them.</summary>
    private void ReleaseUiServices()
    {
        if (_services is null)
        {
            return;
        }

        if (_settings is not null)
        {
            _settings.Changed -= OnSettingsChanged;
        }

        _services.GetService<ITrayIconService>()?.Dispose();
        _services.GetService<IOperationModeService>()?.Dispose();
    }

    private async Task CleanupAsync()
    {
        try
        {
            if (_services is not null)
            {
                if (_settings is not null)
                {
                    await _settings.FlushAsync();
                }

                // The engine proxies are only IAsyncDisposable, so a synchronous Dispose throws.
                await _services.DisposeAsync();
                _services = null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Releasing app services on exit failed.");
        }
        finally
        {
            _guard?.Dispose();
            _guard = null;
            LoggingSetup.Shutdown();
        }
    }

    private void ShowMainWindow()
    {
        if (MainWindow is not { } main || ReadyToExit)
        {
            return;
        }

        main.Show();
        if (main.WindowState == WindowState.Minimized)
        {
            main.WindowState = WindowState.Normal;
        }

        main.Activate();
    }

    /// <summary>
    /// Settings pages only save; the language, the appearance and the log level follow the saved
    /// settings from here.
    /// </summary>
    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => OnSettingsChanged(sender, settings));
            return;
        }

        if (_services is null)
        {
            return;
        }

        LocalizationManager.Instance.SetLanguage(settings.General.Language);
        _services.GetRequiredService<IAppearanceService>().Apply(settings.Appearance);
        LoggingSetup.SetLevel(settings.Performance.LogLevel);
    }
}
