using System.Globalization;
using System.Windows.Data;

namespace GarleDex.App.Localization;

/// <summary>
/// Shows a view model's string key (TitleKey, ProtectionStatusLocKey, …) as its text; LocKeyBinding
/// is its one user.
/// </summary>
public sealed class LocalizationKeyConverter : IMultiValueConverter
{
    /// <summary>
    /// The first value is the key; the others only make the binding run again.
    /// </summary>
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture) =>
        values[0] is null ? string.Empty : LocalizationManager.Instance[$"{values[0]}"];

    public object[] ConvertBack(object? value, Type[] targetTypes, object? parameter, CultureInfo culture) => [];
}

/// <summary>
/// Binds a view model's key property through LocalizationKeyConverter and again whenever the
/// language changes, so the text follows the language switch: <c>{l:LocKeyBinding TitleKey}</c>.
/// </summary>
public sealed class LocKeyBinding : MultiBinding
{
    public LocKeyBinding(string path)
    {
        Mode = BindingMode.OneWay;
        Converter = new LocalizationKeyConverter();
        Bindings.Add(new Binding(path) { Mode = BindingMode.OneWay });
        Bindings.Add(new Binding(nameof(LocalizationManager.Culture)) { Source = LocalizationManager.Instance });
    }
}
