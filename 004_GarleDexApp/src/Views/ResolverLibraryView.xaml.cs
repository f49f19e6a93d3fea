/*
 * Switches to the tools tab and scrolls the resolver editor into view each time the view model
 * reports its editor open.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using GarleDex.App.ViewModels;

namespace GarleDex.App.Views;

public partial class ResolverLibraryView : UserControl
{
    public ResolverLibraryView()
    {
        InitializeComponent();
        // A weak event subscription moves with the DataContext, so a replaced view model is
        // unhooked and a view model never holds this view alive.
        DataContextChanged += (_, args) =>
        {
            if (args.OldValue is ResolverLibraryViewModel oldVm)
                PropertyChangedEventManager.RemoveHandler(oldVm, OnEditorChanged, nameof(ResolverLibraryViewModel.IsEditorOpen));
            if (args.NewValue is ResolverLibraryViewModel vm)
                PropertyChangedEventManager.AddHandler(vm, OnEditorChanged, nameof(ResolverLibraryViewModel.IsEditorOpen));
        };
    }

    private void OnEditorChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (sender is ResolverLibraryViewModel vm && vm.IsEditorOpen)
        {
            ResolverToolsTab.IsChecked = true;
            // Posted at Loaded priority so the editor is laid out after the tab switch before it
            // is brought into view.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, () => ResolverEditor.BringIntoView());
        }
    }
}
