namespace NortaRel.Core;

/// <summary>
/// Whether the viewer window can show the stream one stream pixel to one screen pixel, and the
/// window size in DIPs that does it. Reason says why not when it cannot.
/// </summary>
public readonly record struct ViewerPixelPerfectSizingDecision(
    bool UsePixelPerfect,
    double WindowWidthDip,
    double WindowHeightDip,
    string Reason);

public static class ViewerPixelPerfectSizingPolicy
{
    /// <summary>The viewer's smallest window height, applied after this decision.</summary>
    public const double MinWindowHeightDip = 240;

    /// <summary>
    /// The video area is the stream size divided by the DPI scale (physical pixels to DIPs), and
    /// the window adds the border around it. It is used only when the whole window fits between
    /// the minimum width and height and the maximum width and height, so no later clamp rescales
    /// it. Example: 1920x1080 at scale 1.5 with a 16x70 border gives a 1296x790 window.
    /// </summary>
    public static ViewerPixelPerfectSizingDecision Evaluate(
        int streamWidth,
        int streamHeight,
        double dpiScaleX,
        double dpiScaleY,
        double borderWidth,
        double borderHeight,
        double minWidth,
        double maxWidth,
        double maxHeight)
    {
        if (streamWidth <= 0 || streamHeight <= 0 ||
            !double.IsFinite(dpiScaleX) || !double.IsFinite(dpiScaleY) ||
            dpiScaleX <= 0 || dpiScaleY <= 0 ||
            !double.IsFinite(borderWidth) || !double.IsFinite(borderHeight))
        {
            return new(false, 0, 0, "invalid_input");
        }

        double width = streamWidth / dpiScaleX + Math.Max(0, borderWidth);
        double height = streamHeight / dpiScaleY + Math.Max(0, borderHeight);
        if (width > maxWidth)
            return new(false, width, height, "too_wide");
        if (height > maxHeight)
            return new(false, width, height, "too_tall");
        if (width < minWidth)
            return new(false, width, height, "below_min_width");
        if (height < MinWindowHeightDip)
            return new(false, width, height, "below_min_height");
        return new(true, width, height, "fits");
    }
}
