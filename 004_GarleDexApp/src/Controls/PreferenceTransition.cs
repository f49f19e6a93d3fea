using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;

namespace GarleDex.App.Controls;

/// <summary>
/// Overlays one frame of the outgoing UI onto its own window and lets that frame fade out, so
/// content which cannot be wrapped in an animated shell (<see cref="System.Windows.Controls.Image"/>
/// icons, <see cref="System.Windows.Media.Imaging.DrawingImage"/> …) dissolves instead of popping.
///
/// The live content has already been replaced by the time this runs, so the previous frame is
/// captured into a bitmap first. Hit testing stays off on the overlay.
///
/// The capture and the adorner both attach to the window content's own adorner layer, so the
/// frame dissolves where it was painted. A second write simply captures the frame the first one
/// is mid-way through and fades that out.
/// </summary>
internal sealed class PreferenceTransition : Adorner
{
    private readonly BitmapSource _previous;

    private PreferenceTransition(FrameworkElement target, BitmapSource previous) : base(target)
    {
        _previous = previous;
        // The overlay must never swallow clicks meant for the new content underneath it.
        IsHitTestVisible = false;
        Focusable = false;
    }

    /// <summary>
    /// Begins a dissolve on every visible window. Silently does nothing while motion is
    /// disabled, for high-contrast settings, on background threads and when a window's content
    /// is not loaded or has no size yet.
    /// </summary>
    internal static void Begin(double milliseconds)
    {
        // Touching windows and rendering from another thread would throw, so those calls are
        // skipped.
        if (Application.Current is not { } application || !application.Dispatcher.CheckAccess())
        {
            return;
        }

        var scale = AnimatedContentControl.MotionScale;

        foreach (Window window in application.Windows)
        {
            if (!window.IsVisible || window.WindowState == WindowState.Minimized
                || window.Content is not FrameworkElement { IsLoaded: true } target)
            {
                continue;
            }

            var layer = AdornerLayer.GetAdornerLayer(target);
            if (layer is null)
            {
                continue;
            }

            // Only one overlay per window; a running fade is removed and folded into the new
            // capture below.
            var stale = layer.GetAdorners(target)?.OfType<PreferenceTransition>().FirstOrDefault();
            if (stale is not null)
            {
                layer.Remove(stale);
            }

            // The stale overlay is removed before these checks, so disabling motion also cancels a
            // fade already running.
            if (scale <= 0
                || SystemParameters.HighContrast
                || target.ActualWidth < 1
                || target.ActualHeight < 1)
            {
                continue;
            }

            var bounds = new Rect(target.RenderSize);
            var dpi = VisualTreeHelper.GetDpi(target);
            // Caps the capture near 2.1 million pixels: a 1000x1000 window at 2x DPI gets factor
            // min(2, 1.449) instead of 4 million pixels.
            var factor = Math.Min(dpi.DpiScaleX, Math.Sqrt(2_100_000d / (bounds.Width * bounds.Height)));

            var bitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(bounds.Width * factor),
                (int)Math.Ceiling(bounds.Height * factor),
                96 * factor,
                96 * factor,
                PixelFormats.Pbgra32);

            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                // The window background is painted first because the content may be transparent,
                // and the bitmap would otherwise let the new frame show through.
                context.DrawRectangle(window.Background, null, bounds);
                context.DrawRectangle(new VisualBrush(target)
                {
                    ViewboxUnits = BrushMappingMode.Absolute,
                    Viewbox = bounds,
                }, null, bounds);

                // A second write during a fade captures the frame that is currently on screen.
                if (stale is not null)
                {
                    // Drawing the old bitmap at its current opacity reproduces exactly what was on
                    // screen mid-fade.
                    context.PushOpacity(stale.Opacity);
                    context.DrawImage(stale._previous, bounds);
                    context.Pop();
                }
            }

            bitmap.Render(visual);
            // Freezing lets the same bitmap be reused as the stale capture by a later transition.
            bitmap.Freeze();

            var overlay = new PreferenceTransition(target, bitmap);
            layer.Add(overlay);

            var fade = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(milliseconds * scale))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
            };

            // The handler removes only this overlay; if a later write already removed it, nothing
            // else is affected.
            fade.Completed += (_, _) => layer.Remove(overlay);
            overlay.BeginAnimation(OpacityProperty, fade);
        }
    }

    protected override void OnRender(DrawingContext context)
        => context.DrawImage(_previous, new Rect(AdornedElement.RenderSize));
}
