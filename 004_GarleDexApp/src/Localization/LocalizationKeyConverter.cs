using System.Globalization;
using System.Windows.Data;

namespace GarleDex.App.Localization;

/// <summary>
/// Shows a view model's string key (TitleKey, ProtectionStatusLocKey, …) as its text. A
/// ConverterParameter is a key prefix, so an enum value binds as e.g. <c>ConverterParameter=Trust_</c>.
/// </summary>
public sealed class LocalizationKeyConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is null ? string.Empty : LocalizationManager.Instance[$"{parameter}{value}"];

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Binding.DoNothing;
}
