using System.Windows.Controls;
using System.Windows.Data;

namespace GarleDex.App.Localization;

/// <summary>
/// A text slot that shows its string in the current language and switches with it. The only
/// markup that places one (ThemeColorDialog's hex error) sets no key or text, so it shows that
/// message.
/// </summary>
public class BilingualSlot : TextBlock
{
    private const string Key = "ThemeColor_InvalidHex";

    public BilingualSlot() =>
        SetBinding(TextProperty, new Binding($"[{Key}]") { Source = LocalizationManager.Instance, Mode = BindingMode.OneWay });
}
