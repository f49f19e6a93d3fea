using CommunityToolkit.Mvvm.ComponentModel;

namespace GarleDex.App.ViewModels;

/// <summary>One preset colour on the Appearance page; IsSelected marks the one in use.</summary>
public sealed partial class ColorSwatch(string hex) : ObservableObject
{
    public string Hex { get; } = hex;

    [ObservableProperty]
    private bool _isSelected;
}
