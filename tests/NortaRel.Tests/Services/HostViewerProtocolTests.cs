using NortaRel.Core;

namespace NortaRel.Tests.Services;

public class HostViewerProtocolTests
{
    [Fact]
    public void EveryCursorShapeTheHostWritesParsesBackOnTheViewer()
    {
        // Every enum value must round-trip, so a new shape without a wire value fails here.
        foreach (var shape in Enum.GetValues<RemoteCursorShapeKind>())
        {
            Assert.True(RemoteCursorShapeProtocol.TryParse(RemoteCursorShapeProtocol.ToWireValue(shape), out var parsed));
            Assert.Equal(shape, parsed);
        }
        // A missing value is refused, and the out value falls back to Arrow.
        Assert.False(RemoteCursorShapeProtocol.TryParse(null, out var missing));
        Assert.Equal(RemoteCursorShapeKind.Arrow, missing);
        // An unknown wire value is refused.
        Assert.False(RemoteCursorShapeProtocol.TryParse("IBEAM", out _));
    }

    [Fact]
    public void EveryWindowDragModeRoundTripsAndNoneIsNotADrag()
    {
        foreach (var mode in Enum.GetValues<RemoteWindowDragMode>().Where(m => m != RemoteWindowDragMode.None))
        {
            Assert.True(RemoteWindowDragProtocol.TryParse(RemoteWindowDragProtocol.ToWireValue(mode), out var parsed));
            Assert.Equal(mode, parsed);
        }
        // None has a wire value but never parses as a drag.
        Assert.False(RemoteWindowDragProtocol.TryParse(RemoteWindowDragProtocol.ToWireValue(RemoteWindowDragMode.None), out var none));
        Assert.Equal(RemoteWindowDragMode.None, none);
        Assert.False(RemoteWindowDragProtocol.TryParse("sideways", out _));
    }

    [Fact]
    public void DragPreviewMovesOrResizesAndStopsAtTheMinimumSize()
    {
        var window = new RemoteWindowRect(100, 100, 500, 400);
        // RemoteWindowRect is left, top, right, bottom. Move shifts all four edges by (30, −20).
        Assert.Equal(new RemoteWindowRect(130, 80, 530, 380),
            RemoteWindowDragProtocol.ComputePreview(RemoteWindowDragMode.Move, window, 30, -20, 80, 60));
        // BottomRight moves only the right and bottom edges.
        Assert.Equal(new RemoteWindowRect(100, 100, 550, 450),
            RemoteWindowDragProtocol.ComputePreview(RemoteWindowDragMode.BottomRight, window, 50, 50, 80, 60));
        // Dragging the top-left corner far past the opposite edges stops at 80x60.
        Assert.Equal(new RemoteWindowRect(420, 340, 500, 400),
            RemoteWindowDragProtocol.ComputePreview(RemoteWindowDragMode.TopLeft, window, 1000, 1000, 80, 60));
        // None leaves the window unchanged whatever the drag.
        Assert.Equal(window, RemoteWindowDragProtocol.ComputePreview(RemoteWindowDragMode.None, window, 30, 30, 80, 60));
    }
}
