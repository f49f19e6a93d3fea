/*
 * Code-behind that only builds the view's XAML-defined content when constructed.
 */
using System.Windows.Controls;

namespace GarleDex.App.Views;

public partial class DnsManagerView : UserControl
{
    public DnsManagerView()
    {
        InitializeComponent();
    }
}
