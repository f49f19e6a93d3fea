/*
 * Code-behind that only loads the control's markup through InitializeComponent.
 */
using System.Windows.Controls;

namespace GarleDex.App.Views;

public partial class BypassView : UserControl
{
    public BypassView() => InitializeComponent();
}
