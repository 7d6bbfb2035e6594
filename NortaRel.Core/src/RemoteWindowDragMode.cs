namespace NortaRel.Core;

/// <summary>Operação nativa de janela confirmada pelo halt no hook. Valores são stable ABI.</summary>
public enum RemoteWindowDragMode
{
    /// <summary>
    /// Values are explicit so that reordering members does not change the numbers peers exchange.
    /// </summary>
    None = 0,
    Move = 1,
    Left = 2,
    Right = 3,
    Top = 4,
    Bottom = 5,
    TopLeft = 6,
    TopRight = 7,
    BottomLeft = 8,
    BottomRight = 9
}
