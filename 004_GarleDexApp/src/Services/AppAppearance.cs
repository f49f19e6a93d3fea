/*
 * Enumerations for the window backdrop style, the outcome of applying one, and five transparency
 * steps from Opaque to High.
 */
using System.Windows;

namespace GarleDex.App.Services;

public enum BackdropKind
{
    None,
    Mica,
    Acrylic,
    Blur
}

public enum BackdropStatus
{
    Active,
    Disabled,
    ZeroTransparency,
    Unsupported,
    ApiFailed,
    WindowNotReady
}

public enum TransparencyLevel
{
    Opaque,
    Slight,
    Moderate,
    Strong,
    High
}
