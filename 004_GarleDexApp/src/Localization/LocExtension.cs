using System.Windows.Data;
using System.Windows.Markup;

namespace GarleDex.App.Localization;

/// <summary>
/// <c>{loc:Loc Key}</c> in XAML: a one-way binding to the key's text, so the text follows the
/// language toggle without the view being rebuilt.
/// </summary>
[MarkupExtensionReturnType(typeof(object))]
public sealed class LocExtension : MarkupExtension
{
    public LocExtension()
    {
    }

    public LocExtension(string key) => Key = key;

    [ConstructorArgument("key")]
    public string Key { get; set; } = string.Empty;

    public override object ProvideValue(IServiceProvider serviceProvider) =>
        new Binding($"[{Key}]") { Source = LocalizationManager.Instance, Mode = BindingMode.OneWay }
            .ProvideValue(serviceProvider);
}
