/*
 * Forwards a SettingsViewModel's download progress and chart-reset events to this view's
 * UpdateSpeedChart. DataContext changes, Loaded and Unloaded all go through AttachVm, which keeps
 * at most one view model subscribed.
 */
using System.Windows;
using System.Windows.Controls;
using GarleDex.App.ViewModels;

namespace GarleDex.App.Views;

public partial class SettingsView : UserControl
{
    private SettingsViewModel? _boundVm;

    public SettingsView()
    {
        InitializeComponent();

        // Loaded subscribes again when the view re-enters the tree with an unchanged DataContext,
        // which raises no DataContextChanged. Unloaded detaches so the view model's events no
        // longer reference this view.
        DataContextChanged += OnDataContextChanged;
        Loaded             += OnLoaded;
        Unloaded           += OnUnloaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e) =>
        AttachVm(DataContext as SettingsViewModel);

    private void OnUnloaded(object sender, RoutedEventArgs e) => AttachVm(null);

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e) =>
        AttachVm(e.NewValue as SettingsViewModel);

    private void AttachVm(SettingsViewModel? vm)
    {
        // Returning on the same instance prevents a second subscription to the same events.
        if (ReferenceEquals(_boundVm, vm))
            return;

        if (_boundVm is not null)
        {
            _boundVm.DownloadProgressReceived  -= OnDownloadProgressReceived;
            _boundVm.DownloadChartResetRequested -= OnDownloadChartResetRequested;
        }

        _boundVm = vm;

        if (_boundVm is not null)
        {
            _boundVm.DownloadProgressReceived  += OnDownloadProgressReceived;
            _boundVm.DownloadChartResetRequested += OnDownloadChartResetRequested;
        }
    }

    private void OnDownloadProgressReceived(object? sender, Core.Models.UpdateDownloadProgress progress) =>
        UpdateSpeedChart.PushSample(progress);

    private void OnDownloadChartResetRequested(object? sender, EventArgs e) =>
        UpdateSpeedChart.Reset();
}
