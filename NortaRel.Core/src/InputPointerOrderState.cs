namespace NortaRel.Core;

/// <summary>
/// Keeps the per-session pointer order covered by every accepted move/press/release.
/// A move appended behind an above-normal backlog is stale once a newer reliable
/// pointer sequence has been accepted, even if it is still newer than the latest move.
/// </summary>
public sealed class InputPointerOrderState
{
    private long _lastReliablePointerSequence;
    private long _lastMoveSequence;
    private int _buttons;

    /// <summary>
    /// Bit mask of held buttons: left 0x01, right 0x02, middle 0x04, X1 0x08, X2 0x10.
    /// </summary>
    public bool AnyButtonPressed => _buttons != 0;

    public static bool IsPointerAction(string action) => action is
        "move" or "scroll" or
        "left_down" or "middle_up" or "left_up" or
        "x1_down" or "x2_down" or "right_down" or "right_up" or
        "middle_down" or "x1_up" or "x2_up";

    /// <summary>
    /// Accepts discrete moves ordered with the lane, and continuous moves only when
    /// both the latest accepted move and every reliable pointer action are covered.
    /// </summary>
    public bool AcceptMove(long sequence, bool ordered)
    {
        // Non-positive sequences bypass ordering and do not update state.
        if (sequence <= 0)
        {
            return true;
        }

        // Ordered moves compare only against reliable actions; unordered ones must also be newer
        // than the last accepted move.
        var floor = ordered
            ? _lastReliablePointerSequence
            : Math.Max(_lastReliablePointerSequence, _lastMoveSequence);
        // Example: reliable=10, lastMove=12; an unordered move 11 is dropped while an ordered move
        // 11 is accepted.
        if (sequence <= floor)
        {
            return false;
        }

        _lastMoveSequence = Math.Max(_lastMoveSequence, sequence);
        if (ordered)
        {
            // An ordered move becomes the new reliable floor, so later unordered moves at or below
            // it are stale.
            _lastReliablePointerSequence = sequence;
        }

        return true;
    }

    public void ObserveHigh(string action, long sequence)
    {
        if (IsPointerAction(action))
        {
            // Max keeps the floor from moving back when high actions are observed out of order.
            _lastReliablePointerSequence = Math.Max(_lastReliablePointerSequence, sequence);
        }

        var buttonBit = action switch
        {
            "left_down" or "left_up" => 0x01,
            "right_down" or "right_up" => 0x02,
            "middle_up" or "middle_down" => 0x04,
            "x1_down" or "x1_up" => 0x08,
            "x2_down" or "x2_up" => 0x10,
            _ => 0,
        };
        // Non-button actions get bit 0, so these updates leave the mask unchanged for them.
        if (action.EndsWith("_down", StringComparison.Ordinal))
        {
            _buttons |= buttonBit;
        }
        else if (action.EndsWith("_up", StringComparison.Ordinal))
        {
            _buttons &= ~buttonBit;
        }
    }
}
