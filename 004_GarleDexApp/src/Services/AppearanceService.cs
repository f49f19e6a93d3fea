using System.Windows;
using System.Windows.Media;
using Microsoft.Extensions.Logging;
using GarleDex.App.Controls;
using GarleDex.Core.Configuration;
using GarleDex.Infrastructure.Windows;

namespace GarleDex.App.Services;

/// <summary>
/// The shell's single translucency pipeline. One value fraction drives the three shared window
/// surfaces; each surface is a solid color over that fraction's inverse alpha, brushed down the
/// chain window → sidebar → cards. Composition only — no per-page transparency. Content stays on
/// its opaque <c>Card.*</c> brushes, protecting readability without per-page adapters.
/// </summary>
public sealed class AppearanceService : IAppearanceService
{
    /// <summary>Size tokens the text-size factor scales, with their base device-independent pixels.</summary>
    internal static readonly (string Key, double Base)[] FontSizes =
    [
        ("Font.Size.Small", 11),
        ("Font.Size.Label", 11.5),
        ("Font.Size.Caption", 12),
        ("Font.Size.Mono", 12.5),
        ("Font.Size.Body", 13),
        ("Font.Size.BodyLarge", 13.5),
        ("Font.Size.AppName", 14),
        ("Font.Size.Section", 15),
        ("Font.Size.Heading", 17),
        ("Font.Size.Hero", 22),
        ("Font.Size.Metric", 24),
        ("Font.Size.Title", 26),
    ];

    private readonly IThemeService _theme;
    private readonly ILogger<AppearanceService> _logger;
    private WindowBackdropController? _backdrop;
    private readonly Dictionary<string, System.Windows.Media.Color> _surfaceColors = new();
    /// <summary>
    /// Each window is paired with its own controller so its native backdrop can be reapplied on
    /// every pass; an entry is removed when its window closes.
    /// </summary>
    private readonly List<(Window Window, WindowBackdropController Backdrop)> _secondaryBackdrops = [];
    private AppearanceSettings _settings = new();

    public AppearanceService(IThemeService theme, ILogger<AppearanceService> logger)
    {
        _theme = theme;
        _logger = logger;
        Support = WindowBackdropController.DetectSupport();

        // Theme changes affect only the custom tint and dark rendering; re-dim brushes in place.
        _theme.ThemeChanged += (_, _) => ApplyVisuals();
        // This is the state until the first pass. The fallback accent here matches the one in
        // EffectiveAccent.
        State = new AppearanceState(BackdropKind.None, BackdropStatus.WindowNotReady, 0, "#7042AC");

        // One line per launch says what this machine can show and what it will actually attempt,
        // so an operator reporting "the acrylic window is opaque" also says which one it is — and
        // the OS names the build through WindowsVersion.DisplayName.
        _logger.LogInformation("Backdrop support on {Os}: {Support}", WindowsVersion.DisplayName, Support);
    }

    public BackdropSupport Support { get; }

    /// <summary>
    /// Per-window corner geometry is an OS feature — Windows 11 / Server 2022 and later. The flag
    /// is for presentation only, e.g. making the geometry control read as not-applicable.
    /// </summary>
    public bool SupportsCornerStyle => DwmInterop.SupportsCornerPreference;

    public AppearanceState State { get; private set; }

    public event EventHandler<AppearanceState>? Applied;

    public void AttachWindow(Window window)
    {
        _backdrop = new WindowBackdropController(window, _logger);
        // Attaching a window replaces the main controller and repaints at once, so the new window
        // picks up the current settings.
        ApplyVisuals();
    }

    public void AttachSecondaryWindow(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Attaching the same window twice never adds a second controller.
        if (_secondaryBackdrops.Any(entry => ReferenceEquals(entry.Window, window)))
        {
            ApplyVisuals(); // re-paint the tint in case the native window was recreated
            return;
        }

        var backdrop = new WindowBackdropController(window, _logger);
        _secondaryBackdrops.Add((window, backdrop));
        window.Closed += (_, _) => _secondaryBackdrops.RemoveAll(entry => ReferenceEquals(entry.Window, window));

        // Match the main window's current material right away: the shared backdrop brush is
        // transparent, so every window must own its native backdrop to show one.
        var material = AppearanceMath.Resolve(_settings, Support).Backdrop;
        if (backdrop.IsReady)
        {
            // When the window is not ready yet, no material is applied here; a later ApplyVisuals
            // pass covers it once IsReady holds.
            backdrop.Apply(material, _theme.EffectiveTheme == AppTheme.Dark, _settings.CornerStyle);
        }
    }

