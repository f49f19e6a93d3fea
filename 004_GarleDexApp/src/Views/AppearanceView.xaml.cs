/*
 * Lets the user pick the accent and tint colours. Each handler opens a modal colour dialog owned
 * by the host window and seeded with the view model's current value, then passes the chosen hex to
 * the matching view-model command.
 */
using System.Windows;
using System.Windows.Controls;
using GarleDex.App.ViewModels;

namespace GarleDex.App.Views;

public partial class AppearanceView : UserControl
{
    public AppearanceView()
    {
        InitializeComponent();
    }

    private void OnChooseAccent(object sender, RoutedEventArgs e)
    {
        // The cast throws if the DataContext is not an AppearanceViewModel.
        var vm = (AppearanceViewModel)DataContext;
        var dialog = new ThemeColorDialog(vm.EffectiveAccent)
        {
            Owner = Window.GetWindow(this)
        };

        // Only an explicit true applies the colour, so cancelling leaves the theme unchanged.
        if (dialog.ShowDialog() == true)
        {
            vm.SelectAccentCommand.Execute(dialog.SelectedHex);
        }
    }

    private void OnChooseTint(object sender, RoutedEventArgs e)
    {
        var vm = (AppearanceViewModel)DataContext;
        var dialog = new ThemeColorDialog(vm.CustomTintColor)
        {
            Owner = Window.GetWindow(this)
        };

        if (dialog.ShowDialog() == true)
        {
            vm.SelectTintCommand.Execute(dialog.SelectedHex);
        }
    }
}
