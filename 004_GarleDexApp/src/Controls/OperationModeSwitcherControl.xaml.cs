using System.Windows.Controls;

namespace GarleDex.App.Controls;

/// <summary>
/// Control for switching between operation modes.
/// </summary>
public partial class OperationModeSwitcherControl : UserControl
{
    /// <summary>
    /// Nothing but the generated initialization runs here; the XAML declares no content.
    /// </summary>
    public OperationModeSwitcherControl()
    {
        InitializeComponent();
    }
}
