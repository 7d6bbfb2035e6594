/*
 * Build allocates one array, writes the 9-byte header and copies the payload after it; TryParse
 * checks the prefix and length, then reports where the payload lies inside the given span instead
 * of copying it.
 */
using System.Buffers.Binary;

namespace NortaRel.Core;

/// <summary>
/// Binary WebRTC DataChannel chunk: <c>[3=File][id:UInt32 LE][chunkIndex:UInt32 LE][payload]</c>.
/// </summary>
public static class FileChunkFrame
{
    public const byte Prefix = 3;

    public const int HeaderSize = 1 + 4 + 4;

    public static byte[] Build(uint id, uint chunkIndex, ReadOnlySpan<byte> payload)
    {
        var frame = new byte[HeaderSize + payload.Length];
        frame[0] = Prefix;
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(1, 4), id);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(5, 4), chunkIndex);
        payload.CopyTo(frame.AsSpan(HeaderSize));
        return frame;
    }

    public static bool TryParse(
        ReadOnlySpan<byte> frame,
        out uint id,
        out uint chunkIndex,
        out int payloadOffset,
        out int payloadLength)
    {
        id = 0;
        chunkIndex = 0;
        payloadOffset = 0;
        payloadLength = 0;
        // Frames shorter than 9 bytes or with another prefix fail with every output zero; a bare
        // 9-byte header parses as an empty payload.
        if (frame.Length < HeaderSize || frame[0] != Prefix)
            return false;

        id = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(1, 4));
        chunkIndex = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(5, 4));
        payloadOffset = HeaderSize;
        payloadLength = frame.Length - HeaderSize;
        return true;
    }
}
