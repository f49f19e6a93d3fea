using System.IO;
using System.Security;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using GarleDex.App.Controls;
using GarleDex.Core.Configuration;

namespace GarleDex.App.Services;

/// <summary>
/// Switches the application between the bundled dark and light token dictionaries and
/// recolours the accent, entirely through the resource indexer so that every existing
/// <c>{StaticResource …}</c> binding in the XAML picks the change up without needing to
/// be enumerated anywhere.
/// </summary>
/// <remarks>
/// The two palettes define exactly the same keys, so a swap is lossless in both directions.
/// The accent keys are not in the palette — they are derived from the chosen colour so the
/// active-row, spinner and switch-on tint all agree.
/// </remarks>
public sealed class ThemeService : IThemeService, IDisposable
{
    private static readonly Uri DarkUri = new("pack://application:,,,/GarleDex;component/Themes/Dark.xaml");
    private static readonly Uri LightUri = new("pack://application:,,,/GarleDex;component/Themes/Light.xaml");

    private static readonly string[] AccentKeys =
    {
        "Brush.Accent",
        "Brush.AccentHover",
        "Brush.AccentPressed",
        "Brush.AccentSubtle",
        "Brush.AccentText",
        "Brush.OnAccent",
    };

    private readonly ILogger<ThemeService> _logger;
    private readonly Dictionary<string, Color> _accentColors = new();

    private AppTheme _requested;
    private AppTheme _customBase;
    /// <summary>
    /// This is the fallback for any accent text that IsPaletteColor rejects. ComputeAccent
    /// recognises exactly this colour.
    /// </summary>
    private string _accent = "#7042AC";
    /// <summary>
    /// Holds "accent|theme" for the last ramp written, for example "#7042AC|Dark". It is null until
    /// the first apply, so that apply always runs.
    /// </summary>
    private string? _appliedAccent;
    private bool _systemHooked;

    public ThemeService(ILogger<ThemeService> logger) => _logger = logger;

    public AppTheme EffectiveTheme { get; private set; }
    public ResourceDictionary? Palette { get; private set; }
    public event EventHandler? ThemeChanged;

    public void Apply(AppTheme theme, AppTheme customBase, string accentHex)
    {
        _requested = theme;
        // Any value other than Light, including System or Custom, is stored as Dark.
        _customBase = customBase == AppTheme.Light ? AppTheme.Light : AppTheme.Dark;
        _accent = ColorText.IsPaletteColor(accentHex)
            ? accentHex
            : "#7042AC";
        // The hook is settled before the palette is resolved. Leaving System stops listening
        // before this apply runs.
        UpdateSystemHook();
        ApplyCore(force: false);
    }

    /// <summary>
    /// What Windows currently wants, read from the per-user personalize key. Windows
    /// 10/11 store "apps use light theme" as a 0/1 DWORD. Any failure — missing key,
    /// no registry access, a malformed value — collapses to <see cref="AppTheme.Dark"/>:
    /// the app ships dark-first and a dark UI on an unknown system is the safe default.
    /// </summary>
    public static AppTheme ReadWindowsAppTheme()
    {
        // Only security, access and IO failures are caught here; any other exception reaches the
        // caller.
        try
        {
            using var key = Registry.CurrentUser.OpenSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize");
            // `is 1` matches only a boxed int equal to 1. A missing key, a missing value or a
            // non-int value all read as Dark.
            return key?.GetValue("AppsUseLightTheme") is 1 ? AppTheme.Light : AppTheme.Dark;
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException or IOException)
        {
            return AppTheme.Dark;
        }
    }

    /// <summary>
    /// Collapses the three-way preference to the one palette that should actually be
    /// drawn. Explicit light and dark win outright; <see cref="AppTheme.System"/> defers
    /// to <paramref name="windowsTheme"/>, which is only consulted in that case.
    /// </summary>
    public static AppTheme ResolveEffective(AppTheme requested, AppTheme customBase, Func<AppTheme> windowsTheme) =>
        requested switch
        {
            AppTheme.System => windowsTheme(),
            AppTheme.Custom => customBase == AppTheme.Light ? AppTheme.Light : AppTheme.Dark,
            AppTheme.Light => AppTheme.Light,
            _ => AppTheme.Dark,
        };

