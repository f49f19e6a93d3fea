/*
 * Contract for applying a theme, base theme and accent color, exposing the effective theme, a
 * possibly null palette and a change event.
 */
using System.Windows;
using GarleDex.Core.Configuration;

namespace GarleDex.App.Services;

public interface IThemeService
{
    AppTheme EffectiveTheme { get; }
    ResourceDictionary? Palette { get; }
    event EventHandler ThemeChanged;
    void Apply(AppTheme theme, AppTheme customBase, string accentHex);
}
