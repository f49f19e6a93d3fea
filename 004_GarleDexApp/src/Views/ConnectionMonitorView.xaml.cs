/*
 * Keeps a connection grid in step with its view model. It reports whether the grid is really on
 * screen, scrolls to rows or opens note editing when the view model asks, and passes committed
 * inline note edits back. Subscriptions to the host window and the view model are tracked in two
 * fields. This lets Loaded, Unloaded and DataContext changes drop the old handlers before adding
 * new ones.
 */
using System.Windows;
using System.Windows.Controls;
using GarleDex.App.Controls;
using GarleDex.App.ViewModels;

namespace GarleDex.App.Views;

public partial class ConnectionMonitorView : UserControl
{
    private Window? _hostWindow;
    private ConnectionMonitorViewModel? _boundVm;

    public ConnectionMonitorView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnIsVisibleChanged;
        DataContextChanged += OnDataContextChanged;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so any earlier window subscription is removed before a
        // new one is made.
        if (_hostWindow is not null)
            _hostWindow.StateChanged -= OnHostWindowStateChanged;
        _hostWindow = Window.GetWindow(this);
        if (_hostWindow is not null)
            _hostWindow.StateChanged += OnHostWindowStateChanged;

        // The _boundVm check avoids subscribing twice when OnDataContextChanged has already
        // attached this view model.
        if (_boundVm is null && DataContext is ConnectionMonitorViewModel vm)
        {
            _boundVm = vm;
            vm.AutoScrollRequested += OnAutoScrollRequested;
            vm.EditNoteRequested += OnEditNoteRequested;
        }
        UpdateWindowActiveState();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (_hostWindow is not null)
        {
            _hostWindow.StateChanged -= OnHostWindowStateChanged;
            _hostWindow = null;
        }
        DetachViewModelEvents();
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        DetachViewModelEvents();
        if (e.NewValue is ConnectionMonitorViewModel vm)
        {
            _boundVm = vm;
            vm.AutoScrollRequested += OnAutoScrollRequested;
            vm.EditNoteRequested += OnEditNoteRequested;
            UpdateWindowActiveState();
        }
    }

    private void DetachViewModelEvents()
    {
        if (_boundVm is not null)
        {
            _boundVm.AutoScrollRequested -= OnAutoScrollRequested;
            _boundVm.EditNoteRequested -= OnEditNoteRequested;
            _boundVm = null;
        }
    }

    private void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e) =>
        UpdateWindowActiveState();

    private void OnHostWindowStateChanged(object? sender, EventArgs e) =>
        UpdateWindowActiveState();

    private void UpdateWindowActiveState()
    {
        if (DataContext is not ConnectionMonitorViewModel vm)
            return;
        // A missing host window counts as not minimized, so visibility alone decides.
        var minimized = _hostWindow?.WindowState == WindowState.Minimized;
        vm.SetWindowActive(IsVisible && !minimized);
    }

    private void OnGridBeginningEdit(object sender, DataGridBeginningEditEventArgs e)
    {
        if (DataContext is ConnectionMonitorViewModel vm)
            vm.IsEditingCell = true;
    }

    private void OnGridCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        if (DataContext is not ConnectionMonitorViewModel vm)
            return;

        // Only committed edits with a TextBox editor are saved. The row gets the text through
        // SetNoteSilent, then the view model commits that row.
        if (e.EditAction == DataGridEditAction.Commit &&
            e.Row.Item is ConnectionRowViewModel row &&
            e.EditingElement is TextBox tb)
        {
            row.SetNoteSilent(tb.Text);
            vm.CommitInlineNote(row);
        }

        // The end of editing is reported for both commit and cancel. It is queued on the
        // dispatcher, so it runs after the grid's own edit-ending handling.
        Dispatcher.BeginInvoke(() => vm.NotifyEditingEnded());
    }

    private void OnAutoScrollRequested(object? sender, ConnectionRowViewModel row) =>
        ConnectionsGrid.ScrollIntoView(row);

    /// <summary>
    /// The order matters because BeginEdit acts on the current cell, which must be the row's note
    /// cell.
    /// </summary>
    private void OnEditNoteRequested(object? sender, ConnectionRowViewModel row)
    {
        ConnectionsGrid.SelectedItem = row;
        ConnectionsGrid.ScrollIntoView(row, NoteColumn);
        ConnectionsGrid.CurrentCell = new DataGridCellInfo(row, NoteColumn);
        ConnectionsGrid.BeginEdit();
    }
}
