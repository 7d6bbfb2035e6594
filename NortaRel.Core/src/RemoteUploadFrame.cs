using System.Buffers.Binary;

namespace NortaRel.Core;

/// <summary>
/// Binary chunk of a drag-drop upload to the remote that echoed its upload id:
/// <c>[type][uploadId: 16 bytes, RFC 4122 order][chunkIndex: UInt32 LE][data]</c>. Hosts that did
/// not echo the id get the legacy <c>[type][data]</c> frame instead.
/// </summary>
public static class RemoteUploadFrame
{
    /// <summary>Type byte, upload id and chunk index: 21 bytes.</summary>
    public const int HeaderSize = 1 + 16 + 4;

    public static byte[] BuildChunk(byte type, Guid uploadId, uint chunkIndex, ReadOnlySpan<byte> data)
    {
        var frame = new byte[HeaderSize + data.Length];
        frame[0] = type;
        uploadId.TryWriteBytes(frame.AsSpan(1, 16), bigEndian: true, out _);
        BinaryPrimitives.WriteUInt32LittleEndian(frame.AsSpan(17, 4), chunkIndex);
        data.CopyTo(frame.AsSpan(HeaderSize));
        return frame;
    }

    /// <summary>Reads the upload id and chunk index of a framed chunk; false when it is too short.</summary>
    public static bool TryReadHeader(ReadOnlySpan<byte> frame, out Guid uploadId, out uint chunkIndex)
    {
        if (frame.Length < HeaderSize)
        {
            uploadId = Guid.Empty;
            chunkIndex = 0;
            return false;
        }
        uploadId = new Guid(frame.Slice(1, 16), bigEndian: true);
        chunkIndex = BinaryPrimitives.ReadUInt32LittleEndian(frame.Slice(17, 4));
        return true;
    }
}
