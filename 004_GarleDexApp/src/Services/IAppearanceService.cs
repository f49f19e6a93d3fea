using System.Windows;
using GarleDex.Core.Configuration;

namespace GarleDex.App.Services;

/// <summary>What the last appearance pass produced: the material, its status, the fraction and the accent.</summary>
public sealed record AppearanceState(
    BackdropKind Backdrop,
    BackdropStatus Status,
    double EffectiveTransparency,
    string EffectiveAccent);

/// <summary>Applies the appearance settings to the shell's shared resources and window backdrops.</summary>
public interface IAppearanceService
{
    /// <summary>
    /// Detected once, when the service is constructed.
    /// </summary>
    BackdropSupport Support { get; }

    bool SupportsCornerStyle { get; }

    AppearanceState State { get; }

    event EventHandler<AppearanceState>? Applied;

    void AttachWindow(Window window);

    void Apply(AppearanceSettings settings);

    /// <summary>
    /// The default body does nothing, so an implementation that does not override it simply ignores
    /// secondary windows.
    /// </summary>
    public void AttachSecondaryWindow(Window window)
    {
    }
}
