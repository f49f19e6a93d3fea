/*
 * Hosts an about dialog bound to the supplied view model, and registers itself with the appearance
 * service once its native window exists. Native caption buttons are hidden through DWM when the
 * handle is created and again each time the window becomes visible. Two routed-event handlers
 * minimize or close the window.
 */
using System.Windows;
using System.Windows.Interop;
using GarleDex.App.Services;
using GarleDex.App.ViewModels;
using GarleDex.Infrastructure.Windows;

namespace GarleDex.App.Views;

public partial class AboutWindow : Window
{
    private readonly IAppearanceService _appearance;

    public AboutWindow(AboutViewModel viewModel, IAppearanceService appearance)
    {
        _appearance = appearance;
        InitializeComponent();
        DataContext = viewModel;
        IsVisibleChanged += (_, _) =>
        {
            if (IsVisible)
            {
                HideNativeCaptionButtons();
            }
        };
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        _appearance.AttachSecondaryWindow(this);
        HideNativeCaptionButtons();
    }

    private void HideNativeCaptionButtons()
    {
        var handle = new WindowInteropHelper(this).Handle;
        // Before OnSourceInitialized the handle is zero, so the DWM call waits until a native
        // window exists.
        if (handle != IntPtr.Zero)
        {
            DwmInterop.TryHideNativeCaptionButtons(handle);
        }
    }

    private void OnMinimize(object sender, RoutedEventArgs e) =>
        SystemCommands.MinimizeWindow(this);

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