    private void ApplyCore(bool force)
    {
        var app = Application.Current;
        if (app is null)
        {
            return;  // headless or designer — the bundled dark defaults stand
        }

        var effective = ResolveEffective(_requested, _customBase, ReadWindowsAppTheme);
        // Because Palette starts out null, the first call always loads a palette, even though
        // EffectiveTheme already defaults to Dark.
        bool paletteChanged = Palette is null || effective != EffectiveTheme;

        if (paletteChanged)
        {
            var replacement = new ResourceDictionary { Source = effective == AppTheme.Light ? LightUri : DarkUri };

            // Only fade when there was a palette before — the first apply is just the
            // window constructing, and a flash on launch would be wrong.
            if (Palette is not null)
            {
                PreferenceTransition.Begin(260);
            }

            var dicts = app.Resources.MergedDictionaries;
            // If Palette is no longer in the merged list, the replacement is inserted at index 0
            // instead.
            int existing = Palette is null ? -1 : dicts.IndexOf(Palette);
            if (existing >= 0)
            {
                dicts[existing] = replacement;   // swap in place — keeps later entries authoritative
            }
            else
            {
                dicts.Insert(0, replacement);    // nothing merged yet: this becomes the base
            }

            Palette = replacement;
            EffectiveTheme = effective;
        }

        // The accent recolours independently of which palette is up, so neither a
        // palette swap nor a hook firing with an unchanged effective theme needs to
        // repeat it. Skipping when nothing changed is what stops a stray UserPreference
        // broadcast from spamming the log and the ThemeChanged subscribers.
        string key = _accent + "|" + effective;
        if (!paletteChanged && !force && key == _appliedAccent)
        {
            return;
        }

        ApplyAccent(app.Resources, _accent, effective);
        _appliedAccent = key;

        _logger.LogInformation("Theme applied: requested={Requested} effective={Effective} accent={Accent}", _requested, effective, _accent);
        ThemeChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Recolours via <b>indexer assignment</b>, never <c>Remove</c>/<c>Insert</c>.
    /// <see cref="ResourceDictionary.Remove"/> on a dictionary that is not already
    /// in the tree throws <see cref="InvalidOperationException"/> ("this dictionary
    /// has not been added to the tree as a resource"), and a swap that races an
    /// earlier one can find its predecessor already gone. Assigning the indexer
    /// never throws: it replaces a merged dictionary's value in place, and falls
    /// back to this dictionary's own entry even when the key is absent or the
    /// dictionary is disconnected.
    /// </summary>
    private void ApplyAccent(ResourceDictionary target, string hex, AppTheme effective)
    {
        // _accent only ever holds text that IsPaletteColor accepted, or the default.
        var colors = ComputeAccent(
            (Color)ColorConverter.ConvertFromString(hex),
            effective);

        // The ramp is positional: entry i is written to AccentKeys[i], so the two arrays must stay
        // in step.
        for (int i = 0; i < AccentKeys.Length; i++)
        {
            string key = AccentKeys[i];

            // Frozen brushes, matching the palette's own immutable discipline — an accent
            // brush is the same object app-wide and is never mutated in place.
            if (_accentColors.TryGetValue(key, out Color prior)
                && prior == colors[i]
                && target.Contains(key))
            {
                continue;
            }

            var brush = new SolidColorBrush(colors[i]);
            brush.Freeze();
            _accentColors[key] = colors[i];
            target[key] = brush;   // indexer assignment is the operation that renders immediately
        }

        // Color.Accent holds the base Color itself rather than a brush and is kept equal to ramp
        // entry 0. It is written only when it differs.
        if (!target.Contains("Color.Accent") || (Color)target["Color.Accent"] != colors[0])
        {
            target["Color.Accent"] = colors[0];
        }
    }

    /// <summary>
    /// Produces the accent ramp. The user's colour is kept exactly as chosen unless it would
    /// be unreadable as text on the background in this theme, in which case it is darkened
    /// (or lightened) along the way — a readability nudge, not a hue change.
    /// </summary>
    internal static Color[] ComputeAccent(Color accent, AppTheme effective)
    {
        bool dark = effective == AppTheme.Dark;
        Color background = dark ? Color.FromRgb(0x20, 0x1F, 0x22) : Colors.White;

        // The default purple is too dark to read as accent text on the dark surface,
        // so in the dark theme it is replaced by a lighter purple of the same family.
        if (dark && accent == Color.FromRgb(0x70, 0x42, 0xAC))
        {
            accent = Color.FromRgb(0xB9, 0x96, 0xEF);
        }

        // Below 3:1 against the background, the colour moves halfway toward white (dark) or black
        // (light). This is a single step and is not re-checked.
        if (ColorMath.ContrastRatio(accent, background) < 3.0)
        {
            // Mixing at 0.5 moves each channel halfway. For example, a channel of 64 mixed toward
            // white gives 64 + 191 × 0.5 = 159.5, which rounds to 160.
            accent = ColorMath.Mix(accent, dark ? Colors.White : Colors.Black, 0.5);
        }

        // Hover/pressed need to read as a *change* on a button surface.
        Color hover = dark ? ColorMath.Mix(accent, Colors.White, 0.15) : ColorMath.Mix(accent, Colors.Black, 0.10);
        Color pressed = dark ? ColorMath.Mix(accent, Colors.Black, 0.15) : ColorMath.Mix(accent, Colors.Black, 0.20);

        Color accentText = dark ? ColorMath.Mix(accent, Colors.White, 0.35) : ColorMath.Mix(accent, Colors.Black, 0.20);
        // The active-row tint needs to read over both the surface and the hover wash.
        // Alpha 48 is about 19% opacity in dark and 31 about 12% in light. The RGB comes from the
        // already adjusted accent.
        Color subtle = Color.FromArgb(dark ? (byte)48 : (byte)31, accent.R, accent.G, accent.B);

        // Text drawn ON the accent, for the handful of places it is used as a fill: whichever
        // of black or white contrasts more with the accent.
        Color onAccent = ColorMath.ContrastRatio(accent, Colors.Black) >= ColorMath.ContrastRatio(accent, Colors.White)
            ? Colors.Black
            : Colors.White;

        // The order is fixed by ApplyAccent, which indexes this array alongside AccentKeys.
        return new[] { accent, hover, pressed, subtle, accentText, onAccent };
    }

    /// <summary>
    /// Re-reads Windows on a personalisation change and re-applies only if the result
    /// differs from the palette currently drawn. Windows broadcasts
    /// <c>UserPreferenceChanged</c> for far more than the theme, so only the
    /// <see cref="UserPreferenceCategory.General"/> category is considered, and only
    /// while following <see cref="AppTheme.System"/>.
    ///
    /// The event can arrive off the UI thread, and everything downstream touches
    /// dependency objects and raises <see cref="ThemeChanged"/>, so the body is
    /// marshalled to the application's dispatcher.
    /// </summary>
    private void OnUserPreferenceChanged(object sender, UserPreferenceChangedEventArgs e)
    {
        // Colour and theme changes arrive as General. Other categories are ignored before any work
        // is queued.
        if (e.Category != UserPreferenceCategory.General)
        {
            return;
        }

        // With no Application, for example during shutdown, the change is dropped.
        Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
        {
            // This is re-checked when the dispatcher runs it, so a switch away from System in the
            // meantime is respected.
            if (_requested == AppTheme.System && ReadWindowsAppTheme() != EffectiveTheme)
            {
                ApplyCore(force: true);
            }
        }));
    }

    private void UpdateSystemHook()
    {
        bool wanted = _requested == AppTheme.System;

        // SystemEvents is static, so a handler left attached keeps this service reachable for the
        // life of the process. The flag ensures the handler is attached at most once.
        if (wanted && !_systemHooked)
        {
            SystemEvents.UserPreferenceChanged += OnUserPreferenceChanged;
            _systemHooked = true;
        }
        else if (!wanted && _systemHooked)
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _systemHooked = false;
        }
    }

    public void Dispose()
    {
        if (_systemHooked)
        {
            SystemEvents.UserPreferenceChanged -= OnUserPreferenceChanged;
            _systemHooked = false;
        }
    }
}

