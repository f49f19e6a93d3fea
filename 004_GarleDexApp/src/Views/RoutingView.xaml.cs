/*
 * Code-behind that only builds the view's XAML-defined content when constructed.
 */
using System.Windows.Controls;

namespace GarleDex.App.Views;

public partial class RoutingView : UserControl
{
    public RoutingView()
    {
        InitializeComponent();
    }
}
