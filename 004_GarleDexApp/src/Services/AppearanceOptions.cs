using GarleDex.Core.Configuration;

namespace GarleDex.App.Services;

/// <summary>
/// Which translucent backdrop materials this Windows build can show at all. Capability per
/// material, because validated Windows 11 25H2 builds reject the Desktop Acrylic attribute while
/// Mica works.
/// </summary>
public readonly record struct BackdropSupport(bool Mica, bool Acrylic, bool Blur)
{
    /// <summary>
    /// True when at least one material can be shown; Resolve then has some candidate to fall back
    /// to.
    /// </summary>
    public bool Any => Mica || Acrylic || Blur;
}

/// <summary>
/// Pure, testable derivations of the settings that drive the shell's translucency. Lives in the
/// composition root so the math — the window-surface transparency as one fraction shared by every
/// level, the material resolution, and the distinct animation controls — is covered without
/// Windows.
/// </summary>
public static class AppearanceMath
{
    /// <summary>
    /// The requested window-surface transparency as one fraction for all three surfaces, so the
    /// Transparency slider is the only translucency control:
    /// 0 means the toggle is off or the level is zero — every shade opaque — and 90 is the
    /// clamped ceiling that leaves a sliver of material for the perimeter cue.
    /// </summary>
    public static double RequestedFraction(AppearanceSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // The percentage is clamped to 0..90 before it is divided, so 55 gives 0.55 and 120 gives
        // 0.90. When the toggle is off the result is 0 whatever the slider says.
        return settings.TransparencyEnabled ? Math.Clamp(settings.Transparency, 0, MaxWindowTransparency) / 100.0 : 0;
    }

    /// <summary>Window base at <paramref name="fraction"/>: a quarter of the paint shows through at most.</summary>
    public static double WindowAlpha(double fraction) => 1.0 - (0.75 * Clamp(fraction));

    /// <summary>Navigation column at <paramref name="fraction"/> — slightly clearer than the window.</summary>
    public static double SidebarAlpha(double fraction) => 1.0 - (0.65 * Clamp(fraction));

    /// <summary>Cards, rows and metric tiles at <paramref name="fraction"/> — the most see-through content.</summary>
    public static double CardAlpha(double fraction) => 1.0 - (0.40 * Clamp(fraction));

    /// <summary>
    /// The user's transparency SELECTION — the five discrete, named cards the control offers —
    /// read from the requested percentage. Presentation state only: the five surface FRACTIONS
    /// stay continuous and are what every consumer reads, so the preview artwork's meter can show
    /// the selection without implying the percentages are a five-step scale.
    /// </summary>
    public static TransparencyLevel Level(int percent) => percent switch
    {
        <= 0 => TransparencyLevel.Opaque,
        <= 20 => TransparencyLevel.Slight,
        <= 40 => TransparencyLevel.Moderate,
        <= 60 => TransparencyLevel.Strong,
        _ => TransparencyLevel.High
    };

    /// <summary>The material a transparent window applies among the ones the system supports.</summary>
    public static (BackdropKind Backdrop, BackdropStatus Status) Resolve(AppearanceSettings settings, BackdropSupport support)
    {
        ArgumentNullException.ThrowIfNull(settings);

        if (!settings.TransparencyEnabled)
        {
            return (BackdropKind.None, BackdropStatus.Disabled);
        }

        // Transparency that is on but at zero is reported apart from Disabled, so the status can
        // say why no material is shown.
        if (settings.Transparency <= 0)
        {
            return (BackdropKind.None, BackdropStatus.ZeroTransparency);
        }

        // This is the fallback order, tried from the preferred material toward Blur. Mica falls
        // back to Acrylic and then Blur; no preference ever falls back to Mica; any unlisted
        // preference behaves like Acrylic.
        BackdropKind[] order = settings.Backdrop switch
        {
            BackdropPreference.Mica => [BackdropKind.Mica, BackdropKind.Acrylic, BackdropKind.Blur],
            BackdropPreference.Acrylic => [BackdropKind.Acrylic, BackdropKind.Blur],
            BackdropPreference.Blur => [BackdropKind.Blur],
            _ => [BackdropKind.Acrylic, BackdropKind.Blur],
        };

        foreach (var candidate in order)
        {
            var supported = candidate switch
            {
                BackdropKind.Mica => support.Mica,
                BackdropKind.Acrylic => support.Acrylic,
                BackdropKind.Blur => support.Blur,
                _ => false,
            };
            if (supported)
            {
                return (candidate, BackdropStatus.Active);
            }
        }

        // Reached only when none of the candidates in the chosen order is supported.
        return (BackdropKind.None, BackdropStatus.Unsupported);
    }

    /// <summary>Factor by which the font-size tokens are scaled for the chosen text size.</summary>
    public static double FontScale(TextSize size) => size switch
    {
        TextSize.Compact    => 0.92,
        TextSize.Large      => 1.12,
        TextSize.ExtraLarge => 1.25,
        _                   => 1.0
    };

    /// <summary>Motion multiplier for content transitions (entrances, hovers, navigation).</summary>
    public static double AnimationScale(AnimationLevel level) => level switch
    {
        AnimationLevel.None    => 0.0,
        AnimationLevel.Reduced => 0.5,
        _                      => 1.0
    };

    /// <summary>Card inner padding in device-independent pixels for the density.</summary>
    public static (double Horizontal, double Vertical) Density(CardDensity density) => density switch
    {
        CardDensity.Compact     => (14, 8),
        CardDensity.Comfortable => (28, 16),
        _                       => (20, 12)
    };

    /// <summary>
    /// The translucency slider stops here: full transparency hides too much of the window.
    /// </summary>
    private const int MaxWindowTransparency = 90;

    /// <summary>
    /// A fraction passed in above 0.90 or below 0 is held to the same range RequestedFraction
    /// produces.
    /// </summary>
    private static double Clamp(double fraction) => Math.Clamp(fraction, 0.0, MaxWindowTransparency / 100.0);
}
