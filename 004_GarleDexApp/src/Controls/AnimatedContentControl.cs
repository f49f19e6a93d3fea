/*
 * Shows each replacement content by fading it in from transparent while it slides up a few pixels;
 * the first content, and any change made while client-area animation is off, appear at once. The
 * control owns one TranslateTransform, set as its RenderTransform, for the vertical offset. Both
 * animations use FillBehavior.Stop, so opacity and offset return to their base values when the run
 * ends.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace GarleDex.App.Controls
{
    /// <summary>
    /// 在内容变化时执行一段很短的淡入 + 上移动画的轻量级容器。
    /// <para>
    /// 动画带安全开关：当系统关闭了客户区动画时 <see cref="MotionScale"/> 为 <c>0</c>，
    /// 不创建任何动画轨迹；仅在旧内容存在时触发，首次呈现不播放动画。
    /// </para>
    /// </summary>
    public sealed class AnimatedContentControl : ContentControl
    {
        /// <summary>
        /// 全局动画缩放系数；默认为 <c>1</c>。
        /// </summary>
        public static double AnimationScale { get; set; } = 1d;

        /// <summary>
        /// The system setting is read on every access, so a change in Windows applies at the next
        /// content change; a result of 0 turns motion off.
        /// </summary>
        internal static double MotionScale => SystemParameters.ClientAreaAnimation ? AnimationScale : 0d;

        private readonly TranslateTransform _translate = new();

        public AnimatedContentControl()
        {
            RenderTransform = _translate;
            Focusable = false;
        }

        protected override void OnContentChanged(object? oldContent, object? newContent)
        {
            base.OnContentChanged(oldContent, newContent);

            // Clearing running animations first stops a quick second change from leaving the
            // earlier fade or slide running.
            BeginAnimation(OpacityProperty, null);
            _translate.BeginAnimation(TranslateTransform.YProperty, null);

            double scale = MotionScale;
            if (scale <= 0d || oldContent is null)
                return;

            // Scale 1 gives a 160 ms run that starts 5 px low; scale 0.5 gives 80 ms starting 2.5
            // px low.
            var duration = TimeSpan.FromMilliseconds(160d * scale);
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };

            BeginAnimation(
                OpacityProperty,
                new DoubleAnimation(0d, 1d, duration)
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.Stop
                });

            _translate.BeginAnimation(
                TranslateTransform.YProperty,
                new DoubleAnimation(5d * scale, 0d, duration)
                {
                    EasingFunction = ease,
                    FillBehavior = FillBehavior.Stop
                });
        }
    }
}
