/*
 * Lets the user pick a palette color through hex text, a saturation/value surface and a hue
 * slider, kept in step. ColorAt turns _saturation, _value and Hue.Value into a color, and
 * OnHexChanged performs the inverse. The _syncing flag stops updates from one path re-entering the
 * other. Apply returns with the result in SelectedHex.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using GarleDex.App.Services;
using GarleDex.Core.Configuration;
using GarleDex.Infrastructure.Windows;

namespace GarleDex.App.Views;

/// <summary>Native palette for exact brand-color values.</summary>
public partial class ThemeColorDialog : Window
{
    /// <summary>
    /// Starts true so change events raised while InitializeComponent builds the controls are
    /// ignored.
    /// </summary>
    private bool _syncing = true;
    private double _saturation;
    private double _value;

    public ThemeColorDialog(string initialHex)
    {
        InitializeComponent();
        _syncing = false;
        // The assignment drives OnHexChanged, which fills in the hue, saturation, value and
        // preview.
        Hex.Text = ColorText.IsPaletteColor(initialHex) ? initialHex : "#7042AC";
    }

    public string SelectedHex { get; private set; } = "#7042AC";

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window handle exists only from this point on. A background luminance below 0.5
        // requests a dark title bar.
        DwmInterop.TrySetImmersiveDarkMode(
            new WindowInteropHelper(this).Handle,
            ColorMath.RelativeLuminance((Color)FindResource("Color.WindowBackground")) < 0.5);
    }

    private Color ColorAt(double saturation, double value)
    {
        var max = (int)Math.Round(value * 255);
        var min = (int)Math.Round(value * (1 - saturation) * 255);
        var chroma = max - min;
        // Blue is the maximum channel, green the minimum, and red sits hueOffset above green,
        // clamped between chroma/6 rounded up and chroma. At saturation and value 1, Hue 270 gives
        // #8000FF, and Hue 240 is raised to red 43.
        var hueOffset = (int)Math.Round(chroma * (Hue.Value - 240) / 60);
        var lower = (chroma + 5) / 6;
        return Color.FromRgb((byte)(min + Math.Clamp(hueOffset, lower, chroma)), (byte)min, (byte)max);
    }

    private void OnHexChanged(object sender, TextChangedEventArgs e)
    {
        if (_syncing)
            return;

        var value = ColorText.NormalizeRgb(Hex.Text);
        var valid = ColorText.IsPaletteColor(value);
        Apply.IsEnabled = valid;
        HexError.Visibility = valid ? Visibility.Hidden : Visibility.Visible;
        if (!valid)
            return;

        var color = (Color)ColorConverter.ConvertFromString(value)!;
        _syncing = true;
        try
        {
            // Inverse of ColorAt. For #7042AC: chroma 106, hue about 266, value about 0.67,
            // saturation about 0.62. A gray keeps the current hue.
            var chroma = color.B - color.G;
            if (chroma > 0)
                Hue.Value = 240 + (60 * (color.R - color.G) / (double)chroma);
            _value = color.B / 255d;
            _saturation = color.B == 0 ? 0 : chroma / (double)color.B;
            // The parsed color is rendered directly, so the typed hex is kept without the rounding
            // in ColorAt.
            RenderColor(color);
        }
        finally { _syncing = false; }
    }

    private void UpdateFromPalette()
    {
        if (_syncing)
            return;

        _syncing = true;
        try
        {
            RenderColor(ColorAt(_saturation, _value));
            // OnHexChanged returns early here because _syncing is set, so the rounded hex cannot
            // move the marker.
            Hex.Text = SelectedHex;
            HexError.Visibility = Visibility.Hidden;
            Apply.IsEnabled = true;
        }
        finally { _syncing = false; }
    }

    private void RenderColor(Color color)
    {
        SelectedHex = $"#{color.R:X2}{color.G:X2}{color.B:X2}";
        Preview.Background = new SolidColorBrush(color);
        HueBase.Background = new SolidColorBrush(ColorAt(1.0, 1.0));
        PositionMarker();
    }

    private void PositionMarker()
    {
        // Saturation maps to x and value to an inverted y, offset by half the marker so its center
        // sits on the point.
        Canvas.SetLeft(Marker, _saturation * PaletteSurface.ActualWidth - (Marker.Width / 2));
        Canvas.SetTop(Marker, (1 - _value) * PaletteSurface.ActualHeight - (Marker.Height / 2));
    }

    private void SelectPoint(Point point)
    {
        _saturation = Math.Clamp(point.X / PaletteSurface.ActualWidth, 0, 1);
        _value = 1 - Math.Clamp(point.Y / PaletteSurface.ActualHeight, 0, 1);
        UpdateFromPalette();
    }

    private void OnPointDown(object sender, MouseButtonEventArgs e)
    {
        PaletteSurface.Focus();
        // Capture keeps a drag tracked past the surface edges, where SelectPoint clamps the
        // position.
        PaletteSurface.CaptureMouse();
        SelectPoint(e.GetPosition(PaletteSurface));
        e.Handled = true;
    }

    private void OnPointMove(object sender, MouseEventArgs e)
    {
        if (PaletteSurface.IsMouseCaptured && e.LeftButton == MouseButtonState.Pressed)
            SelectPoint(e.GetPosition(PaletteSurface));
    }

    private void OnPointUp(object sender, MouseButtonEventArgs e)
    {
        if (!PaletteSurface.IsMouseCaptured)
            return;
        SelectPoint(e.GetPosition(PaletteSurface));
        PaletteSurface.ReleaseMouseCapture();
        e.Handled = true;
    }

    private void OnPointKey(object sender, KeyEventArgs e)
    {
        var step = Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 0.10 : 0.01;
        switch (e.Key)
        {
            case Key.Left: _saturation = Math.Max(0, _saturation - step); break;
            case Key.Right: _saturation = Math.Min(1, _saturation + step); break;
            case Key.Up: _value = Math.Min(1, _value + step); break;
            case Key.Down: _value = Math.Max(0, _value - step); break;
            // Other keys leave the palette unchanged and the event unhandled.
            default: return;
        }
        UpdateFromPalette();
        e.Handled = true;
    }

    private void OnHueChanged(object sender, RoutedPropertyChangedEventArgs<double> e) =>
        UpdateFromPalette();

    private void OnSurfaceResized(object sender, SizeChangedEventArgs e) => PositionMarker();

    private void OnApply(object sender, RoutedEventArgs e) => DialogResult = true;
}
