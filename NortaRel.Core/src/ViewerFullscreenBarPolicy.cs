namespace NortaRel.Core;

/// <summary>
/// Where the pointer shows and hides the viewer's top bar in fullscreen. Positions are in DIPs
/// from the top of the window.
/// </summary>
public static class ViewerFullscreenBarPolicy
{
    /// <summary>Height of the strip at the top edge that reveals the bar.</summary>
    public const double RevealZoneDip = 4;

    /// <summary>
    /// True at the top edge (above it too, for a captured pointer); false for a position that is
    /// not a number.
    /// </summary>
    public static bool ShouldReveal(double y) => y <= RevealZoneDip;

    /// <summary>
    /// True once the pointer is past the bottom of the bar. A bar height that is not a positive
    /// number counts as zero.
    /// </summary>
    public static bool IsBelowBar(double y, double barHeight)
    {
        if (!double.IsFinite(barHeight) || barHeight < 0)
            barHeight = 0;
        return y > barHeight;
    }
}
