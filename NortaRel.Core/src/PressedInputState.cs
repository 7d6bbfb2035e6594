/*
 * Tracks which virtual keys and mouse buttons are held, plus the last pointer position and
 * viewport size, with one lock guarding every field. The button setters and pointer updates record
 * state as events arrive. Consumers read it back as PressedInputSnapshot values in three ways:
 * everything at once with a full reset, only a named button that is already held, or only the
 * inputs the caller reports as physically up. Position and viewport survive every reset, so a
 * snapshot taken after a clear still carries the last known coordinates.
 */
namespace NortaRel.Core;

/// <summary>
/// Thread-safe transient input state. This is intentionally not persisted and is never sent to
/// clipboard/file-transfer code. Keyboard events arrive on an interception service thread; pointer
/// events arrive from the client's input service. The host consumes and clears the snapshot only
/// immediately before SendInput on the single input worker thread.
/// </summary>
internal sealed class PressedInputState
{
    /// <summary>
    /// Every member takes this lock, so a snapshot never mixes key, button and position values from
    /// different updates.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// A set, so a repeated KeyDown for an already held key adds nothing, and a single KeyUp
    /// removes it no matter how many downs came before.
    /// </summary>
    private readonly HashSet<int> _keys = new();
    private bool _leftPressed;
    private bool _rightPressed;
    private bool _middlePressed;
    private bool _x1Pressed;
    private bool _x2Pressed;
    /// <summary>
    /// Position and viewport are overwritten by every pointer or button call and are never reset by
    /// Clear or either Take method.
    /// </summary>
    private int _x;
    private int _y;
    private int _viewportWidth;
    private int _viewportHeight;

    public void UpdatePointer(int x, int y, int viewportWidth, int viewportHeight)
    {
        lock (_gate)
        {
            _x = x;
            _y = y;
            _viewportWidth = viewportWidth;
            _viewportHeight = viewportHeight;
        }
    }

    /// <summary>
    /// Each button setter stores the coordinates with the press or release, so a later snapshot
    /// reports where the most recent button change happened.
    /// </summary>
    public void SetLeftPressed(
        bool pressed,
        int x,
        int y,
        int viewportWidth,
        int viewportHeight)
    {
        lock (_gate)
        {
            _leftPressed = pressed;
            _x = x;
            _y = y;
            _viewportWidth = viewportWidth;
            _viewportHeight = viewportHeight;
        }
    }

    public void SetRightPressed(
        bool pressed,
        int x,
        int y,
        int viewportWidth,
        int viewportHeight)
    {
        lock (_gate)
        {
            _rightPressed = pressed;
            _x = x;
            _y = y;
            _viewportWidth = viewportWidth;
            _viewportHeight = viewportHeight;
        }
    }

    public void SetMiddlePressed(
        bool pressed,
        int x,
        int y,
        int viewportWidth,
        int viewportHeight)
    {
        lock (_gate)
        {
            _middlePressed = pressed;
            _x = x;
            _y = y;
            _viewportWidth = viewportWidth;
            _viewportHeight = viewportHeight;
        }
    }

    public void SetX1Pressed(
        bool pressed,
        int x,
        int y,
        int viewportWidth,
        int viewportHeight)
    {
        lock (_gate)
        {
            _x1Pressed = pressed;
            _x = x;
            _y = y;
            _viewportWidth = viewportWidth;
            _viewportHeight = viewportHeight;
        }
    }

    public void SetX2Pressed(
        bool pressed,
        int x,
        int y,
        int viewportWidth,
        int viewportHeight)
    {
        lock (_gate)
        {
            _x2Pressed = pressed;
            _x = x;
            _y = y;
            _viewportWidth = viewportWidth;
            _viewportHeight = viewportHeight;
        }
    }

    /// <summary>
    /// Only the five buttons count; held keys do not make this true.
    /// </summary>
    public bool AnyMouseButtonPressed
    {
        get
        {
            lock (_gate)
                return _leftPressed || _rightPressed || _middlePressed ||
                       _x1Pressed || _x2Pressed;
        }
    }

    public void KeyDown(int virtualKey)
    {
        // Codes outside 0–255 are ignored, so the set only ever holds byte-range codes; KeyUp
        // applies the same range check.
        if (virtualKey is < 0 or > 255)
        {
            return;
        }
        lock (_gate)
        {
            _keys.Add(virtualKey);
        }
    }

    public void KeyUp(int virtualKey)
    {
        if (virtualKey is < 0 or > 255)
        {
            return;
        }
        lock (_gate)
        {
            _keys.Remove(virtualKey);
        }
    }

