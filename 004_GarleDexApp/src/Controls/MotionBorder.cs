/*
 * Animates a Progress value between 0 and 1 whenever Active flips, and maps it onto the
 * StartValue..EndValue range as the read-only Value, so bindings can follow a smooth transition.
 * Transition starts from the current, possibly mid-animation, Progress and scales the duration by
 * the distance left. It snaps to the end instead of animating when the control is not loaded, when
 * the "Motion.Enabled" resource is false, or when the duration comes out under a millisecond.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace GarleDex.App.Controls
{
    public class MotionBorder : Border
    {
        public static readonly DependencyProperty ActiveProperty =
            DependencyProperty.Register(nameof(Active), typeof(bool), typeof(MotionBorder),
                new PropertyMetadata(false, OnActiveChanged));

        public static readonly DependencyProperty ProgressProperty =
            DependencyProperty.Register(nameof(Progress), typeof(double), typeof(MotionBorder),
                new PropertyMetadata(0.0, OnRangeChanged));

        public static readonly DependencyProperty StartValueProperty =
            DependencyProperty.Register(nameof(StartValue), typeof(double), typeof(MotionBorder),
                new PropertyMetadata(0.0, OnRangeChanged));

        public static readonly DependencyProperty EndValueProperty =
            DependencyProperty.Register(nameof(EndValue), typeof(double), typeof(MotionBorder),
                new PropertyMetadata(1.0, OnRangeChanged));

        /// <summary>
        /// The key stays private so only OnRangeChanged writes Value; outside code gets just
        /// ValueProperty.
        /// </summary>
        private static readonly DependencyPropertyKey ValueKey =
            DependencyProperty.RegisterReadOnly(nameof(Value), typeof(double), typeof(MotionBorder),
                new PropertyMetadata(0.0));

        public static readonly DependencyProperty ValueProperty = ValueKey.DependencyProperty;

        /// <summary>
        /// Private, and fed from the "Motion.Enabled" resource in the constructor, so one resource
        /// can switch animation off for every instance.
        /// </summary>
        private static readonly DependencyProperty MotionEnabledProperty =
            DependencyProperty.Register("MotionEnabled", typeof(bool), typeof(MotionBorder),
                new PropertyMetadata(true, OnMotionEnabledChanged));

        /// <summary>
        /// Duration of a full 0-to-1 sweep before scaling.
        /// </summary>
        public double Milliseconds { get; set; } = 160;

        public MotionBorder()
        {
            SetResourceReference(MotionEnabledProperty, "Motion.Enabled");
        }

        public bool Active { get => (bool)GetValue(ActiveProperty); set => SetValue(ActiveProperty, value); }
        public double Progress { get => (double)GetValue(ProgressProperty); private set => SetValue(ProgressProperty, value); }
        public double StartValue { get => (double)GetValue(StartValueProperty); set => SetValue(StartValueProperty, value); }
        public double EndValue { get => (double)GetValue(EndValueProperty); set => SetValue(EndValueProperty, value); }
        public double Value => (double)GetValue(ValueProperty);

        /// <summary>
        /// Also fires while an animation drives Progress, so Value tracks each frame. Example:
        /// StartValue 10, EndValue 30, Progress 0.25 gives 15.
        /// </summary>
        private static void OnRangeChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            var border = (MotionBorder)sender;
            border.SetValue(ValueKey, border.StartValue + ((border.EndValue - border.StartValue) * border.Progress));
        }

        private static void OnActiveChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            ((MotionBorder)sender).Transition();
        }

        /// <summary>
        /// Only a change to false acts, snapping any running animation to its end; re-enabling
        /// waits for the next Active change.
        /// </summary>
        private static void OnMotionEnabledChanged(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            if (!(bool)e.NewValue)
            {
                ((MotionBorder)sender).Transition();
            }
        }

        private void Transition()
        {
            var start = Progress;
            var end = Active ? 1.0 : 0.0;
            // Example: 160 ms at scale 1, reversing from Progress 0.5, gives 80 ms; a scale of 0
            // gives 0 and takes the snap branch.
            var milliseconds = Milliseconds * AnimatedContentControl.MotionScale * Math.Abs(end - start);
            if (!IsLoaded || !(bool)GetValue(MotionEnabledProperty) || milliseconds < 1)
            {
                // Null removes any running animation so the local value set next shows at once.
                BeginAnimation(ProgressProperty, null);
                Progress = end;
                return;
            }

            // FillBehavior.Stop releases the property when done, leaving the local value written
            // below as the resting value.
            BeginAnimation(ProgressProperty, new DoubleAnimation(start, end, TimeSpan.FromMilliseconds(milliseconds))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut },
                FillBehavior = FillBehavior.Stop
            });
            Progress = end;
        }
    }
}
