namespace NortaRel.Core;

/// <summary>Shape semântica do cursor. Bitmaps do Windows não cruzam a fronteira serializada:
/// o peer reconstrói um cursor pré-alocado localmente, evitando I/O, alocação e descompressão
/// no caminho de render.</summary>
public enum RemoteCursorShapeKind
{
    /// <summary>
    /// Arrow is value 0, so a default-initialised shape shows the arrow cursor.
    /// </summary>
    Arrow,
    IBeam,
    Wait,
    Cross,
    UpArrow,
    SizeNWSE,
    SizeNESW,
    SizeWE,
    SizeNS,
    SizeAll,
    No,
    Hand,
    AppStarting,
    Help,
    Hidden
}
