using System.Windows;

namespace GarleDex.App.Controls;

/// <summary>
/// Grows its child downwards from zero to its natural height, clipping what is not yet revealed.
/// </summary>
public sealed class RevealPanel : MotionBorder
{
    static RevealPanel()
        => ProgressProperty.OverrideMetadata(typeof(RevealPanel),
            new FrameworkPropertyMetadata(0d, FrameworkPropertyMetadataOptions.AffectsMeasure));

    public RevealPanel() => ClipToBounds = true;

    protected override Size MeasureOverride(Size constraint)
    {
        // The child is measured with unbounded height so its natural height is known regardless of
        // how much is revealed.
        var natural = base.MeasureOverride(new Size(constraint.Width, double.PositiveInfinity));
        return new Size(natural.Width, natural.Height * Progress);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        // Arranges the child at full natural height so it keeps its layout while only the revealed
        // part is visible through the clip.
        base.ArrangeOverride(new Size(finalSize.Width, Math.Max(finalSize.Height, Child?.DesiredSize.Height ?? 0)));
        return finalSize;
    }
}
