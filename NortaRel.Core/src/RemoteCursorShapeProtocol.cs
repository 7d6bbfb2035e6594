namespace NortaRel.Core;

/// <summary>
/// Wire form of <see cref="RemoteCursorShapeKind"/> in the host's cursor_shape message
/// (<c>{"type":"cursor_shape","shape":"ibeam"}</c>). The host writes the value and the viewer
/// parses it back; names, not numbers, cross the wire, so either side can reorder the enum.
/// </summary>
public static class RemoteCursorShapeProtocol
{
    public static string ToWireValue(RemoteCursorShapeKind shape) => shape switch
    {
        RemoteCursorShapeKind.IBeam => "ibeam",
        RemoteCursorShapeKind.Wait => "wait",
        RemoteCursorShapeKind.Cross => "cross",
        RemoteCursorShapeKind.UpArrow => "up_arrow",
        RemoteCursorShapeKind.SizeNWSE => "size_nwse",
        RemoteCursorShapeKind.SizeNESW => "size_nesw",
        RemoteCursorShapeKind.SizeWE => "size_we",
        RemoteCursorShapeKind.SizeNS => "size_ns",
        RemoteCursorShapeKind.SizeAll => "size_all",
        RemoteCursorShapeKind.No => "no",
        RemoteCursorShapeKind.Hand => "hand",
        RemoteCursorShapeKind.AppStarting => "app_starting",
        RemoteCursorShapeKind.Help => "help",
        RemoteCursorShapeKind.Hidden => "hidden",
        // Arrow, and any value outside the enum, is sent as the arrow.
        _ => "arrow",
    };

    /// <summary>
    /// Returns false for a missing or unknown value; <paramref name="shape"/> is then Arrow.
    /// </summary>
    public static bool TryParse(string? text, out RemoteCursorShapeKind shape)
    {
        switch (text)
        {
            case "arrow": shape = RemoteCursorShapeKind.Arrow; return true;
            case "ibeam": shape = RemoteCursorShapeKind.IBeam; return true;
            case "wait": shape = RemoteCursorShapeKind.Wait; return true;
            case "cross": shape = RemoteCursorShapeKind.Cross; return true;
            case "up_arrow": shape = RemoteCursorShapeKind.UpArrow; return true;
            case "size_nwse": shape = RemoteCursorShapeKind.SizeNWSE; return true;
            case "size_nesw": shape = RemoteCursorShapeKind.SizeNESW; return true;
            case "size_we": shape = RemoteCursorShapeKind.SizeWE; return true;
            case "size_ns": shape = RemoteCursorShapeKind.SizeNS; return true;
            case "size_all": shape = RemoteCursorShapeKind.SizeAll; return true;
            case "no": shape = RemoteCursorShapeKind.No; return true;
            case "hand": shape = RemoteCursorShapeKind.Hand; return true;
            case "app_starting": shape = RemoteCursorShapeKind.AppStarting; return true;
            case "help": shape = RemoteCursorShapeKind.Help; return true;
            case "hidden": shape = RemoteCursorShapeKind.Hidden; return true;
            default: shape = RemoteCursorShapeKind.Arrow; return false;
        }
    }
}
