using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace GarleDex.App.Localization;

/// <summary>
/// A text slot that shows one string key in the current language and switches with it. The only
/// markup that places one (ThemeColorDialog's hex error) sets no key, so the key defaults to that
/// message.
/// </summary>
public class BilingualSlot : TextBlock
{
    public static readonly DependencyProperty KeyProperty = DependencyProperty.Register(
        nameof(Key),
        typeof(string),
        typeof(BilingualSlot),
        new PropertyMetadata("ThemeColor_InvalidHex", (d, _) => ((BilingualSlot)d).BindText()));

    public BilingualSlot() => BindText();

    public string Key
    {
        get => (string)GetValue(KeyProperty);
        set => SetValue(KeyProperty, value);
    }

    private void BindText() =>
        SetBinding(TextProperty, new Binding($"[{Key}]") { Source = LocalizationManager.Instance, Mode = BindingMode.OneWay });
}