    public PressedInputSnapshot TakeAndClear()
    {
        lock (_gate)
        {
            // OrderBy on a bool puts false before true, so non-modifiers come first and modifiers
            // last, each group ascending; for {0x41, 0x10, 0x11} the result is [0x41, 0x10, 0x11].
            var keys = _keys
                .OrderBy(IsModifierVirtualKey)
                .ThenBy(key => key)
                .ToArray();
            var snapshot = new PressedInputSnapshot(
                keys,
                _leftPressed,
                _rightPressed,
                _middlePressed,
                _x1Pressed,
                _x2Pressed,
                _x,
                _y,
                _viewportWidth,
                _viewportHeight);
            // Only pressed state is reset here; position and viewport stay for later snapshots.
            _keys.Clear();
            _leftPressed = false;
            _rightPressed = false;
            _middlePressed = false;
            _x1Pressed = false;
            _x2Pressed = false;
            return snapshot;
        }
    }

    /// <summary>
    /// For a "*_down" action whose button is already held, clears that button and returns the
    /// stored position and viewport, so the caller can release it before pressing it again.
    /// Returns false for a button not held and for actions that name no button.
    /// </summary>
    public bool TryTakeStaleButtonDown(string action, out int x, out int y, out int viewportWidth, out int viewportHeight)
    {
        lock (_gate)
        {
            // The out values are assigned before the switch because C# requires them on every
            // return path, including the false one.
            x = _x;
            y = _y;
            viewportWidth = _viewportWidth;
            viewportHeight = _viewportHeight;
            switch (action)
            {
                // The when guard makes a case match only if that button is held; "left_down" with
                // the left button up falls through to default and changes nothing.
                case "left_down" when _leftPressed: _leftPressed = false; return true;
                case "right_down" when _rightPressed: _rightPressed = false; return true;
                case "middle_down" when _middlePressed: _middlePressed = false; return true;
                case "x1_down" when _x1Pressed: _x1Pressed = false; return true;
                case "x2_down" when _x2Pressed: _x2Pressed = false; return true;
                default: return false;
            }
        }
    }

    /// <summary>
    /// Takes out the buttons and modifier keys held here that the caller reports physically up,
    /// and returns them with the current position and viewport. Buttons and modifiers reported
    /// down, and every non-modifier key, stay held.
    /// </summary>
    public PressedInputSnapshot TakePhysicallyReleasedInputs(
        bool leftDown,
        bool rightDown,
        bool middleDown,
        bool x1Down,
        bool x2Down,
        bool shiftDown,
        bool ctrlDown,
        bool altDown,
        bool windowsDown)
    {
        lock (_gate)
        {
            // Each modifier counts with both of its left and right codes.
            var keys = _keys
                .Where(key => key switch
                {
                    0x10 or 0xA0 or 0xA1 => !shiftDown,
                    0x11 or 0xA2 or 0xA3 => !ctrlDown,
                    0x12 or 0xA4 or 0xA5 => !altDown,
                    0x5B or 0x5C => !windowsDown,
                    _ => false,
                })
                .OrderBy(key => key)
                .ToArray();
            // A button appears as pressed in the snapshot only if it is held here and the caller
            // reports it up.
            var snapshot = new PressedInputSnapshot(
                keys,
                _leftPressed && !leftDown,
                _rightPressed && !rightDown,
                _middlePressed && !middleDown,
                _x1Pressed && !x1Down,
                _x2Pressed && !x2Down,
                _x,
                _y,
                _viewportWidth,
                _viewportHeight);
            // Removes exactly the modifier codes returned, so non-modifier keys and modifiers
            // still reported down remain in the set.
            foreach (var key in keys)
                _keys.Remove(key);
            // A button stays held only if it was held and is still reported down; a button
            // reported down but never recorded here stays false.
            _leftPressed &= leftDown;
            _rightPressed &= rightDown;
            _middlePressed &= middleDown;
            _x1Pressed &= x1Down;
            _x2Pressed &= x2Down;
            return snapshot;
        }
    }

    /// <summary>
    /// Same reset as TakeAndClear, but without building a snapshot.
    /// </summary>
    public void Clear()
    {
        lock (_gate)
        {
            _keys.Clear();
            _leftPressed = false;
            _rightPressed = false;
            _middlePressed = false;
            _x1Pressed = false;
            _x2Pressed = false;
        }
    }

    /// <summary>
    /// Matches the generic Shift/Ctrl/Alt codes, the two Windows keys, and the left/right Shift,
    /// Ctrl and Alt codes.
    /// </summary>
    private static bool IsModifierVirtualKey(int virtualKey) =>
        virtualKey is >= 0x10 and <= 0x12 or >= 0x5B and <= 0x5C or >= 0xA0 and <= 0xA5;
}

internal readonly record struct PressedInputSnapshot(
    IReadOnlyList<int> Keys,
    bool LeftPressed,
    bool RightPressed,
    bool MiddlePressed,
    bool X1Pressed,
    bool X2Pressed,
    int X,
    int Y,
    int ViewportWidth,
    int ViewportHeight)
{
    /// <summary>
    /// Position and viewport are ignored here, so a snapshot with coordinates but nothing pressed
    /// still counts as empty.
    /// </summary>
    public bool IsEmpty =>
        !LeftPressed && !RightPressed && !MiddlePressed &&
        !X1Pressed && !X2Pressed && Keys.Count == 0;
}
