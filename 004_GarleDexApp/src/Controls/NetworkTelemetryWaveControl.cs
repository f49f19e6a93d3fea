/*
 * Draws a scrolling network telemetry chart from a rolling buffer of samples. Download and upload
 * share one speed ceiling and ping has its own, and each eases toward a target computed by
 * GaugeMath. SetSamples replaces the buffer with the newest 48 samples and snaps the ceilings;
 * AddSample appends, keeps at most 52, and eases unless motion is off; both reset the scroll phase
 * and request a redraw. Scrolling and easing advance only through StepFrame calls with elapsed
 * seconds. OnRender then draws the frame, axes, grid and three smoothed series, or idle sine waves
 * when fewer than two samples exist.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using GarleDex.Core.Models;

namespace GarleDex.App.Controls;

/// <summary>
/// Telemetry chart: ping (ms) uses the left scale; download/upload (Mbps) uses the right scale.
/// </summary>
public sealed class NetworkTelemetryWaveControl : FrameworkElement
{
    /// <summary>
    /// Slots across the plot; the spacing is Width / 47, so 48 samples span the plot exactly at
    /// scroll phase 0.
    /// </summary>
    private const int VisibleSlots = 48;

    public static readonly DependencyProperty PingBrushProperty =
        DependencyProperty.Register(nameof(PingBrush), typeof(Brush), typeof(NetworkTelemetryWaveControl),
            new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty DownloadBrushProperty =
        DependencyProperty.Register(nameof(DownloadBrush), typeof(Brush), typeof(NetworkTelemetryWaveControl),
            new FrameworkPropertyMetadata(Brushes.MediumPurple, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty UploadBrushProperty =
        DependencyProperty.Register(nameof(UploadBrush), typeof(Brush), typeof(NetworkTelemetryWaveControl),
            new FrameworkPropertyMetadata(Brushes.Thistle, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GridBrushProperty =
        DependencyProperty.Register(nameof(GridBrush), typeof(Brush), typeof(NetworkTelemetryWaveControl),
            new FrameworkPropertyMetadata(Brushes.DimGray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SurfaceBrushProperty =
        DependencyProperty.Register(nameof(SurfaceBrush), typeof(Brush), typeof(NetworkTelemetryWaveControl),
            new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BorderBrushProperty =
        DependencyProperty.Register(nameof(BorderBrush), typeof(Brush), typeof(NetworkTelemetryWaveControl),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TextBrushProperty =
        DependencyProperty.Register(nameof(TextBrush), typeof(Brush), typeof(NetworkTelemetryWaveControl),
            new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SecondaryTextBrushProperty =
        DependencyProperty.Register(nameof(SecondaryTextBrush), typeof(Brush), typeof(NetworkTelemetryWaveControl),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty IsPausedProperty =
        DependencyProperty.Register(nameof(IsPaused), typeof(bool), typeof(NetworkTelemetryWaveControl),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Oldest first; the last item is the newest sample and sits at the right edge.
    /// </summary>
    private readonly List<NetworkTelemetrySample> _samples = new(64);
    /// <summary>
    /// Fraction of one slot, 0 to 1, that the curves and the vertical grid have slid left since the
    /// last sample arrived; it grows by elapsed seconds, so it reaches 1 after one second of
    /// frames.
    /// </summary>
    private double _scrollPhase;
    /// <summary>
    /// Seconds accumulated through StepFrame, driving the idle wave drift and the newest-point
    /// pulse.
    /// </summary>
    private double _animTime;
    /// <summary>
    /// Current axis ceilings in ms and Mbps; they chase the GaugeMath targets instead of jumping,
    /// so the scale changes smoothly.
    /// </summary>
    private double _smoothedPingCeiling = 50;
    private double _smoothedSpeedCeiling = 1;

    private static readonly Typeface ScaleTypeface = new(
        new FontFamily("Segoe UI Variable Text, Segoe UI"),
        FontStyles.Normal,
        FontWeights.Medium,
        FontStretches.Normal);

    public NetworkTelemetryWaveControl()
    {
        // Mouse input passes through to whatever lies beneath, and drawing stays inside the
        // element.
        IsHitTestVisible = false;
        ClipToBounds = true;
        MinHeight = 160;
    }

    public Brush PingBrush
    {
        get => (Brush)GetValue(PingBrushProperty);
        set => SetValue(PingBrushProperty, value);
    }

    public Brush DownloadBrush
    {
        get => (Brush)GetValue(DownloadBrushProperty);
        set => SetValue(DownloadBrushProperty, value);
    }

    public Brush UploadBrush
    {
        get => (Brush)GetValue(UploadBrushProperty);
        set => SetValue(UploadBrushProperty, value);
    }

    public Brush GridBrush
    {
        get => (Brush)GetValue(GridBrushProperty);
        set => SetValue(GridBrushProperty, value);
    }

    public Brush SurfaceBrush
    {
        get => (Brush)GetValue(SurfaceBrushProperty);
        set => SetValue(SurfaceBrushProperty, value);
    }

    public Brush BorderBrush
    {
        get => (Brush)GetValue(BorderBrushProperty);
        set => SetValue(BorderBrushProperty, value);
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

    public bool IsPaused
    {
        get => (bool)GetValue(IsPausedProperty);
        set => SetValue(IsPausedProperty, value);
    }

    /// <summary>
    /// Null or empty input leaves the buffer empty, which makes OnRender show the idle waves.
    /// </summary>
    public void SetSamples(IReadOnlyList<NetworkTelemetrySample>? samples)
    {
        _samples.Clear();
        if (samples is { Count: > 0 })
        {
            // Example: 60 samples gives start 12, so indices 12..59 are copied.
            var start = Math.Max(0, samples.Count - VisibleSlots);
            for (var i = start; i < samples.Count; i++)
            {
                _samples.Add(samples[i]);
            }
        }

        _scrollPhase = 0;
        // Snaps so that a whole new data set is never shown against the old scale while that scale
        // eases.
        RecalculateTargets(snap: true);
        InvalidateVisual();
    }

    public void AddSample(NetworkTelemetrySample sample)
    {
        _samples.Add(sample);
        // Four samples beyond the visible slots are kept. They still count toward the ceilings,
        // but DrawSeries skips those more than one slot past the left edge.
        while (_samples.Count > VisibleSlots + 4)
        {
            _samples.RemoveAt(0);
        }

        _scrollPhase = 0;
        // With motion off, StepFrame does nothing, so the ceilings have to jump to their targets
        // here.
        RecalculateTargets(snap: AnimatedContentControl.MotionScale == 0);
        InvalidateVisual();
    }

    public void StepFrame(double dtSeconds)
    {
        // With motion off, time, scroll phase and ceilings all stay put; AddSample has already
        // snapped the ceilings.
        if (AnimatedContentControl.MotionScale == 0)
        {
            return;
        }

        _animTime += dtSeconds;
        // Capped at 1 so the curves never slide more than one slot if the next sample is late.
        _scrollPhase = Math.Min(1.0, _scrollPhase + dtSeconds);
        RecalculateTargets(snap: false, dtSeconds);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var width = ActualWidth;
        var height = ActualHeight;
        // Below this size the gutters and labels cannot fit, so nothing is drawn at all, not even
        // the background.
        if (width < 140 || height < 80)
        {
            return;
        }

        // Only solid brushes supply a colour; gradient or null brushes fall back to these fixed
        // colours.
        var pingColor = ExtractColor(PingBrush, Color.FromRgb(0xDF, 0xDF, 0xDF));
        var downColor = ExtractColor(DownloadBrush, Color.FromRgb(0xB9, 0x96, 0xEF));
        var upColor = ExtractColor(UploadBrush, Color.FromRgb(0x85, 0x65, 0xA4));
        var gridColor = ExtractColor(GridBrush, Color.FromRgb(0x2F, 0x2F, 0x2F));
        var surfaceColor = ExtractColor(SurfaceBrush, Color.FromRgb(0x17, 0x17, 0x17));
        var borderColor = ExtractColor(BorderBrush, Color.FromRgb(0x2D, 0x2D, 0x2D));

        // The half-pixel inset centres the 1 px border on pixel boundaries so it does not blur
        // across two rows.
        var rect = new Rect(0.5, 0.5, width - 1, height - 1);
        // Angle 90 runs the gradient top to bottom, fading the surface from 85% to 45% opacity.
        var background = new LinearGradientBrush(WithAlpha(surfaceColor, 0.85), WithAlpha(surfaceColor, 0.45), 90);
        background.Freeze();
        var border = new Pen(FrozenBrush(WithAlpha(borderColor, 0.75)), 1);
        border.Freeze();
        drawingContext.DrawRoundedRectangle(background, border, rect, 8, 8);

        // The left gutter holds the ping labels and the wider right gutter the speed labels.
        // Example: 400 by 160 gives a plot 284 wide and 130 high, spanning y 14 to 144.
        const double yLabelGutter = 52;
        const double yLabelGutterRight = 64;
        const double xAxisH = 16;
        const double pad = 14;
        var plotWidth = Math.Max(40, width - yLabelGutter - yLabelGutterRight);
        var plotHeight = Math.Max(30, height - pad - xAxisH);
        var plot = new Rect(yLabelGutter, pad, plotWidth, plotHeight);

        DrawAxesAndGrid(drawingContext, plot, pingColor, downColor, gridColor);

        // Everything inside the try is clipped to the plot, so points slid past the left edge and
        // the halo at the right edge are cut off; finally pops the clip even on the idle early
        // return.
        var clipGeometry = new RectangleGeometry(plot);
        clipGeometry.Freeze();
        drawingContext.PushClip(clipGeometry);
        try
        {
            DrawVerticalSweepGrid(drawingContext, plot, gridColor);

            if (_samples.Count < 2)
            {
                DrawIdleCarrierWave(drawingContext, plot, downColor, upColor, pingColor);
                return;
            }

            // Example: a plot 284 wide gives about 6.04 per slot.
            var stepX = plot.Width / (VisibleSlots - 1);
            // Ping is drawn last so it sits on top; the two speed series share
            // _smoothedSpeedCeiling, so their heights compare directly.
            DrawSeries(
                drawingContext,
                plot,
                stepX,
                static s => s.DownloadMbps,
                _smoothedSpeedCeiling,
                downColor,
                fillAlpha: 0.22,
                strokeThickness: 2.2,
                dashStyle: DashStyles.Solid);

            DrawSeries(
                drawingContext,
                plot,
                stepX,
                static s => s.UploadMbps,
                _smoothedSpeedCeiling,
                upColor,
                fillAlpha: 0.12,
                strokeThickness: 1.6,
                dashStyle: DashStyles.Dash);

            DrawSeries(
                drawingContext,
                plot,
                stepX,
                static s => s.PingMs,
                _smoothedPingCeiling,
                pingColor,
                fillAlpha: 0.14,
                strokeThickness: 2.0,
                dashStyle: DashStyles.Dot);
        }
        finally
        {
            drawingContext.Pop();
        }

    }

    private void DrawAxesAndGrid(
        DrawingContext dc,
        Rect plot,
        Color pingColor,
        Color downColor,
        Color gridColor)
    {
        // FormattedText needs this to lay out glyphs for the display's actual DPI.
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var gridPen = new Pen(FrozenBrush(WithAlpha(gridColor, 0.75)), 1)
        {
            DashStyle = new DashStyle([3, 4], 0)
        };
        gridPen.Freeze();

        var pingLabelBrush = FrozenBrush(WithAlpha(pingColor, 0.9));
        var speedLabelBrush = FrozenBrush(WithAlpha(downColor, 0.9));
        const int tickCount = 2;
        // Three horizontal lines, at the top, middle and bottom of the plot.
        for (var i = 0; i <= tickCount; i++)
        {
            var fraction = i / (double)tickCount;
            var y = plot.Top + (fraction * plot.Height);
            dc.DrawLine(gridPen, new Point(plot.Left, y), new Point(plot.Right, y));

            // The top row shows the full ceiling and the bottom row zero; example: a ping ceiling
            // of 50 labels 50, 25 and 0 ms.
            var rowFraction = 1.0 - fraction;
            var pingValue = Math.Round(_smoothedPingCeiling * rowFraction);
            var pingText = CreateFormattedText(
                $"{pingValue.ToString("0", CultureInfo.InvariantCulture)} ms",
                ScaleTypeface,
                fontSize: 9.5,
                brush: pingLabelBrush,
                pixelsPerDip);
            // Right-aligned 6 px left of the plot, but kept at least 4 px from the control's edge
            // when a label is wide.
            dc.DrawText(pingText, new Point(Math.Max(4, plot.Left - pingText.Width - 6), y - (pingText.Height / 2)));

            var speedText = CreateFormattedText(
                FormatSpeedAxis(_smoothedSpeedCeiling * rowFraction),
                ScaleTypeface,
                fontSize: 9.5,
                brush: speedLabelBrush,
                pixelsPerDip);
            dc.DrawText(speedText, new Point(plot.Right + 6, y - (speedText.Height / 2)));
        }
    }

    private void DrawVerticalSweepGrid(DrawingContext dc, Rect plot, Color gridColor)
    {
        // Lines fall every six sample slots and shift left with _scrollPhase so the grid moves
        // with the data; example: 6.04 per slot puts the lines about 36 px apart.
        var sampleSpacing = plot.Width / (VisibleSlots - 1);
        const int minorPerGap = 6;
        var minorStep = sampleSpacing * minorPerGap;
        var scrollOffset = _scrollPhase * sampleSpacing;
        var gridPen = new Pen(FrozenBrush(WithAlpha(gridColor, 0.42)), 1);
        gridPen.Freeze();

        // Starts at the right edge minus the offset and steps left until it passes the plot's left
        // side.
        var x = plot.Right - scrollOffset;
        while (x >= plot.Left)
        {
            dc.DrawLine(gridPen, new Point(x, plot.Top), new Point(x, plot.Bottom));
            x -= minorStep;
        }
    }

    /// <summary>
    /// Shown when fewer than two samples exist. The drift advances 3.2 radians per second of
    /// _animTime and stops while IsPaused is set, and the phase offsets keep the three waves out of
    /// step.
    /// </summary>
    private void DrawIdleCarrierWave(DrawingContext dc, Rect plot, Color downColor, Color upColor, Color pingColor)
    {
        var drift = IsPaused ? 0 : _animTime * 3.2;
        DrawSineBaseline(dc, plot, drift, downColor, baseY: plot.Bottom - 8, amp: 2.5, strokeWidth: 1.8);
        DrawSineBaseline(dc, plot, drift + 1.4, upColor, baseY: plot.Bottom - 4, amp: 1.6, strokeWidth: 1.3);
        DrawSineBaseline(dc, plot, drift + 2.7, pingColor, baseY: plot.Top + (plot.Height * 0.55), amp: 2.2, strokeWidth: 1.6);
    }

    /// <summary>
    /// Builds an open polyline through 33 points of a sine wave across the full plot width and
    /// strokes it at 55% opacity.
    /// </summary>
    private static void DrawSineBaseline(
        DrawingContext dc,
        Rect plot,
        double phase,
        Color color,
        double baseY,
        double amp,
        double strokeWidth)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // 32 segments across the width; t * 14 radians gives about 2.2 full cycles.
            const int samples = 32;
            for (var i = 0; i <= samples; i++)
            {
                var t = i / (double)samples;
                var x = plot.Left + (t * plot.Width);
                var y = baseY + (Math.Sin((t * 14) - phase) * amp);
                // Keeps the wave 2 px inside the plot even when baseY sits near the bottom.
                y = Math.Clamp(y, plot.Top + 2, plot.Bottom - 2);
                if (i == 0)
                {
                    context.BeginFigure(new Point(x, y), false, false);
                }
                else
                {
                    context.LineTo(new Point(x, y), isStroked: true, isSmoothJoin: true);
                }
            }
        }

        geometry.Freeze();
        var pen = new Pen(FrozenBrush(WithAlpha(color, 0.55)), strokeWidth);
        pen.Freeze();
        dc.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// Maps each sample's selected value to a point spaced by slots from the right edge. It then
    /// draws a gradient fill under a smoothed curve, a wider glow for the solid series, the stroke
    /// itself, and a pulsing marker on the newest plotted point.
    /// </summary>
    private void DrawSeries(
        DrawingContext dc,
        Rect plot,
        double stepX,
        Func<NetworkTelemetrySample, double?> selector,
        double ceiling,
        Color color,
        double fillAlpha,
        double strokeThickness,
        DashStyle dashStyle)
    {
        var points = new List<Point>(_samples.Count);

        // Newest sample anchors the right edge; older samples drift left
        // as _scrollPhase advances toward the next slot.
        var count = _samples.Count;
        // Guards the division below against a zero or negative ceiling.
        var safeCeiling = Math.Max(0.001, ceiling);

        for (var sampleIndex = 0; sampleIndex < count; sampleIndex++)
        {
            var value = selector(_samples[sampleIndex]);
            // Missing or non-finite values are skipped, so the curve joins the valid points on
            // either side rather than breaking.
            if (value is null || double.IsNaN(value.Value) || double.IsInfinity(value.Value))
            {
                continue;
            }

            var slotsFromNewest = count - 1 - sampleIndex;
            // Example: with 48 samples, phase 0.5 and stepX 6.04, the newest sits about 3 px left
            // of the right edge and the oldest, 47 slots back, about 3 px past the left edge.
            var x = plot.Right - ((slotsFromNewest + _scrollPhase) * stepX);
            // Points more than one slot past the left edge are dropped; the one just outside still
            // lets the curve reach the clip edge.
            if (x < plot.Left - stepX)
            {
                continue;
            }

            var normalized = Math.Clamp(value.Value / safeCeiling, 0.0, 1.0);
            // Zero maps to 2 px above the bottom and the ceiling to 4 px below the top, with
            // larger values clamped there. Example: 25 against 50 on a 130-high plot lands 64 px
            // above the bottom.
            var y = plot.Bottom - (normalized * (plot.Height - 6)) - 2;
            points.Add(new Point(x, y));
        }

        if (points.Count == 0)
        {
            return;
        }

        // A lone point cannot form a curve, so it is drawn as a dot.
        if (points.Count == 1)
        {
            var single = points[0];
            dc.DrawEllipse(FrozenBrush(color), null, single, 3.2, 3.2);
            return;
        }

        // Two geometries come from the same points: one closed down to the bottom for the fill,
        // one open for the stroke.
        var fillGeometry = BuildSmoothCurveGeometry(points, closeToBottom: true, bottomY: plot.Bottom);
        var strokeGeometry = BuildSmoothCurveGeometry(points, closeToBottom: false, bottomY: plot.Bottom);

        // Fades from fillAlpha at the top of the filled area to transparent at its bottom.
        var fill = new LinearGradientBrush(WithAlpha(color, fillAlpha), WithAlpha(color, 0.0), 90);
        fill.Freeze();
        dc.DrawGeometry(fill, null, fillGeometry);

        // Compared by reference with the shared DashStyles.Solid instance; only the download call
        // passes it, so only download gets the glow.
        if (dashStyle == DashStyles.Solid)
        {
            var glow = new Pen(FrozenBrush(WithAlpha(color, 0.22)), strokeThickness * 2.4)
            {
                StartLineCap = PenLineCap.Round,
                EndLineCap = PenLineCap.Round,
                LineJoin = PenLineJoin.Round
            };
            glow.Freeze();
            dc.DrawGeometry(null, glow, strokeGeometry);
        }

        var stroke = new Pen(FrozenBrush(color), strokeThickness)
        {
            DashStyle = dashStyle,
            DashCap = PenLineCap.Round,
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round
        };
        stroke.Freeze();
        dc.DrawGeometry(null, stroke, strokeGeometry);

        var newest = points[^1];
        // The pulse swings from 0 to 1 at 4.5 radians per second, growing the halo radius from 5
        // to 6.5 and its opacity from 0.25 to 0.45; while paused it stays 0.
        var pulse = IsPaused ? 0 : 0.5 + (0.5 * Math.Sin(_animTime * 4.5));
        dc.DrawEllipse(FrozenBrush(WithAlpha(color, 0.25 + (0.2 * pulse))), null, newest, 5 + (1.5 * pulse), 5 + (1.5 * pulse));
        // The core dot is 25% of the way toward white so it stands out on the stroke.
        dc.DrawEllipse(FrozenBrush(MixColor(color, Colors.White, 0.25)), null, newest, 2.8, 2.8);
    }

    /// <summary>
    /// Catmull-Rom-style cubic smoothing through telemetry points so the carrier reads as a
    /// continuous wave instead of straight segments.
    /// </summary>
    private static StreamGeometry BuildSmoothCurveGeometry(List<Point> points, bool closeToBottom, double bottomY)
    {
        var geometry = new StreamGeometry();
        using (var context = geometry.Open())
        {
            // For the fill, the figure starts on the bottom under the first point and rises
            // unstroked, so only the area is painted.
            if (closeToBottom)
            {
                context.BeginFigure(new Point(points[0].X, bottomY), isFilled: true, isClosed: true);
                context.LineTo(points[0], isStroked: false, isSmoothJoin: false);
            }
            else
            {
                context.BeginFigure(points[0], isFilled: false, isClosed: false);
            }

            // With two points there are no neighbours to form tangents, so a straight segment is
            // used.
            if (points.Count == 2)
            {
                context.LineTo(points[1], isStroked: !closeToBottom, isSmoothJoin: true);
            }
            else
            {
                for (var i = 0; i < points.Count - 1; i++)
                {
                    // Each endpoint stands in for its own missing neighbour, which flattens the
                    // tangent at the ends.
                    var p0 = i == 0 ? points[0] : points[i - 1];
                    var p1 = points[i];
                    var p2 = points[i + 1];
                    var p3 = i + 2 < points.Count ? points[i + 2] : p2;

                    // Each tangent is one sixth of the span between neighbours, the usual
                    // Catmull-Rom to Bézier conversion; example: p0.X 0 and p2.X 12 put cp1 2 px
                    // right of p1.
                    var cp1 = new Point(
                        p1.X + ((p2.X - p0.X) / 6.0),
                        p1.Y + ((p2.Y - p0.Y) / 6.0));
                    var cp2 = new Point(
                        p2.X - ((p3.X - p1.X) / 6.0),
                        p2.Y - ((p3.Y - p1.Y) / 6.0));

                    // Control points may rise at most 6 px above the higher endpoint (and not
                    // above y 2) and never drop below bottomY, which limits overshoot around
                    // spikes.
                    var peakY = Math.Min(p1.Y, p2.Y) - 6;
                    cp1.Y = Math.Clamp(cp1.Y, Math.Max(2, peakY), bottomY);
                    cp2.Y = Math.Clamp(cp2.Y, Math.Max(2, peakY), bottomY);
                    // isStroked follows the mode, so the outline of the fill is never stroked.
                    context.BezierTo(cp1, cp2, p2, isStroked: !closeToBottom, isSmoothJoin: true);
                }
            }

            if (closeToBottom)
            {
                // Drops back to the bottom under the last point; the closed figure then returns to
                // its start.
                context.LineTo(new Point(points[^1].X, bottomY), isStroked: false, isSmoothJoin: false);
            }
        }

        geometry.Freeze();
        return geometry;
    }

    /// <summary>
    /// Both ceilings come from GaugeMath over the whole buffer. Speed uses the larger of download
    /// and upload for each sample, and samples without a ping add nothing to the ping list.
    /// </summary>
    private void RecalculateTargets(bool snap, double dtSeconds = 0.033)
    {
        var pingValues = new List<double>(_samples.Count);
        var speedValues = new List<double>(_samples.Count);

        for (var i = 0; i < _samples.Count; i++)
        {
            var sample = _samples[i];
            if (sample.PingMs is { } ping)
            {
                pingValues.Add(ping);
            }

            speedValues.Add(Math.Max(sample.DownloadMbps, sample.UploadMbps));
        }

        var targetPing = GaugeMath.ComputePingWaveCeiling(pingValues);
        var targetSpeed = GaugeMath.ComputeSpeedWaveCeiling(speedValues);

        if (snap)
        {
            _smoothedPingCeiling = targetPing;
            _smoothedSpeedCeiling = targetSpeed;
            return;
        }

        // Exponential easing, where k is the fraction of the remaining gap closed this step.
        // Example: dt 0.033 gives k of about 0.124. dt is clamped to 0.005..0.25, so a long stall
        // closes at most about 63% in one step.
        var k = 1 - Math.Exp(-4.0 * Math.Clamp(dtSeconds, 1.0 / 200.0, 0.25));
        _smoothedPingCeiling += (targetPing - _smoothedPingCeiling) * k;
        _smoothedSpeedCeiling += (targetSpeed - _smoothedSpeedCeiling) * k;
    }

    /// <summary>
    /// Example: 0.0005 gives "0", 0.5 gives "500 Kbps", 12.34 gives "12.3 Mbps".
    /// </summary>
    private static string FormatSpeedAxis(double mbps)
    {
        if (mbps <= 0.001)
        {
            return "0";
        }

        if (mbps < 1)
        {
            return string.Create(CultureInfo.InvariantCulture, $"{mbps * 1000:0} Kbps");
        }

        return string.Create(CultureInfo.InvariantCulture, $"{mbps:0.#} Mbps");
    }

    /// <summary>
    /// Text is laid out with the current culture, while the numbers in it are formatted with the
    /// invariant culture.
    /// </summary>
    private static FormattedText CreateFormattedText(
        string text,
        Typeface typeface,
        double fontSize,
        Brush brush,
        double pixelsPerDip)
    {
        return new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize,
            brush,
            pixelsPerDip);
    }

    private static Color ExtractColor(Brush? brush, Color fallback) =>
        brush is SolidColorBrush solid ? solid.Color : fallback;

    /// <summary>
    /// Replaces the colour's alpha rather than multiplying it; example: 0.85 becomes 217 of 255.
    /// </summary>
    private static Color WithAlpha(Color color, double alpha) =>
        Color.FromArgb(
            (byte)Math.Round(Math.Clamp(alpha, 0d, 1d) * 255d),
            color.R,
            color.G,
            color.B);

    /// <summary>
    /// Blends each RGB channel linearly and keeps a's alpha; example: a channel of 100 mixed 0.25
    /// toward 255 becomes 139.
    /// </summary>
    private static Color MixColor(Color a, Color b, double amount) =>
        Color.FromArgb(
            a.A,
            (byte)Math.Round(a.R + ((b.R - a.R) * amount)),
            (byte)Math.Round(a.G + ((b.G - a.G) * amount)),
            (byte)Math.Round(a.B + ((b.B - a.B) * amount)));

    /// <summary>
    /// Frozen brushes cannot change afterwards, so WPF can skip change tracking for the many
    /// brushes built on each render.
    /// </summary>
    private static SolidColorBrush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }

}
