namespace GarleDex.App.Controls;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

/// <summary>
/// Quiet WPF border that fills in softly when its <see cref="Active"/> is set. Click targets should
/// expose this as an opacity-driven state instead of ad-hoc mouse-over event handlers, so themes can
/// own the visual treatment while motion remains controlled and consistent.
/// </summary>
public sealed class HoverFill : Border
{
    public static readonly DependencyProperty ActiveProperty =
    DependencyProperty.Register(
        nameof(Active),
        typeof(bool),
        typeof(HoverFill),
        new PropertyMetadata(false, OnActiveChanged));

    /// <summary>
    /// Starts fully transparent.
    /// </summary>
    public HoverFill()
    {
        // Let pointer events pass through so the host's hover handlers can fire.
        IsHitTestVisible = false;
        Opacity = 0.0;
    }

    public bool Active
    {
        get => (bool)GetValue(ActiveProperty);
        set => SetValue(ActiveProperty, value);
    }

    private static void OnActiveChanged(DependencyObject sender, DependencyPropertyChangedEventArgs args)
    {
        var fill = (HoverFill)sender;
        var start = fill.Opacity;
        var target = (bool)args.NewValue ? 1.0 : 0.0;

        // The end state is written as a local value first, so it holds when motion is
        // disabled and after the animation stops.
        var motionMs = AnimatedContentControl.MotionScale * (target > start ? 120 : 90);

        // Removing any running animation first makes Opacity read back the local value just
        // written, not the animated one.
        fill.BeginAnimation(OpacityProperty, null);
        fill.Opacity = target;

        // A unloaded element, a zero MotionScale or no change just keeps the snapped value.
        if (motionMs <= 0 || !fill.IsLoaded || start == target)
        {
            return;
        }

        // With FillBehavior.Stop, once the animation ends the local value written above takes over
        // again. Fading in takes 120 ms and fading out 90 ms, each scaled by MotionScale.
        fill.BeginAnimation(OpacityProperty, new DoubleAnimation(
            start,
            target,
            TimeSpan.FromMilliseconds(motionMs))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
            FillBehavior = FillBehavior.Stop,
        });
    }
}
