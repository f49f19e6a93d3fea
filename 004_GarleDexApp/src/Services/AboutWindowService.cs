using System.Windows;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using GarleDex.App.ViewModels;
using GarleDex.App.Views;
using GarleDex.Core.Interfaces;

namespace GarleDex.App.Services;

/// <summary>
/// Shows the App Reference window. It is a single application surface: a second request brings
/// the already-open window forward and selects the requested page instead of opening another one.
/// The View Model is created with the window and disposed with it. Closing the window trims the
/// working set through <see cref="IProcessPerformanceService.TrimWorkingSet"/>; <c>DoEvents</c>
/// and <c>UpdateLayout</c> are never used.
/// </summary>
public sealed class AboutWindowService : IAboutWindowService
{
    private readonly IServiceProvider _services;
    private readonly IAppearanceService _appearance;
    private readonly IProcessPerformanceService _performance;
    private readonly ILogger<AboutWindowService> _logger;

    private AboutWindow? _activeWindow;
    private AboutViewModel? _activeViewModel;

    public AboutWindowService(
        IServiceProvider services,
        IAppearanceService appearance,
        IProcessPerformanceService performance,
        ILogger<AboutWindowService> logger)
    {
        _services = services;
        _appearance = appearance;
        _performance = performance;
        _logger = logger;
    }

    public void Show(AboutWindowTab initialTab = AboutWindowTab.Overview)
    {
        var application = Application.Current;
        if (application is null)
        {
            return;
        }

        if (!application.Dispatcher.CheckAccess())
        {
            // Show can be called from any thread; it re-posts itself to the UI dispatcher because
            // the window and the two fields below may only be touched there.
            application.Dispatcher.BeginInvoke(() => Show(initialTab));
            return;
        }

        // Both fields are set together and cleared by the Closed handler, so a non-null pair means
        // the window is still open; a repeat request reuses it and only switches the tab.
        if (_activeWindow is not null && _activeViewModel is not null)
        {
            _activeViewModel.SelectTab(initialTab);
            // Activate does not restore a minimized window, so the state is reset first to bring
            // it into view.
            if (_activeWindow.WindowState == WindowState.Minimized)
            {
                _activeWindow.WindowState = WindowState.Normal;
            }

            _activeWindow.Activate();
            _activeWindow.Focus();
            return;
        }

        var viewModel = _services.GetRequiredService<AboutViewModel>();
        viewModel.SelectTab(initialTab);

        var window = new AboutWindow(viewModel, _appearance);
        if (application.Dispatcher.CheckAccess() && ReferenceEquals(application.MainWindow, window))
        {
            application.MainWindow = null;
        }

        // The main window becomes owner only while it is visible, so the About window stays above
        // it and is not tied to a hidden owner.
        if (application.Dispatcher.CheckAccess()
            && application.MainWindow is MainWindow mainWindow
            && mainWindow.IsVisible)
        {
            window.Owner = mainWindow;
        }

        // The view model lives exactly as long as the window: it is disposed here, and the trim
        // runs off the UI thread without being awaited.
        window.Closed += (_, _) =>
        {
            _activeWindow = null;
            _activeViewModel?.Dispose();
            _activeViewModel = null;
            _ = Task.Run(() => _performance.TrimWorkingSet());
        };

        // The fields are assigned before Show so that a request coming back through the dispatcher
        // during Show finds this window rather than opening a second one.
        _activeWindow = window;
        _activeViewModel = viewModel;
        window.Show();
        window.Activate();
        _logger.LogDebug("Opened AboutWindow at tab {Tab}.", initialTab);
    }
}