    public void Apply(AppearanceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        _settings = settings;
        var accent = EffectiveAccent(settings);
        // The animation scale is set before the theme applies, so any content that re-renders
        // during the theme change already uses the new motion level.
        AnimatedContentControl.AnimationScale = AppearanceMath.AnimationScale(settings.Animations);
        _theme.Apply(settings.Theme, settings.CustomBaseTheme, accent);
        ApplyVisuals();
    }

    /// <summary>The system accent when requested and readable, else the chosen accent, else the default.</summary>
    private static string EffectiveAccent(AppearanceSettings settings)
    {
        if (settings.UseSystemAccent
            && SystemAccent.TryRead() is { } systemAccent
            && ColorText.IsPaletteColor(systemAccent))
        {
            return systemAccent;
        }

        return ColorText.IsPaletteColor(settings.AccentColor) ? settings.AccentColor : "#7042AC";
    }

    /// <summary>
    /// Writes the shell's opacity tokens from the current settings and the effective theme, then
    /// requests a native backdrop behind the transparent window. Invoked on settings changes and
    /// on system theme changes; every input is read from the retained settings, so the output is
    /// a pure function of them and the theme. Applications without the shared shell resources are
    /// left untouched — translucency and backdrops are shell-only visuals.
    /// </summary>
    private void ApplyVisuals()
    {
        // Nothing is painted until a palette exists. The theme's first Apply raises ThemeChanged,
        // which calls back into this method.
        if (Application.Current is not { } app || _theme.Palette is null)
        {
            return; // no theme applied yet; the first application renders the material
        }

        var resources = app.Resources;
        var settings = _settings;

        // Backdrop material, one level on.
        var (backdrop, status) = AppearanceMath.Resolve(settings, Support);
        if (_backdrop is not { IsReady: true })
        {
            // When the window is not ready, a status that already explains why there is no
            // material (Disabled, ZeroTransparency, Unsupported) is kept; only a material that
            // would have applied is reported as WindowNotReady.
            status = backdrop == BackdropKind.None ? status : BackdropStatus.WindowNotReady;
            backdrop = BackdropKind.None;
        }
        else if (!_backdrop.Apply(backdrop, _theme.EffectiveTheme == AppTheme.Dark, settings.CornerStyle))
        {
            // A rejected material request silently leaves the window opaque. The tokens below stay
            // opaque then — the user's opacity cannot glass over an opaque window — and the
            // credible status says "not active" instead of claiming a material that was refused.
            backdrop = BackdropKind.None;
            status = BackdropStatus.ApiFailed;
        }
        // With no material behind the window, the surfaces are forced opaque, so translucency
        // never shows through to an empty backdrop.
        var requestedFraction = backdrop == BackdropKind.None ? 0 : AppearanceMath.RequestedFraction(settings);

        // A copy of the list is iterated because a window's Closed handler can remove its entry
        // from the list.
        foreach (var (_, secondary) in _secondaryBackdrops.ToList())
        {
            if (secondary.IsReady)
            {
                secondary.Apply(
                    backdrop,
                    _theme.EffectiveTheme == AppTheme.Dark,
                    settings.CornerStyle);
            }
        }

        // The custom theme tints every translucent surface with its tint colour; the other
        // presets reveal a plain desktop material with shades-only translucency.
        System.Windows.Media.Color? tint = settings.Theme == AppTheme.Custom
            ? ParseColor(
                ColorText.IsPaletteColor(settings.CustomTintColor)
                    ? settings.CustomTintColor
                    : "#7B5CFF")
            : null;

        // Each tint amount is the share of tint mixed into the base colour: 0.10 means 90% palette
        // colour and 10% tint. The card border always stays opaque.
        SetSurface(resources, "Brush.WindowBackground", "Color.WindowBackground", tint, 0.10, AppearanceMath.WindowAlpha(requestedFraction));
        SetSurface(resources, "Brush.Sidebar", "Color.Sidebar", tint, 0.10, AppearanceMath.SidebarAlpha(requestedFraction));
        SetSurface(resources, "Brush.Card", "Color.Card", tint, 0.06, AppearanceMath.CardAlpha(requestedFraction));
        SetSurface(resources, "Brush.CardHover", "Color.CardHover", tint, 0.08, AppearanceMath.CardAlpha(requestedFraction));
        SetSurface(resources, "Brush.CardBorder", "Color.CardBorder", tint, 0.12, 1.0);
        SetDecoration(resources, settings.Background, _theme.EffectiveTheme);

        // Text size.
        var scale = AppearanceMath.FontScale(settings.TextSize);
        foreach (var (key, baseSize) in FontSizes)
        {
            SetIfChanged(resources, key, Math.Round(baseSize * scale, 1));
        }

        var (horizontal, vertical) = AppearanceMath.Density(settings.Density);
        // Both top and bottom use the horizontal value and the sides add 4. The Standard density
        // (20, 12) gives 24,20,24,20.
        SetIfChanged(resources, "Card.Padding", new Thickness(horizontal + 4, horizontal, horizontal + 4, horizontal));
        SetIfChanged(resources, "Card.PaddingSmall", new Thickness(horizontal - 2, horizontal - 4, horizontal - 2, horizontal - 4));
        SetIfChanged(resources, "Card.Gap", new Thickness(0, 0, 0, vertical));
        SetIfChanged(resources, "Card.GapGrid", new Thickness(0, 0, vertical, vertical));
        // The negative right margin cancels the grid gap on the last column: a gap of 12 becomes
        // −12.
        SetIfChanged(resources, "Card.GridCompensation", new Thickness(0, 0, -vertical, 0));

        // Scale transform and motion flag: SetResourceReference(s) subscribe, so controls using
        // the tokens re-resolve without reconstruction. MotionEnabled is the lone animation gate.
        SetIfChanged(resources, "Ui.Scale", settings.UiScalePercent / 100.0);
        SetIfChanged(resources, "Motion.Enabled", AnimatedContentControl.MotionScale > 0);

        State = new AppearanceState(backdrop, status, requestedFraction, EffectiveAccent(settings));

        Applied?.Invoke(this, State);
    }