/// <summary>
/// Colour arithmetic. Kept free-standing and pure so the contrast and mixing behaviour
/// can be exercised without a WPF dispatcher.
/// </summary>
public static class ColorMath
{
    /// <summary>Linear interpolation between two colours, in gamma space — what "brighten" and "darken" mean.</summary>
    public static Color Mix(Color a, Color b, double amount) =>
        Color.FromArgb(
            a.A,
            (byte)Math.Round(a.R + ((b.R - a.R) * amount)),
            (byte)Math.Round(a.G + ((b.G - a.G) * amount)),
            (byte)Math.Round(a.B + ((b.B - a.B) * amount)));

    /// <summary>
    /// Alpha is clamped to 0..1 first: 1.2 gives 255, -0.5 gives 0, and 0.5 gives 128 because 127.5
    /// rounds to even.
    /// </summary>
    public static Color WithAlpha(Color c, double alpha) =>
        Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), c.R, c.G, c.B);

    /// <summary>WCAG relative luminance.</summary>
    public static double RelativeLuminance(Color c)
    {
        static double Channel(byte v)
        {
            double s = v / 255.0;
            // This is the sRGB linearisation. Values at or below the threshold use the linear
            // segment, and values above it use the power curve.
            return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4);
        }

        return (0.2126 * Channel(c.R)) + (0.7152 * Channel(c.G)) + (0.0722 * Channel(c.B));
    }

    /// <summary>WCAG contrast ratio, 1 (identical) to 21 (black on white).</summary>
    public static double ContrastRatio(Color a, Color b)
    {
        double la = RelativeLuminance(a);
        double lb = RelativeLuminance(b);
        // Adding 0.05 to both terms keeps the division finite for black. Black against white gives
        // 1.05 / 0.05 = 21. Max and Min make the argument order irrelevant.
        return (Math.Max(la, lb) + 0.05) / (Math.Min(la, lb) + 0.05);
    }
}
