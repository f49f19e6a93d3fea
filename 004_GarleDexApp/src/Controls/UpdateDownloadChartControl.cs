/*
 * Draws a live download panel entirely in OnRender: a speed history graph over a dashed scale,
 * followed by a progress bar with a percentage label. PushSample appends each new speed to a
 * rolling window of the latest 60 samples. It also eases a vertical ceiling toward 1.25 times the
 * window peak, then asks for a redraw. OnRender lays out the plot and calls the grid, curve and
 * progress bar drawers in that order, and all three read the shared samples and ceiling. Reset
 * returns everything to its starting state.
 */
using System.Windows;
using System.Windows.Media;
using GarleDex.Core.Models;

namespace GarleDex.App.Controls;

public sealed class UpdateDownloadChartControl : FrameworkElement
{
    /// <summary>
    /// Every brush property uses AffectsRender, so changing one repaints the control. For the
    /// accent, track, grid, surface and border properties, OnRender uses only the color of a
    /// SolidColorBrush.
    /// </summary>
    public static readonly DependencyProperty AccentBrushProperty =
        DependencyProperty.Register(
            nameof(AccentBrush),
            typeof(Brush),
            typeof(UpdateDownloadChartControl),
            new FrameworkPropertyMetadata(
                Brushes.MediumPurple,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackBrushProperty =
        DependencyProperty.Register(
            nameof(TrackBrush),
            typeof(Brush),
            typeof(UpdateDownloadChartControl),
            new FrameworkPropertyMetadata(
                Brushes.DimGray,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty GridBrushProperty =
        DependencyProperty.Register(
            nameof(GridBrush),
            typeof(Brush),
            typeof(UpdateDownloadChartControl),
            new FrameworkPropertyMetadata(
                Brushes.DimGray,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SurfaceBrushProperty =
        DependencyProperty.Register(
            nameof(SurfaceBrush),
            typeof(Brush),
            typeof(UpdateDownloadChartControl),
            new FrameworkPropertyMetadata(
                Brushes.Black,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty BorderBrushProperty =
        DependencyProperty.Register(
            nameof(BorderBrush),
            typeof(Brush),
            typeof(UpdateDownloadChartControl),
            new FrameworkPropertyMetadata(
                Brushes.Gray,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TextBrushProperty =
        DependencyProperty.Register(
            nameof(TextBrush),
            typeof(Brush),
            typeof(UpdateDownloadChartControl),
            new FrameworkPropertyMetadata(
                Brushes.White,
                FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty SecondaryTextBrushProperty =
        DependencyProperty.Register(
            nameof(SecondaryTextBrush),
            typeof(Brush),
            typeof(UpdateDownloadChartControl),
            new FrameworkPropertyMetadata(
                Brushes.LightGray,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// The raw value is stored as given, and drawing clamps it again because a binding can set any
    /// double.
    /// </summary>
    public static readonly DependencyProperty ProgressPercentProperty =
        DependencyProperty.Register(
            nameof(ProgressPercent),
            typeof(double),
            typeof(UpdateDownloadChartControl),
            new FrameworkPropertyMetadata(
                0d,
                FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>
    /// Lists a fallback font family after the first, and is shared by the scale labels and the
    /// percentage text.
    /// </summary>
    private static readonly Typeface ScaleTypeface = new(
        new FontFamily("Segoe UI Variable Text, Segoe UI"),
        FontStyles.Normal,
        FontWeights.Medium,
        FontStretches.Normal);

    /// <summary>
    /// Sets both the window length and the horizontal spacing, since the plot width is divided into
    /// 59 fixed steps.
    /// </summary>
    private const int MaxSamples = 60;

    /// <summary>
    /// The capacity covers the momentary 61st item that PushSample adds before it trims.
    /// </summary>
    private readonly List<double> _speedSamples = new(64);
    private double _latestSpeedBps;
    /// <summary>
    /// The starting ceiling of 262,144 B/s is labelled "256 KB/s" on the top gridline.
    /// </summary>
    private double _smoothedCeilingBps = 262_144d;

    public UpdateDownloadChartControl()
    {
        // This minimum height stays above the 96 px threshold that OnRender needs before it draws
        // anything.
        IsHitTestVisible = false;
        ClipToBounds = true;
        MinHeight = 136;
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

    public double ProgressPercent
    {
        get => (double)GetValue(ProgressPercentProperty);
        set => SetValue(ProgressPercentProperty, value);
    }

    /// <summary>
    /// Restores the starting ceiling rather than the 131,072 floor, so an empty chart looks the
    /// same as a new one.
    /// </summary>
    public void Reset()
    {
        _speedSamples.Clear();
        _smoothedCeilingBps = 262_144d;
        _latestSpeedBps = 0d;
        ProgressPercent = 0d;
        InvalidateVisual();
    }

    public void PushSample(UpdateDownloadProgress progress)
    {
        ArgumentNullException.ThrowIfNull(progress);

        // Negative speeds are recorded as 0.
        ProgressPercent = Math.Clamp(progress.ProgressPercent, 0d, 100d);
        _latestSpeedBps = Math.Max(0d, progress.InstantBytesPerSecond);
        _speedSamples.Add(_latestSpeedBps);

        if (_speedSamples.Count > MaxSamples)
        {
            // Drops the oldest entries so only the newest 60 remain.
            _speedSamples.RemoveRange(0, _speedSamples.Count - MaxSamples);
        }

        var maxSpeed = _speedSamples.Count > 0 ? _speedSamples.Max() : 0d;
        // Moves the ceiling 35% of the way toward the target on each sample. For example, a
        // 262,144 ceiling with a 1,048,576 B/s peak gives a target of 1,310,720 and a new ceiling
        // of 629,145.6. A sudden spike can therefore sit above the ceiling for a few samples, and
        // the curve clamps it to the top.
        var targetCeiling = Math.Max(131_072d, maxSpeed * 1.25d);
        _smoothedCeilingBps = (_smoothedCeilingBps * 0.65d) + (targetCeiling * 0.35d);
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext drawingContext)
    {
        var width = ActualWidth;
        var height = ActualHeight;

        // Below 140×96 nothing is drawn at all, not even the panel.
        if (width < 140 || height < 96)
        {
            return;
        }

        var accentColor = ExtractColor(AccentBrush, Color.FromRgb(185, 150, 239));
        var trackColor = ExtractColor(TrackBrush, Color.FromRgb(53, 53, 53));
        var gridColor = ExtractColor(GridBrush, Color.FromRgb(47, 47, 47));
        var surfaceColor = ExtractColor(SurfaceBrush, Color.FromRgb(23, 23, 23));
        var borderColor = ExtractColor(BorderBrush, Color.FromRgb(45, 45, 45));

        // The half-pixel inset centres the 1 px border on whole pixel rows.
        var bounds = new Rect(0.5, 0.5, width - 1d, height - 1d);
        var panelBrush = new LinearGradientBrush(
            WithAlpha(surfaceColor, 0.85),
            WithAlpha(surfaceColor, 0.45),
            90d);
        panelBrush.Freeze();

        var borderPen = new Pen(FrozenBrush(WithAlpha(borderColor, 0.75)), 1d);
        borderPen.Freeze();
        drawingContext.DrawRoundedRectangle(panelBrush, borderPen, bounds, 8, 8);

        // Reserves 64 px on the left for scale labels, 16 px on the right, 14 px on top and 28 px
        // at the bottom for the bar. At 400×136 the plot is 320×84, and it never shrinks below
        // 40×36.
        var innerInset = 16d;
        var labelWidth = 64d;
        var topPadding = 14d;
        var progressHeight = 28d;
        var plotHeight = Math.Max(36d, height - topPadding - progressHeight - 10d);
        var plotWidth = Math.Max(40d, width - labelWidth - innerInset);
        var plotRect = new Rect(labelWidth, topPadding, plotWidth, plotHeight);

        DrawHorizontalGrid(drawingContext, plotRect, gridColor);
        DrawSpeedCurve(drawingContext, plotRect, accentColor);
        DrawProgressBar(drawingContext, width, height - progressHeight, labelWidth, innerInset, accentColor, trackColor);
    }

    private void DrawHorizontalGrid(DrawingContext dc, Rect plotRect, Color gridColor)
    {
        // FormattedText needs the DPI scale so the labels render at the correct size.
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var pen = new Pen(FrozenBrush(WithAlpha(gridColor, 0.45d)), 1d)
        {
            DashStyle = DashStyles.Dash
        };
        pen.Freeze();

        // Draws lines at 0, half and all of the ceiling, from bottom to top, each labelled with
        // the matching speed. Each label is centred on its line but kept at least 4 px from the
        // top.
        for (var i = 0; i <= 2; i++)
        {
            var ratio = i / 2d;
            var y = plotRect.Bottom - ratio * plotRect.Height;
            dc.DrawLine(pen, new Point(plotRect.Left, y), new Point(plotRect.Right, y));

            var label = new FormattedText(
                FormatSpeed(_smoothedCeilingBps * ratio),
                System.Globalization.CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                ScaleTypeface,
                10.5,
                SecondaryTextBrush,
                pixelsPerDip);
            dc.DrawText(label, new Point(10, Math.Max(4, y - label.Height * 0.5)));
        }
    }

    private void DrawSpeedCurve(DrawingContext dc, Rect plotRect, Color accentColor)
    {
        // With no samples a faint flat baseline sits 2 px above the plot bottom.
        if (_speedSamples.Count == 0)
        {
            var baselineY = plotRect.Bottom - 2;
            var baselinePen = new Pen(FrozenBrush(WithAlpha(accentColor, 0.45d)), 1.5d);
            baselinePen.Freeze();
            dc.DrawLine(
                baselinePen,
                new Point(plotRect.Left, baselineY),
                new Point(plotRect.Right, baselineY));
            return;
        }

        // Clipping keeps the 5 px glow and the 6 px dot from spilling into the label column.
        var clipGeometry = new RectangleGeometry(plotRect);
        clipGeometry.Freeze();
        dc.PushClip(clipGeometry);

        try
        {
            var sampleCount = _speedSamples.Count;
            var stepX = plotRect.Width / Math.Max(1, MaxSamples - 1);
            // Until 60 samples exist, the newest point stays at the right edge and the curve grows
            // leftward. With 10 samples on a 320 px plot, the step is about 5.42 px and the curve
            // starts about 48.8 px from the right.
            var startX = sampleCount >= MaxSamples
                ? plotRect.Left
                : plotRect.Right - ((sampleCount - 1) * stepX);
            var points = new Point[sampleCount];

            for (var i = 0; i < sampleCount; i++)
            {
                var speed = _speedSamples[i];
                // Math.Max guards against a zero ceiling. The y formula leaves a 2 px margin at
                // both the top and the bottom.
                var normalized = Math.Clamp(speed / Math.Max(1d, _smoothedCeilingBps), 0d, 1d);
                var x = startX + (i * stepX);
                var y = plotRect.Bottom - normalized * (plotRect.Height - 4d) - 2d;
                points[i] = new Point(x, y);
            }

            // A single sample gets no fill or line, only the dot.
            if (points.Length >= 2)
            {
                var fill = new StreamGeometry();
                using (var context = fill.Open())
                {
                    // The fill polygon drops from the first point to the baseline, follows the
                    // curve, and returns to the baseline under the last point. None of its edges
                    // are stroked.
                    context.BeginFigure(new Point(points[0].X, plotRect.Bottom), isFilled: true, isClosed: true);
                    context.LineTo(points[0], isStroked: false, isSmoothJoin: false);
                    for (var i = 1; i < points.Length; i++)
                    {
                        context.LineTo(points[i], isStroked: false, isSmoothJoin: true);
                    }
                    context.LineTo(new Point(points[^1].X, plotRect.Bottom), isStroked: false, isSmoothJoin: false);
                }
                fill.Freeze();

                var areaBrush = new LinearGradientBrush(
                    WithAlpha(accentColor, 0.34d),
                    WithAlpha(accentColor, 0.03d),
                    90d);
                areaBrush.Freeze();
                dc.DrawGeometry(areaBrush, null, fill);

                var stroke = new StreamGeometry();
                using (var context = stroke.Open())
                {
                    context.BeginFigure(points[0], isFilled: false, isClosed: false);
                    for (var i = 1; i < points.Length; i++)
                    {
                        context.LineTo(points[i], isStroked: true, isSmoothJoin: true);
                    }
                }
                stroke.Freeze();

                // The wide translucent glow is drawn first, so the 2.2 px core line sits on top of
                // it.
                var glowPen = new Pen(FrozenBrush(WithAlpha(accentColor, 0.30d)), 5d)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round
                };
                glowPen.Freeze();
                dc.DrawGeometry(null, glowPen, stroke);

                var corePen = new Pen(FrozenBrush(accentColor), 2.2d)
                {
                    StartLineCap = PenLineCap.Round,
                    EndLineCap = PenLineCap.Round,
                    LineJoin = PenLineJoin.Round
                };
                corePen.Freeze();
                dc.DrawGeometry(null, corePen, stroke);
            }

            // Marks the newest sample with a translucent 6 px halo under a solid 3 px dot.
            var latestPoint = points[^1];
            dc.DrawEllipse(
                FrozenBrush(WithAlpha(accentColor, 0.28d)),
                null,
                latestPoint,
                6d,
                6d);
            dc.DrawEllipse(
                FrozenBrush(accentColor),
                null,
                latestPoint,
                3d,
                3d);
        }
        finally
        {
            // The Pop runs in finally so the clip is always removed. Otherwise the progress bar
            // drawn next would also be clipped to the plot.
            dc.Pop();
        }
    }

    private void DrawProgressBar(
        DrawingContext dc,
        double totalWidth,
        double topY,
        double marginLeft,
        double marginRight,
        Color accentColor,
        Color trackColor)
    {
        var pixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        var clampedProgress = Math.Clamp(ProgressPercent, 0d, 100d);
        // The text is measured first so the bar can leave room for it.
        var progressText = new FormattedText(
            $"{clampedProgress:0.0}%",
            System.Globalization.CultureInfo.CurrentUICulture,
            FlowDirection.LeftToRight,
            ScaleTypeface,
            11.5,
            TextBrush,
            pixelsPerDip);

        // For example, on a 400 px control with 35 px of text, the bar is 400−64−16−35−12 = 273 px
        // wide, and it is never narrower than 40 px.
        var availableWidth = Math.Max(40d, totalWidth - marginLeft - marginRight - progressText.Width - 12d);
        var barRect = new Rect(marginLeft, topY + 7d, availableWidth, 8d);

        dc.DrawRoundedRectangle(
            FrozenBrush(WithAlpha(trackColor, 0.70d)),
            null,
            barRect,
            4d,
            4d);

        var progressWidth = availableWidth * (clampedProgress / 100d);
        // The fill is skipped at widths up to 1 px, so a bare track shows near 0%.
        if (progressWidth > 1d)
        {
            var fillRect = new Rect(barRect.Left, barRect.Top, progressWidth, barRect.Height);
            var fillBrush = new LinearGradientBrush(
                accentColor,
                WithAlpha(accentColor, 0.80d),
                0d);
            fillBrush.Freeze();
            dc.DrawRoundedRectangle(fillBrush, null, fillRect, 4d, 4d);
        }

        dc.DrawText(
            progressText,
            new Point(barRect.Right + 10d, topY + 2d));
    }

    /// <summary>
    /// Values of zero or below read "0 KB/s". From 1,048,576 up the value is shown in MB/s with one
    /// decimal, so 1,572,864 gives "1.5 MB/s". Smaller values show whole KB/s, so 262,144 gives
    /// "256 KB/s". Number formatting follows the current culture.
    /// </summary>
    public static string FormatSpeed(double bytesPerSecond)
    {
        if (bytesPerSecond <= 0d)
        {
            return "0 KB/s";
        }

        if (bytesPerSecond >= 1024d * 1024d)
        {
            return $"{bytesPerSecond / (1024d * 1024d):0.0} MB/s";
        }

        return $"{bytesPerSecond / 1024d:0} KB/s";
    }

    private static Color ExtractColor(Brush brush, Color fallback)
    {
        // Gradient and other non-solid brushes fall back to the given color.
        return brush is SolidColorBrush solidBrush ? solidBrush.Color : fallback;
    }

    private static Color WithAlpha(Color color, double opacity)
    {
        // Scales the existing alpha rather than replacing it, so a 255 alpha at 0.45 becomes 115.
        return Color.FromArgb(
            (byte)Math.Clamp((int)Math.Round(color.A * opacity), 0, 255),
            color.R,
            color.G,
            color.B);
    }

    private static SolidColorBrush FrozenBrush(Color color)
    {
        // A frozen brush cannot be modified afterwards, which lets WPF skip change tracking for
        // these per-frame brushes.
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
