using System.Windows.Controls;

namespace GarleDex.App.Views;

public partial class LiveMonitorView : UserControl
{
    /// <summary>
    /// Code-behind that only initializes the control from its markup.
    /// </summary>
    public LiveMonitorView() => InitializeComponent();
}
