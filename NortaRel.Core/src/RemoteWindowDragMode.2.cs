/*
 * Drag kinds: none, moving a window, or resizing by an edge or corner.
 */
namespace NortaRel.Core;

public enum RemoteWindowDragMode
{
    None = 0,
    Move = 1,
    Left = 2,
    Right = 3,
    Top = 4,
    Bottom = 5,
    TopLeft = 6,
    TopRight = 7,
    BottomLeft = 8,
    BottomRight = 9,
}
