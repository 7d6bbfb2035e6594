using NortaRel.Services;

namespace NortaRel.Tests.Services;

/// <summary>
/// No data channel opens here, so the first High event keeps failing in the writer's retry slot,
/// which is always served first: everything queued behind it stays in the queue in order.
/// </summary>
public sealed class ViewerInputSenderTests : IDisposable
{
    private readonly ViewerInputSender _sender = new(new PeerService());

    public void Dispose() => _sender.Dispose();

    private static void WaitUntil(Func<bool> condition)
    {
        var deadline = Environment.TickCount64 + 5_000;
        while (!condition())
        {
            Assert.True(Environment.TickCount64 < deadline, "condition not reached");
            Thread.Sleep(5);
        }
    }

    private void BlockWriterBehindAFailingKey()
    {
        _sender.SendKeyDown(0x41);
        WaitUntil(() => _sender.GetTelemetrySnapshot().HighFailed >= 1);
    }

    [Fact]
    public void MovesAndScrollsCoalesceAndAClickDropsTheFreeMoveBeforeIt()
    {
        BlockWriterBehindAFailingKey();

        _sender.SendMove(10, 10, 800, 600);
        _sender.SendMove(20, 20, 800, 600);
        Assert.True(_sender.GetTelemetrySnapshot().PendingMove);
        _sender.SendMouseDown("left_down", 30, 30, 800, 600);
        Assert.False(_sender.GetTelemetrySnapshot().PendingMove);
        // With the button held, moves go through the ordered queue and merge there.
        _sender.SendMove(40, 40, 800, 600);
        _sender.SendMove(50, 50, 800, 600);
        _sender.SendScroll(50, 50, 120, 800, 600);
        _sender.SendScroll(50, 50, 120, 800, 600);
        _sender.SendScroll(50, 50, -240, 800, 600);

        var snapshot = _sender.GetTelemetrySnapshot();
        Assert.Equal(2, snapshot.MoveCoalesced);
        Assert.Equal(2, snapshot.ScrollCoalesced);
        Assert.False(snapshot.PendingMove);
    }

    [Fact]
    public void StuckButtonsAreReleasedButHeldModifiersAreKept()
    {
        BlockWriterBehindAFailingKey();
        _sender.SendKeyDown(0x11);
        _sender.SendMouseDown("left_down", 5, 5, 800, 600);
        var created = _sender.GetTelemetrySnapshot().HighCreated;

        // A second DOWN of a held button first sends its UP.
        _sender.SendMouseDown("left_down", 6, 6, 800, 600);
        Assert.Equal(created + 2, _sender.GetTelemetrySnapshot().HighCreated);

        // Losing mouse capture releases the button only; Ctrl stays down.
        _sender.ReleaseMouseButtonsOnCaptureLoss();
        _sender.ReleaseMouseButtonsOnCaptureLoss();
        Assert.Equal(created + 3, _sender.GetTelemetrySnapshot().HighCreated);
    }

    [Fact]
    public void ADisconnectDropsQueuedInputAndInputWhileInactive()
    {
        BlockWriterBehindAFailingKey();
        _sender.SendScroll(1, 1, 120, 800, 600);
        _sender.SendMove(2, 2, 800, 600);

        _sender.SetConnectionActive(false);
        var created = _sender.GetTelemetrySnapshot().HighCreated;
        _sender.SendKeyDown(0x42);
        _sender.SendMouseDown("left_down", 3, 3, 800, 600);

        WaitUntil(() => _sender.GetTelemetrySnapshot().PendingHigh == 0);
        var snapshot = _sender.GetTelemetrySnapshot();
        Assert.False(snapshot.PendingMove);
        Assert.Equal(created, snapshot.HighCreated);
    }
}