    /// <summary>
    /// Writes a surface brush as one solid colour over the shared palette base:
    /// base × (1−t) + tint × t, at the given alpha. A pure solid is the intended chain
    /// composition — window → sidebar → cards is colour layers, not opaque/backdrop layers, so at
    /// full transparency the chain shows the native backdrop at its full strength. Display changes
    /// only replace the colour, and an unchanged colour writes nothing. A palette that lacks the
    /// colour falls back to black.
    /// </summary>
    private void SetSurface(
        ResourceDictionary resources,
        string brushKey,
        string colorKey,
        System.Windows.Media.Color? tint,
        double tintAmount,
        double alpha)
    {
        var baseColor = _theme.Palette?[colorKey] is System.Windows.Media.Color color ? color : System.Windows.Media.Colors.Black;
        var mixed = tint is { } tintColor ? ColorMath.Mix(baseColor, tintColor, tintAmount) : baseColor;
        var composed = ColorMath.WithAlpha(mixed, alpha);

        // The brush is skipped only when its colour is unchanged and the dictionary still holds
        // the key, so a removed resource is written again.
        if (_surfaceColors.TryGetValue(brushKey, out var previous) && previous == composed && resources.Contains(brushKey))
        {
            return;
        }

        var brush = new SolidColorBrush(composed);
        // The brush is frozen because it is shared app-wide and never modified afterwards.
        brush.Freeze();
        _surfaceColors[brushKey] = composed;
        resources[brushKey] = brush;
    }

    /// <summary>The ambient accent radial is Subtle's alone; Clear and Solid content floors must never receive it.</summary>
    private void SetDecoration(ResourceDictionary resources, BackgroundStyle style, AppTheme effective)
    {
        System.Windows.Media.Brush brush = System.Windows.Media.Brushes.Transparent;
        if (style == BackgroundStyle.Subtle
            && resources["Color.Accent"] is System.Windows.Media.Color accent)
        {
            // Light app theme carries the decoration lower; corners and the middle carry none.
            var opacity = effective == AppTheme.Dark ? 0.16 : 0.10;
            var gradient = new RadialGradientBrush
            {
                Center = new System.Windows.Point(0.15, 0.0),
                GradientOrigin = new System.Windows.Point(0.15, 0.0),
                RadiusX = 0.9,
                RadiusY = 0.9,
            };
            gradient.GradientStops.Add(new GradientStop(ColorMath.WithAlpha(accent, opacity), 0.0));
            gradient.GradientStops.Add(new GradientStop(ColorMath.WithAlpha(accent, 0.0), 1.0));
            gradient.Freeze();
            brush = gradient;
        }

        // This is always written, so switching away from Subtle replaces the radial with
        // Transparent.
        resources["Brush.BackgroundDecoration"] = brush;
    }

    private static void SetIfChanged(ResourceDictionary resources, string key, object value)
    {
        // Writing a resource triggers lookups in every subscriber, so an equal value is never
        // written again.
        if (!resources.Contains(key) || !Equals(resources[key], value))
        {
            resources[key] = value;
        }
    }

    private static System.Windows.Media.Color ParseColor(string hex)
        => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
}
