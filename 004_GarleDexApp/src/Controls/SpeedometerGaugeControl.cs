/*
 * Draws an animated speedometer dial in WPF: a 240-degree track, tick marks, a lit arc up to the
 * needle, a needle with a hub, and scale and value text. An external frame loop must call
 * StepFrame repeatedly. Each call eases the private _displayedNormalized toward the fraction
 * computed from Value, Minimum and Maximum, or runs an ignition sweep, and then requests a
 * repaint. OnRender reads that shared animation state, adds idle jitter except during a sweep, and
 * passes one clamped fraction to every draw helper. The IsActive and Value change callbacks start
 * sweeps and set a short pulse that StepFrame decays.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace GarleDex.App.Controls
{
    /// <summary>
    /// Custom speedometer-style gauge drawn with WPF DrawingContext geometry.
    /// Layout: 240-degree arc, gradient needle, center hub, plus "0" and MaxScale
    /// labels anchored to the arc's far corners. The needle follows Value/Minimum/Maximum
    /// and sweeps when the gauge becomes active.
    /// </summary>
    public sealed class SpeedometerGaugeControl : FrameworkElement
    {
        /// <summary>
        /// Angles are in degrees and increase clockwise on screen because WPF's y axis points down,
        /// so 150 is lower-left and 150 + 240 = 390 (that is, 30) is lower-right.
        /// </summary>
        private const double StartAngleDeg = 150.0;
        private const double SweepAngleDeg = 240.0;
        /// <summary>
        /// Twenty intervals give 21 ticks spaced 0.05 apart in normalized terms.
        /// </summary>
        private const int TickIntervals = 20;

        /// <summary>
        /// Needle position as a fraction of the sweep, as StepFrame last computed it. OnRender
        /// reads it but never writes it.
        /// </summary>
        private double _displayedNormalized;
        /// <summary>
        /// Accumulated seconds of animation, used by the jitter call and by the shimmer phase. It
        /// only advances while StepFrame is not on its idle early-return path.
        /// </summary>
        private double _animTime;
        /// <summary>
        /// Extra motion amount set to 0.024 when Value changes while active. StepFrame removes 0.08
        /// per second, so it reaches zero after about 0.3 s.
        /// </summary>
        private double _pulseBoost;

        /// <summary>
        /// Sweep state: the flag, the seconds since the sweep started, and the needle fraction it
        /// started from. All three are passed to GaugeMath.ComputeIgnitionSweepValue.
        /// </summary>
        private bool _isSweeping;
        private double _sweepElapsed;
        private double _sweepStartNormalized;

        private static readonly Typeface DisplayTypeface = new(
            new FontFamily("Segoe UI Variable Display, Segoe UI"),
            FontStyles.Normal,
            FontWeights.SemiBold,
            FontStretches.Normal);

        private static readonly Typeface LabelTypeface = new(
            new FontFamily("Segoe UI Variable Text, Segoe UI"),
            FontStyles.Normal,
            FontWeights.Medium,
            FontStretches.Normal);

        /// <summary>
        /// Setting Value only schedules a repaint. The needle moves toward the new target on later
        /// StepFrame calls, not at once.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(double), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender, OnValueChanged));

        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register(nameof(Minimum), typeof(double), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty ValueTextProperty =
            DependencyProperty.Register(nameof(ValueText), typeof(string), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata("—", FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty MaxScaleLabelProperty =
            DependencyProperty.Register(nameof(MaxScaleLabel), typeof(string), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata("100", FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty AccentBrushProperty =
            DependencyProperty.Register(nameof(AccentBrush), typeof(Brush), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(Brushes.MediumPurple, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TrackBrushProperty =
            DependencyProperty.Register(nameof(TrackBrush), typeof(Brush), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty TextBrushProperty =
            DependencyProperty.Register(nameof(TextBrush), typeof(Brush), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty SecondaryTextBrushProperty =
            DependencyProperty.Register(nameof(SecondaryTextBrush), typeof(Brush), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty DangerBrushProperty =
            DependencyProperty.Register(nameof(DangerBrush), typeof(Brush), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(Brushes.Plum, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty FaceBrushProperty =
            DependencyProperty.Register(nameof(FaceBrush), typeof(Brush), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty BorderBrushProperty =
            DependencyProperty.Register(nameof(BorderBrush), typeof(Brush), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Switching from false to true on a loaded control starts an ignition sweep. Switching to
        /// false cancels any running sweep.
        /// </summary>
        public static readonly DependencyProperty IsActiveProperty =
            DependencyProperty.Register(nameof(IsActive), typeof(bool), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender, OnIsActiveChanged));

        public static readonly DependencyProperty ShowRedlineZoneProperty =
            DependencyProperty.Register(nameof(ShowRedlineZone), typeof(bool), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

        /// <summary>
        /// Has no AffectsRender flag. It shifts the jitter and shimmer phases, which only show on
        /// repaints driven by StepFrame.
        /// </summary>
        public static readonly DependencyProperty PhaseOffsetProperty =
            DependencyProperty.Register(nameof(PhaseOffset), typeof(double), typeof(SpeedometerGaugeControl),
                new FrameworkPropertyMetadata(0.0));

        /// <summary>
        /// The gauge is display-only: hit testing is off, so mouse input passes through to whatever
        /// lies beneath.
        /// </summary>
        public SpeedometerGaugeControl()
        {
            IsHitTestVisible = false;
            SnapsToDevicePixels = false;
            MinHeight = 142;
        }

        public double Value
        {
            get => (double)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        public double Minimum
        {
            get => (double)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public double Maximum
        {
            get => (double)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public string ValueText
        {
            get => (string)GetValue(ValueTextProperty);
            set => SetValue(ValueTextProperty, value);
        }

        public string MaxScaleLabel
        {
            get => (string)GetValue(MaxScaleLabelProperty);
            set => SetValue(MaxScaleLabelProperty, value);
        }

        public Brush AccentBrush
        {
            get => (Brush)GetValue(AccentBrushProperty);
            set => SetValue(AccentBrushProperty, value);
        }

        public Brush TrackBrush
        {
            get => (Brush)GetValue(TrackBrushProperty);
            set => SetValue(TrackBrushProperty, value);
        }

        public Brush TextBrush
        {
            get => (Brush)GetValue(TextBrushProperty);
            set => SetValue(TextBrushProperty, value);
        }

        public Brush SecondaryTextBrush
        {
            get => (Brush)GetValue(SecondaryTextBrushProperty);
            set => SetValue(SecondaryTextBrushProperty, value);
        }

        public Brush DangerBrush
        {
            get => (Brush)GetValue(DangerBrushProperty);
            set => SetValue(DangerBrushProperty, value);
        }

        public Brush FaceBrush
        {
            get => (Brush)GetValue(FaceBrushProperty);
            set => SetValue(FaceBrushProperty, value);
        }

        public Brush BorderBrush
        {
            get => (Brush)GetValue(BorderBrushProperty);
            set => SetValue(BorderBrushProperty, value);
        }

        public bool IsActive
        {
            get => (bool)GetValue(IsActiveProperty);
            set => SetValue(IsActiveProperty, value);
        }

        public bool ShowRedlineZone
        {
            get => (bool)GetValue(ShowRedlineZoneProperty);
            set => SetValue(ShowRedlineZoneProperty, value);
        }

        public double PhaseOffset
        {
            get => (double)GetValue(PhaseOffsetProperty);
            set => SetValue(PhaseOffsetProperty, value);
        }

        /// <summary>
        /// Restarts the sweep from wherever the needle is now drawn, so the needle does not jump
        /// first. It also clears any pending pulse.
        /// </summary>
        public void TriggerIgnitionSweep()
        {
            // Ignores a repeat call during the first 0.05 s of a running sweep, so two triggers in
            // quick succession do not restart it twice.
            if (_isSweeping && _sweepElapsed < 0.05)
                return;

            _isSweeping = true;
            _sweepElapsed = 0.0;
            _sweepStartNormalized = _displayedNormalized;
            _pulseBoost = 0.0;
            InvalidateVisual();
        }

        /// <summary>
        /// Advances the animation by dtSeconds. It is meant to be called once per frame and is the
        /// only place that moves _displayedNormalized.
        /// </summary>
        public void StepFrame(double dtSeconds)
        {
            var target = GaugeMath.ComputeNormalized(Value, Minimum, Maximum);

            // With motion scaled to zero, the needle snaps to the target and the sweep and pulse
            // are dropped. It repaints only if something visibly changed.
            if (AnimatedContentControl.MotionScale == 0.0)
            {
                var dirty = _isSweeping || _displayedNormalized != target || _pulseBoost > 0.0;
                _isSweeping = false;
                _pulseBoost = 0.0;
                _displayedNormalized = target;
                if (dirty)
                    InvalidateVisual();
                return;
            }

            // Idle shortcut: when inactive with nothing animating and the needle within 0.0005 of
            // the target, it snaps the needle and stops repainting. _animTime is frozen here, so
            // jitter and shimmer pause.
            if (!IsActive && !_isSweeping && _pulseBoost <= 0.0 && Math.Abs(_displayedNormalized - target) < 0.0005)
            {
                if (_displayedNormalized != target)
                {
                    _displayedNormalized = target;
                    InvalidateVisual();
                }
                return;
            }

            _animTime += dtSeconds;
            // Linear decay clamped at zero. For example, 0.024 minus 0.08 × 0.016 leaves 0.02272
            // after one 16 ms frame.
            if (_pulseBoost > 0.0)
                _pulseBoost = Math.Max(0.0, _pulseBoost - dtSeconds * 0.08);

            if (_isSweeping)
            {
                _sweepElapsed += dtSeconds;
                // The sweep heads for the live target, so Value changes during a sweep affect
                // where it ends. Normal easing resumes only after the helper reports completion.
                var (sweptValue, completed) = GaugeMath.ComputeIgnitionSweepValue(_sweepElapsed, _sweepStartNormalized, target);
                _displayedNormalized = sweptValue;
                if (completed)
                    _isSweeping = false;
            }
            else
            {
                // Outside a sweep the needle eases toward the target, with 8.0 passed as the rate
                // argument.
                _displayedNormalized = GaugeMath.StepNeedle(_displayedNormalized, target, dtSeconds, 8.0);
            }

            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var w = ActualWidth;
            var h = ActualHeight;
            // Below 60 by 60 DIPs nothing is drawn at all, not even the text.
            if (w < 60 || h < 60) return;

            // Radius fits both the width minus 16 and the height minus 20 (divided by 1.7),
            // limited to 34–74. Example: 200×150 gives min(92, 76.5) = 76.5, which clamps to 74.
            // Thickness is then 74 × 0.125 = 9.25, which clamps to 9.
            var radius = Math.Clamp(Math.Min((w - 16) / 2.0, (h - 20) / 1.7), 34, 74);
            var cx = w / 2.0;
            // The centre sits slightly below mid-height, but never closer to the top than radius +
            // 8, so the top of the arc stays inside the control.
            var cy = Math.Max(radius + 8, h * 0.54);
            var thickness = Math.Clamp(radius * 0.125, 5.0, 9.0);

            // Colours are read only from SolidColorBrush values. A null or gradient brush falls
            // back to the fixed colour given here.
            var accent = ExtractColor(AccentBrush, Color.FromRgb(0xB9, 0x96, 0xEF));
            var track = ExtractColor(TrackBrush, Color.FromRgb(0x2F, 0x2F, 0x2F));
            var danger = ExtractColor(DangerBrush, Color.FromRgb(0xE8, 0xC6, 0xFA));
            var face = ExtractColor(FaceBrush, Color.FromRgb(0x1B, 0x1B, 0x1B));
            var border = ExtractColor(BorderBrush, Color.FromRgb(0x38, 0x38, 0x38));
            var sec = ExtractColor(SecondaryTextBrush, Color.FromRgb(0x8F, 0x8F, 0x8F));

            // Jitter is skipped during a sweep, so the sweep path is drawn exactly. In every case
            // the fraction is clamped to 0–1 before any drawing uses it.
            var visualNormalized = _isSweeping
                ? Math.Clamp(_displayedNormalized, 0, 1)
                : Math.Clamp(_displayedNormalized + GaugeMath.ComputeLiveIdleJitter(_animTime, _displayedNormalized, IsActive, PhaseOffset, _pulseBoost), 0, 1);

            // Order sets layering: face, track, ticks, lit arc, needle and hub, then text on top.
            DrawDialFace(drawingContext, cx, cy, radius, face, border, accent);
            DrawTrackAndRedline(drawingContext, cx, cy, radius, thickness, track, danger);
            DrawTickMarks(drawingContext, cx, cy, radius, thickness, visualNormalized, accent, danger, sec);
            DrawActiveArc(drawingContext, cx, cy, radius, thickness, visualNormalized, accent);
            DrawNeedleAndHub(drawingContext, cx, cy, radius, visualNormalized, accent, border, face);
            DrawScaleAndValueText(drawingContext, w, h, cx, cy, radius);
        }

        private void DrawDialFace(DrawingContext dc, double cx, double cy, double radius,
            Color faceColor, Color borderColor, Color accentColor)
        {
            var center = new Point(cx, cy);
            // At 90% of the arc radius, the face disc sits inside the stroked track.
            var faceRadius = radius * 0.90;
            var brush = new RadialGradientBrush
            {
                Center = new Point(0.5, 0.42),
                GradientOrigin = new Point(0.5, 0.42),
                RadiusX = 0.65,
                RadiusY = 0.65
            };
            // The gradient centre tints toward the accent by 11% when active, otherwise toward
            // white by 3%. It fades to the face colour at 45% alpha at the edge.
            var lift = IsActive ? MixColor(faceColor, accentColor, 0.11) : MixColor(faceColor, Colors.White, 0.03);
            brush.GradientStops.Add(new GradientStop(lift, 0));
            brush.GradientStops.Add(new GradientStop(WithAlpha(faceColor, 0.45), 1));
            brush.Freeze();

            var pen = new Pen(FrozenBrush(WithAlpha(borderColor, 0.45)), 1);
            pen.Freeze();
            dc.DrawEllipse(brush, pen, center, faceRadius, faceRadius);
        }

        private void DrawTrackAndRedline(DrawingContext dc, double cx, double cy, double radius, double thickness,
            Color trackColor, Color dangerColor)
        {
            var trackPen = new Pen(FrozenBrush(WithAlpha(trackColor, 0.62)), thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            trackPen.Freeze();
            // The full track runs 150 → 390 degrees under the lit arc. The redline overlay is
            // drawn on top of it when enabled.
            dc.DrawGeometry(null, trackPen, CreateArcGeometry(cx, cy, radius, StartAngleDeg, SweepAngleDeg));

            if (ShowRedlineZone)
            {
                // Redline zone: top 25% of the 240-degree sweep => last 60 degrees,
                // starting at 150 + 3/4 * 240 = 330 degrees.
                var redlineStart = StartAngleDeg + 180.0;
                var redlineSweep = SweepAngleDeg * 0.25;
                var redlinePen = new Pen(FrozenBrush(WithAlpha(dangerColor, 0.28)), thickness)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                redlinePen.Freeze();
                dc.DrawGeometry(null, redlinePen, CreateArcGeometry(cx, cy, radius, redlineStart, redlineSweep));
            }
        }

        private void DrawTickMarks(DrawingContext dc, double cx, double cy, double radius, double arcThickness,
            double visualNormalized, Color accentColor, Color dangerColor, Color secColor)
        {
            // Eight pens are built once per render. Each tick then picks one by three rules: major
            // or minor, lit or not, redline zone or not.
            var majorAccentPen = CreateFrozenTickPen(accentColor, 1.7);
            var minorAccentPen = CreateFrozenTickPen(accentColor, 1.0);
            var majorDangerPen = CreateFrozenTickPen(dangerColor, 1.7);
            var minorDangerPen = CreateFrozenTickPen(dangerColor, 1.0);
            var majorDangerDimPen = CreateFrozenTickPen(WithAlpha(dangerColor, 0.45), 1.7);
            var minorDangerDimPen = CreateFrozenTickPen(WithAlpha(dangerColor, 0.45), 1.0);
            var majorNeutralPen = CreateFrozenTickPen(WithAlpha(secColor, 0.58), 1.7);
            var minorNeutralPen = CreateFrozenTickPen(WithAlpha(secColor, 0.34), 1.0);

            // Ticks end just inside the track, 0.85 of the stroke thickness in from the arc
            // centreline. Example: radius 74, thickness 9 gives 74 − 7.65 = 66.35.
            var arcInnerRadius = radius - arcThickness * 0.85;

            for (var i = 0; i <= TickIntervals; i++)
            {
                var normalized = i / (double)TickIntervals;
                var angle = (StartAngleDeg + normalized * SweepAngleDeg) * Math.PI / 180.0;
                // Every fourth tick is major: i = 0, 4, 8, 12, 16, 20 gives 6 major and 15 minor
                // ticks.
                var major = i % 4 == 0;
                var length = major ? Math.Max(6.0, radius * 0.14) : Math.Max(3.5, radius * 0.08);
                var outer = arcInnerRadius - length;

                var p1 = PolarPoint(cx, cy, outer, angle);
                var p2 = PolarPoint(cx, cy, arcInnerRadius, angle);
                // A tick lights once the needle is within 0.015 of it. Nothing lights at or below
                // 0.005, including the zero tick. Example: at 0.5, ticks 0 to 10 (up to 0.50) are
                // lit and tick 11 (0.55) is not.
                var filled = visualNormalized > 0.005 && normalized <= visualNormalized + 0.015;

                Pen penToUse;
                // With the redline shown, ticks from 0.75 up (i = 15 to 20) use the danger colour
                // instead of the accent. Unlit ones use a 45% alpha danger colour.
                if (ShowRedlineZone && normalized >= 0.75)
                {
                    penToUse = filled
                        ? (major ? majorDangerPen : minorDangerPen)
                        : (major ? majorDangerDimPen : minorDangerDimPen);
                }
                else
                {
                    penToUse = filled
                        ? (major ? majorAccentPen : minorAccentPen)
                        : (major ? majorNeutralPen : minorNeutralPen);
                }

                dc.DrawLine(penToUse, p1, p2);
            }
        }

        /// <summary>
        /// Round caps, frozen before use so the pen can be shared by every tick in the loop.
        /// </summary>
        private static Pen CreateFrozenTickPen(Color color, double thickness)
        {
            var pen = new Pen(FrozenBrush(color), thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            pen.Freeze();
            return pen;
        }

        private void DrawActiveArc(DrawingContext dc, double cx, double cy, double radius, double thickness,
            double visualNormalized, Color accentColor)
        {
            // A near-zero fraction draws no lit arc, which matches the tick lighting threshold.
            if (visualNormalized <= 0.005) return;

            var activeSweep = visualNormalized * SweepAngleDeg;
            var arc = CreateArcGeometry(cx, cy, radius, StartAngleDeg, activeSweep);

            // Soft glow beneath
            var glowPen = new Pen(FrozenBrush(WithAlpha(accentColor, 0.22)), thickness * 1.95)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            glowPen.Freeze();
            dc.DrawGeometry(null, glowPen, arc);

            // Main arc
            var mainPen = new Pen(FrozenBrush(accentColor), thickness)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round
            };
            mainPen.Freeze();
            dc.DrawGeometry(null, mainPen, arc);

            // Soft shimmer sweep while active (subtle, no text or big pulse)
            if (IsActive && activeSweep > 20)
            {
                // Cycles from 0 toward 1 every 1/0.45 ≈ 2.2 s of animation time. PhaseOffset
                // shifts the cycle so several gauges do not shimmer in step.
                var shimmerT = (_animTime * 0.45 + PhaseOffset * 0.17) % 1.0;
                // The highlight is at most 24 degrees, or 45% of the lit sweep if that is shorter.
                // Its start moves along the lit arc so it never passes the lit end. Example: at a
                // 30-degree sweep it is 13.5 degrees long and starts within 150–166.5.
                var shimmerLen = Math.Min(24.0, activeSweep * 0.45);
                var shimmerStart = StartAngleDeg + (shimmerT * (activeSweep - shimmerLen));
                var shimmer = CreateArcGeometry(cx, cy, radius, shimmerStart, shimmerLen);

                var shimmerPen = new Pen(FrozenBrush(Color.FromArgb(0x8A, 0xFF, 0xFF, 0xFF)),
                    Math.Max(2.0, thickness * 0.48))
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round
                };
                shimmerPen.Freeze();
                dc.DrawGeometry(null, shimmerPen, shimmer);
            }
        }

        private static void DrawNeedleAndHub(DrawingContext dc, double cx, double cy, double radius, double visualNormalized,
            Color accentColor, Color borderColor, Color faceColor)
        {
            // Uses the same angle mapping as the ticks, so the needle points at the tick for its
            // fraction.
            var angle = (StartAngleDeg + visualNormalized * SweepAngleDeg) * Math.PI / 180.0;
            var needleLen = radius * 0.77;
            var tailLen = radius * 0.16;
            var needleHalfWidth = Math.Clamp(radius * 0.044, 2.0, 3.0);
            var tipHalfWidth = 0.7;

            var dx = Math.Cos(angle);
            var dy = Math.Sin(angle);
            // (nx, ny) is the needle direction rotated 90 degrees and gives the sideways offsets
            // for the needle's width.
            var nx = -dy;
            var ny = dx;

            // The needle is a tapered quad. Its base lies 0.16 radius behind the centre and is 4–6
            // DIPs wide. Its tip lies 0.77 radius out and is 1.4 DIPs wide.
            var baseLeft = new Point(cx - dx * tailLen + nx * needleHalfWidth, cy - dy * tailLen + ny * needleHalfWidth);
            var baseRight = new Point(cx - dx * tailLen - nx * needleHalfWidth, cy - dy * tailLen - ny * needleHalfWidth);
            var rightTip = new Point(cx + dx * needleLen - nx * tipHalfWidth, cy + dy * needleLen - ny * tipHalfWidth);
            var leftTip = new Point(cx + dx * needleLen + nx * tipHalfWidth, cy + dy * needleLen + ny * tipHalfWidth);

            var needleGeo = new StreamGeometry();
            using (var ctx = needleGeo.Open())
            {
                ctx.BeginFigure(baseLeft, isFilled: true, isClosed: true);
                ctx.LineTo(leftTip, false, false);
                ctx.LineTo(rightTip, false, false);
                ctx.LineTo(baseRight, false, false);
            }
            needleGeo.Freeze();

            // The first pass fills with the accent colour and strokes a 2.5-DIP translucent
            // outline. The second pass fills the same shape 35% toward white with no pen, so only
            // the outline of the first pass remains at the edges.
            var needleGlowPen = new Pen(FrozenBrush(WithAlpha(accentColor, 0.28)), 2.5);
            needleGlowPen.Freeze();
            dc.DrawGeometry(FrozenBrush(WithAlpha(accentColor, 0.92)), needleGlowPen, needleGeo);

            var needleHighlightBrush = FrozenBrush(MixColor(accentColor, Colors.White, 0.35));
            dc.DrawGeometry(needleHighlightBrush, null, needleGeo);

            var center = new Point(cx, cy);
            // The hub is 5.5–8.5 DIPs in radius and has an accent-coloured dot of half that radius
            // in its centre, drawn last so it covers the needle base.
            var hubRadius = Math.Clamp(radius * 0.115, 5.5, 8.5);
            var hubInner = hubRadius * 0.5;
            var hubBorderPen = new Pen(FrozenBrush(WithAlpha(borderColor, 0.85)), 1.2);
            hubBorderPen.Freeze();
            dc.DrawEllipse(FrozenBrush(MixColor(faceColor, Colors.White, 0.08)), hubBorderPen, center, hubRadius, hubRadius);
            dc.DrawEllipse(FrozenBrush(accentColor), null, center, hubInner, hubInner);
        }

        /// <summary>
        /// Text brushes are used directly here, unlike the shapes, so gradient brushes do work for
        /// text.
        /// </summary>
        private void DrawScaleAndValueText(DrawingContext dc, double w, double h, double cx, double cy, double radius)
        {
            var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;

            // Null brushes fall back to fixed brushes, since FormattedText needs a brush to draw.
            var labelBrush = SecondaryTextBrush ?? Brushes.Gray;
            var primaryBrush = TextBrush ?? Brushes.White;

            var zeroText = CreateFormattedText("0", LabelTypeface, 9.5, labelBrush, pixelsPerDip);
            var maxText = CreateFormattedText(
                string.IsNullOrWhiteSpace(MaxScaleLabel) ? "100" : MaxScaleLabel,
                LabelTypeface, 9.5, labelBrush, pixelsPerDip);

            // Scale labels sit 0.56 radius below the centre, lifted if needed so the text stays
            // within the control height.
            var scaleY = Math.Min(h - zeroText.Height - 1, cy + radius * 0.56);
            // The "0" label sits near the arc's left end, shifted left by 30% of its width and
            // kept at least 2 DIPs from the left edge.
            var zeroX = Math.Max(2, cx - radius * 0.86 - zeroText.Width * 0.3);
            // The max label is right-anchored near the arc's right end and kept at least 2 DIPs
            // from the right edge. A blank MaxScaleLabel shows "100".
            var maxX = Math.Min(w - maxText.Width - 2, cx + radius * 0.86 - maxText.Width * 0.7);

            dc.DrawText(zeroText, new Point(zeroX, scaleY));
            dc.DrawText(maxText, new Point(maxX, scaleY));

            var rawValueText = string.IsNullOrWhiteSpace(ValueText) ? "—" : ValueText;
            // Longer value strings use smaller fonts: up to 5 characters gets 18, 6–8 gets 15.5, 9
            // or more gets 13.5. For example, "120.5" renders at 18.
            var displayFontSize = rawValueText.Length switch
            {
                <= 5 => 18.0,
                <= 8 => 15.5,
                _ => 13.5
            };

            var valueFt = CreateFormattedText(rawValueText, DisplayTypeface, displayFontSize, primaryBrush, pixelsPerDip);
            // The upper bound is floored at 2 so it never drops below the lower bound, which would
            // make Math.Clamp throw when the text is wider than the control.
            var valueX = Math.Clamp(cx - valueFt.Width / 2.0, 2, Math.Max(2, w - valueFt.Width - 2));
            // The value text is placed 0.28 radius below the centre, above the scale labels, and
            // lifted if it would overflow the bottom.
            var valueY = Math.Min(h - valueFt.Height - 2, cy + radius * 0.28);
            dc.DrawText(valueFt, new Point(valueX, valueY));
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not SpeedometerGaugeControl gauge) return;
            // Only a real change while active and not sweeping sets the pulse. Repeated changes
            // reset it to 0.024 rather than adding to it.
            if (gauge.IsActive && !gauge._isSweeping && !Equals(e.OldValue, e.NewValue))
                gauge._pulseBoost = 0.024;
        }

        private static void OnIsActiveChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is not SpeedometerGaugeControl gauge) return;
            // A sweep starts only on a false-to-true change once the control is loaded. Activation
            // before loading just sets the flag.
            if (e.OldValue is false && e.NewValue is true && gauge.IsLoaded)
            {
                gauge.TriggerIgnitionSweep();
                return;
            }
            // Deactivation stops the sweep at once, and StepFrame then eases from the current
            // position.
            if (e.NewValue is false)
                gauge._isSweeping = false;
        }

        private static StreamGeometry CreateArcGeometry(double cx, double cy, double radius, double startDeg, double sweepDeg)
        {
            // A full 360 degrees would make the start and end points coincide and ArcTo would draw
            // nothing, so the sweep is capped at 359.9. Negative sweeps become 0.
            var normalizedSweep = Math.Clamp(sweepDeg, 0, 359.9);
            var start = startDeg * Math.PI / 180.0;
            var end = (startDeg + normalizedSweep) * Math.PI / 180.0;
            var p1 = PolarPoint(cx, cy, radius, start);
            var p2 = PolarPoint(cx, cy, radius, end);
            // ArcTo only knows the two endpoints, so this flag picks the longer of the two
            // possible arcs. For example, the 240-degree track needs it set.
            var isLargeArc = normalizedSweep > 180;

            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(p1, isFilled: false, isClosed: false);
                ctx.ArcTo(p2, new Size(radius, radius), rotationAngle: 0, isLargeArc, SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
            }
            geometry.Freeze();
            return geometry;
        }

        /// <summary>
        /// Angle is in radians, measured clockwise from +x in screen coordinates.
        /// </summary>
        private static Point PolarPoint(double cx, double cy, double radius, double angleRad) =>
            new(cx + radius * Math.Cos(angleRad), cy + radius * Math.Sin(angleRad));

        private static FormattedText CreateFormattedText(string text, Typeface typeface, double fontSize, Brush brush, double pixelsPerDip) =>
            new(text, System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight, typeface, fontSize, brush, pixelsPerDip);

        /// <summary>
        /// Only solid brushes yield a colour. Any other brush type returns the fallback.
        /// </summary>
        private static Color ExtractColor(Brush? brush, Color fallback)
        {
            if (brush is SolidColorBrush solid)
                return solid.Color;
            return fallback;
        }

        /// <summary>
        /// Replaces the alpha and ignores the colour's own. Example: 0.45 gives round(114.75) =
        /// 115.
        /// </summary>
        private static Color WithAlpha(Color color, double alpha) =>
            Color.FromArgb((byte)Math.Round(Math.Clamp(alpha, 0, 1) * 255), color.R, color.G, color.B);

        /// <summary>
        /// Blends each RGB channel linearly by amount while keeping a's alpha. Example: an amount
        /// of 0.11 moves each channel 11% of the way toward b.
        /// </summary>
        private static Color MixColor(Color a, Color b, double amount) =>
            Color.FromArgb(a.A,
                (byte)Math.Round(a.R + (b.R - a.R) * amount),
                (byte)Math.Round(a.G + (b.G - a.G) * amount),
                (byte)Math.Round(a.B + (b.B - a.B) * amount));

        /// <summary>
        /// Freezing makes the brush immutable, so it can be used in the drawing instructions
        /// without change tracking.
        /// </summary>
        private static SolidColorBrush FrozenBrush(Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
    }
}
