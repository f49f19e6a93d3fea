/*
 * Hosts the shell window with custom caption buttons. It tells the shell view model when the UI is
 * really usable, based on visibility, minimize and session lock. It insets the layout while
 * maximized and routes keyboard shortcuts to a command palette. Closing is decided by the view
 * model, and a hide to the tray is followed by a working-set trim once the UI is idle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;
using GarleDex.App.Controls;
using GarleDex.App.Localization;
using GarleDex.App.Services;
using GarleDex.App.ViewModels;
using GarleDex.Core.Configuration;
using GarleDex.Core.Interfaces;
using GarleDex.Infrastructure.Windows;

namespace GarleDex.App.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Indices passed to GetSystemMetrics, used only to size the maximized inset.
    /// </summary>
    private const int SmCxFrame = 32;
    private const int SmCyFrame = 33;
    private const int SmCxPaddedBorder = 92;

    private readonly IAppearanceService                 _appearance;
    private readonly ISettingsService?                  _preferences;
    private readonly IProcessPerformanceService         _performance;
    private bool                                        _isSessionLocked;
    /// <summary>
    /// Lets Closed detach the static SystemEvents handler once, and only if it was attached.
    /// </summary>
    private bool                                        _isSessionHooked;

    [DllImport("user32.dll", EntryPoint = "GetSystemMetrics")]
    private static extern int GetSystemMetrics(int index);

    public MainWindow(
        ShellViewModel              viewModel,
        IAppearanceService          appearance,
        IProcessPerformanceService  performance,
        ISettingsService?           preferences = null)
    {
        _preferences = preferences;
        _appearance = appearance;
        _performance = performance;
        InitializeComponent();
        DataContext = viewModel;

        Loaded += (_, _) => UpdateShellInteractivity();
        StateChanged += (_, _) =>
        {
            UpdateMaximizedState();
            UpdateShellInteractivity();
        };

        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible) HideNativeCaptionButtons();
            UpdateShellInteractivity();
        };

        PreviewKeyDown += OnWindowPreviewKeyDown;

        Closing += OnWindowClosing;
        Closed += (_, _) =>
        {
            // SystemEvents.SessionSwitch is static and would keep a reference to this window after
            // it closes.
            if (_isSessionHooked && OperatingSystem.IsWindows())
            {
                SystemEvents.SessionSwitch -= OnSessionSwitch;
                _isSessionHooked = false;
            }

            viewModel.StopTimers();
        };

        if (OperatingSystem.IsWindows())
        {
            SystemEvents.SessionSwitch += OnSessionSwitch;
            _isSessionHooked = true;
        }
        viewModel.HideToTrayRequested   += (_, _) => HideToTray();
        viewModel.ExitRequested         += (_, _) => Close();
        viewModel.PropertyChanged += (_, args) =>
        {
            // Focus is posted rather than set at once, and the recheck drops it if the palette
            // closed before the post ran.
            if (args.PropertyName == nameof(ShellViewModel.IsCommandPaletteOpen) && viewModel.IsCommandPaletteOpen)
            {
                Dispatcher.BeginInvoke(() =>
                {
                    if (!viewModel.IsCommandPaletteOpen) return;
                    CommandPaletteSearchBox?.Focus();
                    CommandPaletteSearchBox?.SelectAll();
                });
            }
        };

        // Re-reads the maximize/restore tooltip and automation name in the new language.
        LocalizationManager.Instance.PropertyChanged += (_, _) => UpdateMaximizedState();
    }

    private void OnSwitchLanguage(object sender, RoutedEventArgs e)
    {
        // Any language other than "vi" switches to "vi". The choice is saved only when a settings
        // service was injected.
        var next = LocalizationManager.Instance.Culture.TwoLetterISOLanguageName == "vi" ? "en" : "vi";
        LocalizationManager.Instance.SetLanguage(next);
        _preferences?.UpdateDeferred(s => s.General.Language = next);
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        // The window handle first exists here, so appearance attachment and hiding the caption
        // buttons cannot run in the constructor.
        base.OnSourceInitialized(e);
        _appearance.AttachWindow(this);
        HideNativeCaptionButtons();
        UpdateMaximizedState();
    }

    private void UpdateMaximizedState()
    {
        var isMaximized = WindowState == WindowState.Maximized;

        // The root grid is inset by the frame plus the padded border, converted from device pixels
        // to DIPs. For example, a 4 px frame with a 4 px border at 150% scaling gives 8 / 1.5 ≈
        // 5.33 DIPs on each side.
        if (isMaximized)
        {
            var dpi = VisualTreeHelper.GetDpi(this);
            var border = GetSystemMetrics(SmCxPaddedBorder);
            var chromeWidth = (GetSystemMetrics(SmCxFrame) + border) / dpi.DpiScaleX;
            var chromeHeight = (GetSystemMetrics(SmCyFrame) + border) / dpi.DpiScaleY;
            RootGrid.Margin = new Thickness(chromeWidth, chromeHeight, chromeWidth, chromeHeight);
        }
        else
        {
            RootGrid.Margin = new Thickness(0);
        }

        MaximizeButton.Content = isMaximized ? "\uE923" : "\uE922";
        var key = isMaximized ? "Window_Restore" : "Window_Maximize";
        MaximizeButton.ToolTip = LocalizationManager.Instance[key];
        AutomationProperties.SetName(MaximizeButton, LocalizationManager.Instance[key]);
        HideNativeCaptionButtons();
    }

    private void HideNativeCaptionButtons()
    {
        var hwnd = new WindowInteropHelper(this).Handle;
        // Nothing is done before the handle exists (IntPtr.Zero).
        if (hwnd != IntPtr.Zero) DwmInterop.TryHideNativeCaptionButtons(hwnd);
    }

    private void OnWindowPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Alt+F4 arrives as Key.System with F4 in SystemKey. Calling Close sends it through
        // OnWindowClosing like the close button.
        if (e.Key == Key.System && e.SystemKey == Key.F4 && (Keyboard.Modifiers & ModifierKeys.Alt) == ModifierKeys.Alt)
        {
            e.Handled = true;
            Close();
            return;
        }

        if (DataContext is not ShellViewModel viewModel)
            return;

        if (e.Key == Key.K && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
        {
            e.Handled = true;
            viewModel.ToggleCommandPaletteCommand.Execute(null);
            return;
        }

        // Escape, the arrow keys and Enter are taken over only while the palette is open.
        if (!viewModel.IsCommandPaletteOpen)
            return;

        switch (e.Key)
        {
            case Key.Escape:
                e.Handled = true;
                viewModel.CloseCommandPaletteCommand.Execute(null);
                break;
            case Key.Down:
                e.Handled = true;
                viewModel.MovePaletteSelection(1);
                // Keeps the newly selected entry scrolled into view.
                CommandPaletteListBox?.ScrollIntoView(viewModel.SelectedPaletteCommand);
                break;
            case Key.Up:
                e.Handled = true;
                viewModel.MovePaletteSelection(-1);
                CommandPaletteListBox?.ScrollIntoView(viewModel.SelectedPaletteCommand);
                break;
            case Key.Enter:
                e.Handled = true;
                _ = viewModel.ExecuteSelectedPaletteCommandCommand.ExecuteAsync(null);
                break;
        }
    }

    private void OnMinimize(object sender, RoutedEventArgs e)
    {
        SystemCommands.MinimizeWindow(this);
    }

    private void OnMaximizeRestore(object sender, RoutedEventArgs e)
    {
        if (WindowState == WindowState.Maximized)
            SystemCommands.RestoreWindow(this);
        else
            SystemCommands.MaximizeWindow(this);
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (DataContext is not ShellViewModel viewModel)
            return;

        // PromptUser only cancels the close and leaves the window as it is.
        switch (viewModel.HandleWindowClosing())
        {
            case WindowCloseAction.HideToTray:
                e.Cancel = true;
                HideToTray();
                break;
            case WindowCloseAction.PromptUser:
                e.Cancel = true;
                break;
            case WindowCloseAction.ExitApplication:
                // The close is cancelled and RequestExitAsync posted instead until the app reports
                // ReadyToExit or dispatcher shutdown has begun, at which point the close proceeds.
                if (Application.Current is App app && !app.ReadyToExit && !Dispatcher.HasShutdownStarted)
                {
                    e.Cancel = true;
                    Dispatcher.BeginInvoke(() => app.RequestExitAsync());
                }

                break;
        }
    }

    private void HideToTray()
    {
        Hide();
        UpdateShellInteractivity();
        var trimDispatcher = Dispatcher;
        // The background task posts at ApplicationIdle so the trim waits for pending UI work, then
        // runs it on another pool task. If the dispatcher is already shutting down, the trim runs
        // directly.
        Task.Run(() =>
        {
            if (trimDispatcher is not null && !trimDispatcher.HasShutdownStarted)
            {
                trimDispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle,
                    () => Task.Run(() => _performance.TrimWorkingSetOnly()));
            }
            else
            {
                _performance.TrimWorkingSetOnly();
            }
        });
    }

    private void OnSessionSwitch(object sender, SessionSwitchEventArgs e)
    {
        // Disconnects count as locked and connects as unlocked. Other reasons leave the flag
        // alone. The refresh is posted because SystemEvents raises this event on its own thread.
        if (e.Reason is SessionSwitchReason.SessionLock or
            SessionSwitchReason.ConsoleDisconnect or
            SessionSwitchReason.RemoteDisconnect)
        {
            _isSessionLocked = true;
            Dispatcher.BeginInvoke(UpdateShellInteractivity);
            return;
        }

        if (e.Reason is SessionSwitchReason.SessionUnlock or
            SessionSwitchReason.ConsoleConnect or
            SessionSwitchReason.RemoteConnect)
        {
            _isSessionLocked = false;
            Dispatcher.BeginInvoke(UpdateShellInteractivity);
        }
    }

    private void UpdateShellInteractivity()
    {
        // Hidden to the tray, minimized or session locked each makes the shell non-interactive.
        if (DataContext is ShellViewModel viewModel)
            viewModel.SetInteractive(IsVisible && WindowState != WindowState.Minimized && !_isSessionLocked);
    }

    private void OnNavListMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (sender is not ListBox { SelectedItem: NavItem nav })
            return;
        // Clicking the already active page does nothing.
        if (DataContext is ShellViewModel vm && vm.CurrentPageKey != nav.Key)
            vm.NavigateTo(nav.Key);
    }

    private void OnCommandPaletteBackdropMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (DataContext is ShellViewModel viewModel)
            viewModel.CloseCommandPaletteCommand.Execute(null);
    }

    private void OnCommandPaletteCardMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Stops the press from bubbling to ancestor handlers.
        e.Handled = true;
    }

    private void OnCommandPaletteItemMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Does nothing when no command is selected, and otherwise starts it without awaiting.
        if (DataContext is not ShellViewModel viewModel || viewModel.SelectedPaletteCommand is not { } command)
            return;

        _ = viewModel.ExecutePaletteCommandCommand.ExecuteAsync(command);
    }
}
