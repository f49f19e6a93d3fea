using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;

namespace GarleDex.App.Localization;

/// <summary>
/// The app's strings, one flat key → text table per language, shipped in the assembly as
/// <c>Strings/&lt;code&gt;.json</c>. Switching the language raises PropertyChanged with an empty name, so
/// bindings to the indexer and every subscriber re-read their texts.
/// </summary>
public sealed class LocalizationManager : INotifyPropertyChanged
{
    private readonly Dictionary<string, IReadOnlyDictionary<string, string>> _tables = new(StringComparer.OrdinalIgnoreCase);
    private IReadOnlyDictionary<string, string> _current;
    private readonly IReadOnlyDictionary<string, string> _fallback;

    private LocalizationManager()
    {
        _fallback = _current = Load(LanguageCodes.Default);
        Culture = CultureInfo.GetCultureInfo(LanguageCodes.Default);
    }

    public static LocalizationManager Instance { get; } = new();

    public CultureInfo Culture { get; private set; }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string this[string key] => Get(key);

    /// <summary>The text in the current language, else in English, else the key itself so a gap shows on screen.</summary>
    public string Get(string key) =>
        _current.TryGetValue(key, out var text) || _fallback.TryGetValue(key, out text) ? text : key;

    public string Format(string key, params object?[] args) => string.Format(Culture, Get(key), args);

    /// <summary>An unsupported code falls back to English; setting the current language again raises nothing.</summary>
    public void SetLanguage(string? code)
    {
        var language = LanguageCodes.IsSupported(code) ? code!.ToLowerInvariant() : LanguageCodes.Default;
        if (Culture.TwoLetterISOLanguageName == language)
        {
            return;
        }

        _current = Load(language);
        Culture = CultureInfo.GetCultureInfo(language);
        CultureInfo.DefaultThreadCurrentUICulture = Culture;
        CultureInfo.CurrentUICulture = Culture;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    private IReadOnlyDictionary<string, string> Load(string language)
    {
        if (_tables.TryGetValue(language, out var table))
        {
            return table;
        }

        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream($"GarleDex.Strings.{language}.json");
        table = stream is null
            ? new Dictionary<string, string>()
            : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new Dictionary<string, string>();
        _tables[language] = table;
        return table;
    }
}

/// <summary>The languages the app ships strings for; the language toggle switches between them.</summary>
public static class LanguageCodes
{
    public const string Default = "en";

    public static IReadOnlyList<string> All { get; } = ["en", "vi"];

    public static bool IsSupported(string? code) =>
        code is not null && All.Contains(code, StringComparer.OrdinalIgnoreCase);
}
