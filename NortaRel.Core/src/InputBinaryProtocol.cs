/*
 * Converts comma-separated text commands such as "move,100,200" into fixed 17-byte frames, and
 * parses those frames back into an InputBinaryCommand. TryEncode maps the action name to an
 * opcode, reads up to three integers through TryTakeInt, then writes the magic, the opcode and
 * three little-endian int32 fields. TryDecode checks the length, magic and opcode range before
 * reading the same offsets back. The two sides share only FrameLength, Magic and these offsets, so
 * a layout change must be made in both.
 */
using System.Buffers.Binary;

namespace NortaRel.Core;

/// <summary>
/// Protocolo binario de input. Frame fixo de 17 bytes,
/// payload em little-endian. Lado admin serializa mensagens texto para
/// byte[17]; lado agente deserializa byte[17] em
/// <see cref="InputBinaryCommand"/>.
///
/// Layout (17 bytes):
///   [0..3]   magic = 'S','A','I','1'
///   [4]      opcode (enum <see cref="InputBinaryOpcode"/>)
///   [5..8]   X (int32 LE)
///   [9..12]  Y (int32 LE)
///   [13..16] extra (int32 LE) — semântica depende do opcode
/// </summary>
public static class InputBinaryProtocol
{
    public const int FrameLength = 17;
    private static ReadOnlySpan<byte> Magic => "SAI1"u8;

    // Mapeamento texto→binário.
    public static bool TryEncode(ReadOnlySpan<char> command, Span<byte> destination, out int written)
    {
        written = 0;
        // On this failure written stays 0 and the destination is untouched; a larger buffer is
        // accepted, but only its first 17 bytes are written.
        if (destination.Length < FrameLength) return false;

        // Split cabeçalho da ação: cmd + args separados por vírgula.
        var comma = command.IndexOf(',');
        var action = comma >= 0 ? command[..comma] : command;
        // Action names must match exactly and case-sensitively; an unknown name, or one with
        // capitals or spaces, yields None and the encode fails.
        var opcode = action switch
        {
            "move" => InputBinaryOpcode.Move,
            "left_down" => InputBinaryOpcode.LeftDown,
            "middle_up" => InputBinaryOpcode.MiddleUp,
            "left_up" => InputBinaryOpcode.LeftUp,
            "x1_down" => InputBinaryOpcode.X1Down,
            "x2_down" => InputBinaryOpcode.X2Down,
            "right_down" => InputBinaryOpcode.RightDown,
            "right_up" => InputBinaryOpcode.RightUp,
            "left_click" => InputBinaryOpcode.LeftClick,
            "right_click" => InputBinaryOpcode.RightClick,
            "double_click" => InputBinaryOpcode.DoubleClick,
            "scroll" => InputBinaryOpcode.Scroll,
            "key_down" => InputBinaryOpcode.KeyDown,
            "key_up" => InputBinaryOpcode.KeyUp,
            "ctrl_alt_del" => InputBinaryOpcode.CtrlAltDel,
            "middle_down" => InputBinaryOpcode.MiddleDown,
            "x1_up" => InputBinaryOpcode.X1Up,
            "x2_up" => InputBinaryOpcode.X2Up,
            _ => InputBinaryOpcode.None,
        };
        if (opcode == InputBinaryOpcode.None) return false;

        int x = 0, y = 0, extra = 0;
        // Missing numbers stay 0, so "left_click" encodes X, Y and Extra as 0, while
        // "scroll,0,0,-120" fills all three.
        var args = comma >= 0 ? command[(comma + 1)..] : ReadOnlySpan<char>.Empty;
        if (!args.IsEmpty)
        {
            if (!TryTakeInt(ref args, out x)) return false;
        }
        if (!args.IsEmpty)
        {
            if (!TryTakeInt(ref args, out y)) return false;
        }
        if (!args.IsEmpty)
        {
            if (!TryTakeInt(ref args, out extra)) return false;
        }
        // A fourth number makes the command invalid rather than being ignored.
        if (!args.IsEmpty) return false;

        // Writing starts only after every field has parsed, so a rejected command never leaves a
        // half-written frame.
        Magic.CopyTo(destination);
        destination[4] = (byte)opcode;
        BinaryPrimitives.WriteInt32LittleEndian(destination[5..9], x);
        BinaryPrimitives.WriteInt32LittleEndian(destination[9..13], y);
        BinaryPrimitives.WriteInt32LittleEndian(destination[13..17], extra);
        written = FrameLength;
        return true;
    }

    public static bool TryDecode(ReadOnlySpan<byte> frame, out InputBinaryCommand command)
    {
        command = default;
        // Unlike TryEncode, this requires exactly 17 bytes; a longer buffer is rejected.
        if (frame.Length != FrameLength) return false;
        if (!frame[..4].SequenceEqual(Magic)) return false;
        var op = (InputBinaryOpcode)frame[4];
        // Bytes outside the Move..X2Up enum range are rejected, so an unknown opcode never reaches
        // the caller.
        if (op is < InputBinaryOpcode.Move or > InputBinaryOpcode.X2Up) return false;
        command = new InputBinaryCommand(
            Opcode: op,
            X: BinaryPrimitives.ReadInt32LittleEndian(frame[5..9]),
            Y: BinaryPrimitives.ReadInt32LittleEndian(frame[9..13]),
            Extra: BinaryPrimitives.ReadInt32LittleEndian(frame[13..17]));
        return true;
    }

    private static bool TryTakeInt(ref ReadOnlySpan<char> remaining, out int value)
    {
        var comma = remaining.IndexOf(',');
        var slice = comma >= 0 ? remaining[..comma] : remaining;
        // An empty field, as in "move,,5", fails here, and remaining is left as it was.
        if (!int.TryParse(slice, out value)) return false;
        remaining = comma >= 0 ? remaining[(comma + 1)..] : ReadOnlySpan<char>.Empty;
        return true;
    }
}

public readonly record struct InputBinaryCommand(
    InputBinaryOpcode Opcode,
    int X,
    int Y,
    int Extra
);
