using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using GarleDex.App.Services;
using GarleDex.Core.Configuration;

namespace GarleDex.App.ViewModels;

/// <summary>
/// Backs the Appearance page. Every control edits <see cref="ISettingsService.Current"/>
/// directly and persists through <see cref="ISettingsService.UpdateDeferred"/>;
/// nothing here touches the window or the theme resources.
/// </summary>
public sealed partial class AppearanceViewModel : PageViewModel
{
    /// <summary>
    /// Curated swatches offered beneath the accent picker and the tint row.
    /// </summary>
    public static readonly IReadOnlyList<string> AccentPresets =
    [
        "#7042AC", "#8453BA", "#A478D2", "#CAB0ED", "#484848", "#F0F0F0"
    ];

    /// <summary>
    /// Same six-slot layout as AccentPresets; the first entry is the fallback LoadFrom uses for the
    /// tint.
    /// </summary>
    public static readonly IReadOnlyList<string> TintPresets =
    [
        "#7B5CFF", "#9166BD", "#B591D2", "#D0BCE0", "#212121", "#FFFFFF"
    ];

    private readonly ISettingsService _settings;
    private readonly IAppearanceService _appearance;
    private readonly INavigationService _navigation;
    private bool _loading;

#pragma warning disable MVVMTK0034
    [ObservableProperty]
    private AppTheme _theme;

    [ObservableProperty]
    private AppTheme _customBaseTheme;

    [ObservableProperty]
    private string _customTintColor = string.Empty;

    [ObservableProperty]
    private string _accentColor = string.Empty;

    [ObservableProperty]
    private bool _useSystemAccent;

    [ObservableProperty]
    private bool _transparencyEnabled;

    [ObservableProperty]
    private int _transparency;

    [ObservableProperty]
    private BackdropPreference _backdrop;

    [ObservableProperty]
    private BackgroundStyle _background;

    [ObservableProperty]
    private bool _sidebarCollapsed;

    [ObservableProperty]
    private CardDensity _density;

    [ObservableProperty]
    private WindowCornerStyle _cornerStyle;

    [ObservableProperty]
    private int _uiScalePercent;

    [ObservableProperty]
    private TextSize _textSize;

    [ObservableProperty]
    private AnimationLevel _animations;

    [ObservableProperty]
    private StatusPulseStyle _statusPulseStyle;

    /// <summary>
    /// What the backdrop layer is actually showing. Not persisted.
    /// </summary>
    [ObservableProperty]
    private BackdropKind _activeBackdrop;

    /// <summary>
    /// Why the active backdrop is what it is.
    /// </summary>
    [ObservableProperty]
    private BackdropStatus _backdropStatus;

    /// <summary>The accent the shell will wear next, for the summary line.</summary>
    [ObservableProperty]
    private string _effectiveAccent = string.Empty;
#pragma warning restore MVVMTK0034

    public AppearanceViewModel(
        ISettingsService settings,
        IAppearanceService appearance,
        INavigationService navigation)
        : base("Appearance_Title", "Page_Appearance_Subtitle")
    {
        _settings = settings;
        _appearance = appearance;
        _navigation = navigation;

        AccentSwatches = new ObservableCollection<ColorSwatch>(
            AccentPresets.Select(h => new ColorSwatch(h)));
        TintSwatches = new ObservableCollection<ColorSwatch>(
            TintPresets.Select(h => new ColorSwatch(h)));

        LoadFrom(settings.Current.Appearance);
        // Seeds the status fields once at construction; after that they follow the Applied event,
        // but only while the page is shown.
        UpdateState(appearance.State);
    }

    /// <summary>Curated accent presets, flagged with whether each is active.</summary>
    public ObservableCollection<ColorSwatch> AccentSwatches { get; }

    /// <summary>Curated tint presets, flagged with whether each is active.</summary>
    public ObservableCollection<ColorSwatch> TintSwatches { get; }

    /// <summary>Whether the OS exposes any transparency material at all.</summary>
    public bool IsTransparencySupported => _appearance.Support.Any;

    /// <summary>Whether OS Mica is available.</summary>
    public bool IsMicaSupported => _appearance.Support.Mica;

    /// <summary>Whether OS acrylic is available.</summary>
    public bool IsAcrylicSupported => _appearance.Support.Acrylic;

