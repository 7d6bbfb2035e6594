namespace NortaRel.Core;

/// <summary>
/// Prevents a prolonged burst of decoder failures from ignoring PacingBufferMax forever.
/// </summary>
public static class KeyframeBudgetEscapePolicy
{
    public const int MaximumEscapesPerFrame = 4;

    /// <summary>
    /// Allows escapes 0 through 3, so at most four per frame.
    /// </summary>
    public static bool CanEscape(int escapesUsedForThisFrame) =>
        escapesUsedForThisFrame < MaximumEscapesPerFrame;
}
