using System.Globalization;
using System.Windows.Data;

namespace GarleDex.App.Localization;

/// <summary>
/// Shows a view model's string key (TitleKey, ProtectionStatusLocKey, …) as its text. A
/// ConverterParameter is a key prefix, so an enum value binds as e.g. <c>ConverterParameter=Trust_</c>.
/// </summary>
public sealed class LocalizationKeyConverter : IValueConverter, IMultiValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null ? string.Empty : LocalizationManager.Instance[$"{parameter}{value}"];

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;

    /// <summary>
    /// The first value is the key; the others only make the binding run again.
    /// </summary>
    public object Convert(object?[] values, Type targetType, object? parameter, CultureInfo culture) =>
        Convert(values[0], targetType, parameter, culture);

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