    /// <summary>Whether the legacy blur material itself is available.</summary>
    public bool IsBlurSupported => _appearance.Support.Blur;

    /// <summary>
    /// Whether the OS lets the window corner style be chosen.
    /// </summary>
    public bool IsCornerStyleSupported => _appearance.SupportsCornerStyle;

    /// <summary>Whether the "Match Background To" picker applies at all.</summary>
    public bool IsCustomTheme => Theme == AppTheme.Custom;

    /// <summary>Bucketed transparency intensity.</summary>
    public TransparencyLevel TransparencyLevel => AppearanceMath.Level(Transparency);

    public override void OnNavigatedTo()
    {
        // Subscriptions live only while the page is shown; OnNavigatedFrom and Dispose both detach
        // them, and detaching twice is harmless.
        _settings.Changed += OnSettingsChanged;
        _appearance.Applied += OnAppearanceApplied;
    }

    public override void OnNavigatedFrom()
    {
        Unsubscribe();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            Unsubscribe();
        }

        base.Dispose(disposing);
    }

    [RelayCommand]
    private void SelectAccent(string? hex)
    {
        // Only curated presets: a free colour could land on text with no
        // legible combination at all.
        var normalized = ColorText.NormalizeRgb(hex);
        if (normalized is not null && ColorText.IsPaletteColor(normalized))
        {
            // Cleared first so that OnAccentColorChanged, raised by the next line, sees the flag
            // off and marks the chosen swatch.
            UseSystemAccent = false;
            AccentColor = normalized;
        }
    }

    [RelayCommand]
    private void SelectTint(string? hex)
    {
        // Same rule as SelectAccent.
        var normalized = ColorText.NormalizeRgb(hex);
        if (normalized is not null && ColorText.IsPaletteColor(normalized))
        {
            CustomTintColor = normalized;
        }
    }

    [RelayCommand]
    private void Reset()
    {
        // Written through UpdateDeferred directly instead of Save, because Save would mutate the
        // existing Appearance object rather than replace it.
        _settings.UpdateDeferred(s => s.Appearance = new AppearanceSettings());

        // Reloads under the _loading guard, so the default values are shown without being saved a
        // second time, one key at a time.
        LoadFrom(_settings.Current.Appearance);
    }

    [RelayCommand]
    private void Back()
    {
        _navigation.Navigate("Settings");
    }

    partial void OnThemeChanged(AppTheme value)
    {
        // IsCustomTheme is computed from Theme, so its change has to be raised by hand.
        OnPropertyChanged(nameof(IsCustomTheme));
        Save(s => s.Theme = value);
    }

    partial void OnCustomBaseThemeChanged(AppTheme value)
    {
        Save(s => s.CustomBaseTheme = value);
    }

    partial void OnCustomTintColorChanged(string value)
    {
        Mark(TintSwatches, value);
        Save(s => s.CustomTintColor = value);
    }

    partial void OnAccentColorChanged(string value)
    {
        // With the system accent on, passing null clears every swatch, because Mark compares each
        // hex against null.
        Mark(AccentSwatches, UseSystemAccent ? null : value);
        Save(s => s.AccentColor = value);
    }

    partial void OnUseSystemAccentChanged(bool value)
    {
        Mark(AccentSwatches, value ? null : AccentColor);
        Save(s => s.UseSystemAccent = value);
    }

    partial void OnTransparencyEnabledChanged(bool value)
    {
        Save(s => s.TransparencyEnabled = value);
    }

    partial void OnTransparencyChanged(int value)
    {
        // TransparencyLevel is computed from Transparency, so its change has to be raised by hand.
        OnPropertyChanged(nameof(TransparencyLevel));
        Save(s => s.Transparency = value);
    }

    partial void OnBackdropChanged(BackdropPreference value)
    {
        Save(s => s.Backdrop = value);
    }

    partial void OnBackgroundChanged(BackgroundStyle value)
    {
        Save(s => s.Background = value);
    }

    partial void OnSidebarCollapsedChanged(bool value)
    {
        Save(s => s.SidebarCollapsed = value);
    }

    partial void OnDensityChanged(CardDensity value)
    {
        Save(s => s.Density = value);
    }

    partial void OnCornerStyleChanged(WindowCornerStyle value)
    {
        Save(s => s.CornerStyle = value);
    }

    partial void OnUiScalePercentChanged(int value)
    {
        Save(s => s.UiScalePercent = value);
    }

    partial void OnTextSizeChanged(TextSize value)
    {
        Save(s => s.TextSize = value);
    }

    partial void OnAnimationsChanged(AnimationLevel value)
    {
        Save(s => s.Animations = value);
    }

    partial void OnStatusPulseStyleChanged(StatusPulseStyle value)
    {
        Save(s => s.StatusPulseStyle = value);
    }

    /// <summary>
    /// Every control funnels through here, so this only has to touch the document.
    /// </summary>
    private void Save(Action<AppearanceSettings> mutate)
    {
        if (_loading)
        {
            return;
        }

        _settings.UpdateDeferred(s => mutate(s.Appearance));
    }

    private void LoadFrom(AppearanceSettings a)
    {
        // While _loading is set, every On...Changed handler still runs but Save returns at once,
        // so loading values never writes them back into the settings document.
        _loading = true;
        try
        {
            Theme = a.Theme;
            CustomBaseTheme = a.CustomBaseTheme;
            // A stored tint outside the palette is replaced with the first tint preset, so a
            // swatch always shows as selected.
            CustomTintColor = ColorText.IsPaletteColor(a.CustomTintColor)
                ? a.CustomTintColor
                : "#7B5CFF";
            // UseSystemAccent is assigned before AccentColor so that OnAccentColorChanged reads
            // the loaded flag when it marks the swatches.
            UseSystemAccent = a.UseSystemAccent;
            // Falls back to the first accent preset on the same rule as the tint.
            AccentColor = ColorText.IsPaletteColor(a.AccentColor) ? a.AccentColor : "#7042AC";
            TransparencyEnabled = a.TransparencyEnabled;
            Transparency = a.Transparency;
            Backdrop = a.Backdrop;
            Background = a.Background;
            SidebarCollapsed = a.SidebarCollapsed;
            Density = a.Density;
            CornerStyle = a.CornerStyle;
            UiScalePercent = a.UiScalePercent;
            TextSize = a.TextSize;
            Animations = a.Animations;
            StatusPulseStyle = a.StatusPulseStyle;

            // Uses the stored UseSystemAccent flag rather than the property, so no swatch is
            // marked while the system accent is on.
            Mark(AccentSwatches, a.UseSystemAccent ? null : AccentColor);
            Mark(TintSwatches, CustomTintColor);
        }
        finally
        {
            // Cleared in finally so that a throwing setter cannot leave the page unable to save.
            _loading = false;
        }
    }

    private static void Mark(
        IEnumerable<ColorSwatch> swatches,
        string? selected)
    {
        foreach (var swatch in swatches)
        {
            // The comparison ignores case, so "#7042ac" still matches the "#7042AC" preset.
            swatch.IsSelected = string.Equals(
                swatch.Hex, selected, StringComparison.OrdinalIgnoreCase);
        }
    }

    private void UpdateState(AppearanceState state)
    {
        ActiveBackdrop = state.Backdrop;
        BackdropStatus = state.Status;
        EffectiveAccent = state.EffectiveAccent;
    }

    private void OnAppearanceApplied(object? sender, AppearanceState state) => UpdateState(state);

    private void OnSettingsChanged(object? sender, AppSettings settings)
    {
        // Null when no WPF application is running; the handler then runs on the calling thread.
        var dispatcher = System.Windows.Application.Current?.Dispatcher;

        // Settings may be saved from another thread; the check below reads
        // bindable state.
        if (dispatcher is not null && !dispatcher.CheckAccess())
        {
            // Re-enters this same handler on the UI thread, and the return keeps the check below
            // from running twice.
            dispatcher.BeginInvoke(() => OnSettingsChanged(sender, settings));
            return;
        }

        // Only the sidebar is picked up from outside; every visual key is left
        // to the Applied event.
        if (settings.Appearance.SidebarCollapsed != SidebarCollapsed)
        {
            _loading = true;
            // The _loading guard makes Save return early, so adopting the sidebar value from
            // outside does not write the same value straight back through UpdateDeferred.
            SidebarCollapsed = settings.Appearance.SidebarCollapsed;
            _loading = false;
        }
    }

    private void Unsubscribe()
    {
        _settings.Changed -= OnSettingsChanged;
        _appearance.Applied -= OnAppearanceApplied;
    }
}
